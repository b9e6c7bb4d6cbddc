/*
 * Shows one node type as a searchable settings row, with its icon and display name taken from
 * NodeRenderer's style and a button that turns audit logging of access on or off. The logged state
 * lives in an observable that UI.Defer watches, so when a click's API call finishes and the
 * observable flips, the opposite button is rendered in its place. Search matching is
 * case-insensitive over both the type name and the display name.
 */
using System.Linq;
using System.Threading.Tasks;
using static H5.Core.dom;
using Tesserae;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using static TNT.T;

namespace Mosaik.Settings
{
    /// <summary>
    /// The public Render returns the component for ISearchableItem, and the explicit
    /// IComponent.Render returns its HTML element.
    /// </summary>
    internal sealed class SearchableAuditLoggingNodeTypeConfig : ISearchableItem, IComponent
    {
        private readonly string _displayName;
        /// <summary>
        /// Drives the deferred button. It is changed only after the audit API call has completed.
        /// </summary>
        private readonly SettableObservable<bool> _accessLogged;
        private readonly IComponent _container;
        public string NodeType { get; }

        public SearchableAuditLoggingNodeTypeConfig(
            string nodeType,
            bool accessLogged
        )
        {
            NodeType = nodeType;
            // The style is read once. Its display name is cached for IsMatch, and its icon and
            // color are used only while building the row.
            var style = NodeRenderer.GetStyle(NodeType);

            _displayName = style.DisplayName;
            _accessLogged = new SettableObservable<bool>(accessLogged);

            _container = UI.HStack()
                .PL(8)
                .WS()
                .AlignItemsCenter()
                .NoWrap()
                .Children(
                    UI.HStack()
                        .AlignItemsCenter()
                        .MinWidth(50.percent())
                        .NoWrap()
                        .Children(
                            UI.Icon(
                                    FontAwesome.AppendStyle(style.Icon),
                                    style.Color
                                )
                                .PR(8),
                            UI.TextBlock(style.DisplayName)
                                .Title(style.NodeType)
                                .PR(8)
                        ),
                    UI.Defer(
                        _accessLogged,
                        async currentlyAuditLogged =>
                            {
                                // The logged state gets the lock icon in the primary background
                                // color and a handler that disables logging. The unlogged state
                                // gets the keyhole icon in the default color and a handler that
                                // enables it.
                                return currentlyAuditLogged
                                    ? CreateLoggingButton(
                                            t("Access logged"),
                                            "Click to disable logging of access",
                                            UIcons.Lock,
                                            "var(--tss-primary-background-color)"
                                        )
                                        .OnClick(
                                            () => DisableAuditLoggingAsync().FireAndForget()
                                        )
                                    : CreateLoggingButton(
                                            t("Access NOT logged"),
                                            "Click to enable logging of access",
                                            UIcons.Lock_keyhole
                                        )
                                        .OnClick(
                                            (__, ___) => EnableAuditLoggingAsync().FireAndForget()
                                        );
                            }
                    )
                );
        }

        /// <summary>
        /// An empty color is passed straight to SetIcon. Both states share this helper so they get
        /// the same width and alignment.
        /// </summary>
        internal static Button CreateLoggingButton(
            string text,
            string title,
            UIcons icon,
            string color = ""
        )
        {
            return UI.Button(text)
                .NoMargin()
                .TextLeft()
                .MinWidth(160.px())
                .Tooltip(title)
                .SetIcon(icon, color);
        }

        /// <summary>
        /// The server call is awaited before the observable is updated, so if it throws the button
        /// keeps its previous state.
        /// </summary>
        private async Task DisableAuditLoggingAsync()
        {
            await Mosaik.API.Audit.SetAuditNodeType(NodeType, false);
            _accessLogged.Value = false;
        }

        private async Task EnableAuditLoggingAsync()
        {
            await Mosaik.API.Audit.SetAuditNodeType(NodeType, true);
            _accessLogged.Value = true;
        }

        /// <summary>
        /// Both sides are lowercased, so "user" matches the node type "UserAccount" as well as a
        /// display name such as "User Account".
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            var lower = searchTerm.ToLower();

            return NodeType.ToLower().Contains(lower) ||
                _displayName.ToLower().Contains(lower);
        }

        public IComponent Render()
        {
            return _container;
        }

        HTMLElement IComponent.Render()
        {
            return _container.Render();
        }
    }
}
