/*
 * Renders one row per node type with a button that switches whether access permissions are checked
 * for that type. The button lives in a Defer bound to an observable bool, so setting the
 * observable swaps the button without rebuilding the row. Each toggle first saves the new state on
 * the server and only then updates the observable. True shows "Control Access"; false shows
 * "Public".
 */
using System;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Helpers;
using Tesserae;
using static Mosaik.Helpers.JS;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Settings
{
    internal sealed class SearchablePublicAccessNodeTypeConfig : ISearchableItem, IComponent
    {
        private readonly string _displayName;
        /// <summary>
        /// Drives the Defer below; assigning Value re-renders the button.
        /// </summary>
        private readonly SettableObservable<bool> _currentValue;
        private readonly IComponent _container;

        public SearchablePublicAccessNodeTypeConfig(string nodeType, bool currentValue)
        {
            NodeType = nodeType;
            var style = NodeRenderer.GetStyle(NodeType);
            _displayName = style.DisplayName;
            _currentValue = new SettableObservable<bool>(currentValue);
            _container = HStack()
                .NoWrap()
                .PL(8)
                .AlignItemsCenter()
                .WS()
                .Children(
                    HStack().NoWrap()
                    .AlignItemsCenter()
                    .MinWidth(50.percent())
                   .Children(
                        Icon(FontAwesome.AppendStyle(style.Icon), style.Color)
                        .PR(8),
                        TextBlock(style.DisplayName)
                            .Title(style.NodeType)
                            .PR(8)
                    ),
                    Defer(_currentValue, async value =>
                    {
                        // true → locked "Control Access" button whose click turns checking off;
                        // false → "Public" button whose click turns it on.
                        return value
                        ? IconButton(t("Control Access"), t("Click to make node type visible to everyone"), Icons.ClosedLock, color: "var(--tss-primary-background-color)")
                           .OnClick(() => DisableAsync().FireAndForget())
                        : IconButton(t("Public"), t("Click to enable checking for access permissions for this type"), Icons.Unlocked)
                          .OnClick(() => EnableAsync().FireAndForget());
                    })
                );
        }

        /// <summary>
        /// Shared styling so both states have the same width and alignment.
        /// </summary>
        private static Button IconButton(string text, string title, UIcons icon, string color = "")
            => Button(text)
                .NoMargin()
                .TextLeft()
                .MinWidth(160.px())
                .SetIcon(icon, color)
                .Tooltip(title);

        public string NodeType { get; }

        private async Task EnableAsync()
        {
            // The observable changes only after the server call returns, so a throwing call leaves
            // the old button in place.
            await Nodes.SetPermissionScopedNodeType(NodeType, true);
            _currentValue.Value = true;
        }

        private async Task DisableAsync()
        {
            await Nodes.SetPermissionScopedNodeType(NodeType, false);
            _currentValue.Value = false;
        }

        public bool IsMatch(string searchTerm)
        {
            // Matches the raw type name or the display name, ignoring case.
            var loworSearch = searchTerm.ToLower();
            return NodeType.ToLower().Contains(loworSearch) || _displayName.ToLower().Contains(loworSearch);
        }

        public IComponent Render() => _container;

        /// <summary>
        /// The explicit implementation lets the row be placed directly where an IComponent is
        /// expected.
        /// </summary>
        H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
    }
}
