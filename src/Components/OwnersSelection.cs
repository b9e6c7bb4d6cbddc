/*
 * Builds an owner picker from a public or restricted toggle and a NodeSelector over access groups
 * and users. It returns the component together with an observable OwnerState. The Public group UID
 * is removed from the owner list and shown through the toggle instead. The state is rebuilt
 * whenever the toggle or the list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik;
using Mosaik.Components.Nodes;
using Mosaik.Schema;
using static H5.Core.dom;
using Tesserae;
using UID;
using static TNT.T;

namespace Mosaik.Components
{
    internal static class OwnersSelection
    {
        /// <summary>
        /// Renders the UI for selecting owners. Returns the rendered component and an observable for monitoring its selection validity.
        /// </summary>
        public static (IComponent rendered, Tesserae.IObservable<OwnerState> state) Render(ReadOnlyArray<UID128> ownerUIDs)
        {
            // For example, owners [Public, A] give the list [A] and isPublic true.
            var ownedNodes = new ObservableList<UID128>(
                ownerUIDs.Except(new [] {_AccessGroupRenderer.Public}).ToArray()
            );
            
            // The same two types are passed twice to the selector.
            var nodeTypes = new [] { "_AccessGroup", "_User" }; 

            NodeSelector nodeSelector;

            nodeSelector = new  NodeSelector(
                ownedNodes, 
                nodeTypes,
                nodeTypes,
                new [] { _AccessGroupRenderer.Public },
                true, 
                t("Teams and Users with access"), 
                t("No-one"), 
                t("Available Teams and Users"),
                t("Restriction Type:")
            );
    
            var isPublic = ownerUIDs.Contains(_AccessGroupRenderer.Public);

            var togglePublic = UI.Toggle(t("Public Access"), t("Restricted Access"))
                .Checked(isPublic)
                .OnChange((sender, __) =>  updateSelectorVisibility(sender.IsChecked))
                .PaddingBottom(12.px());
            
            // Sets the starting visibility to match isPublic, because the OnChange handler above
            // only reacts to later toggles.
            updateSelectorVisibility(isPublic);
            
            var rendered = UI.Stack(Stack.Orientation.Vertical)
                .Children(
                    togglePublic,
                    nodeSelector.Height(100.px()).Grow()
                )
                .S();

            // The state starts from the same isPublic value and stripped owner list, and
            // afterwards changes only through the future-change observers below.
            var state = SettableObservable.For(new OwnerState(isPublic, ownedNodes.ToArray()));
            
            togglePublic.AsObservable()
                .ObserveFutureChanges((newIsPublicValue) =>  state.Value = state.Value.SetIsPublic(newIsPublicValue));
            
            ownedNodes.ObserveFutureChanges((newOwnerUIDs) => state.Value = state.Value.SetOwners(newOwnerUIDs));
            
            return (rendered, state);
            
            // When access is public the selector is collapsed, not cleared.
            void updateSelectorVisibility(bool publicAccess)
            {
                if (publicAccess)
                {
                    nodeSelector.Collapse();    
                }
                else
                {
                    nodeSelector.Show();   
                }
            }
        }

        /// <summary>
        /// An immutable value whose setters return new copies, so each observable update replaces
        /// the whole state.
        /// </summary>
        public sealed class OwnerState
        {
            private readonly bool isPublic;
            private readonly IReadOnlyList<UID128> owners;

            public OwnerState(bool isPublic, IReadOnlyList<UID128> owners)
            {
                this.isPublic = isPublic;
                // A null owner list is rejected, so Owners is never null.
                this.owners = owners ?? throw new ArgumentNullException(nameof(owners));
            }

            public bool IsPublic => isPublic;
            public IReadOnlyList<UID128>  Owners => owners;
            
            public OwnerState SetIsPublic(bool isPublic) => new OwnerState(isPublic, this.Owners);
            public OwnerState SetOwners(IReadOnlyList<UID128> owners) => new OwnerState(this.IsPublic, owners);
            
            public string GetMessageIfInvalid()
            {
                // Returns null when valid. For example, restricted access with no owners gives the
                // message, while public access with no owners gives null.
                return (!this.IsPublic && !this.Owners.Any())
                    ? t("Either public access must be granted or at least one Team and/or User must be assigned access")
                    : null;
            }
        }
    }
}
