/*
 * Renders one row per node type with a button that adds the type to, or removes it from, the
 * default related facets list in the global facet settings. A plain bool holds the state and an
 * IDefer turns it into the "Emit Facet" or "No Facet" button. Each toggle reads the whole facet
 * settings, edits the list, saves it and reloads the app's UI settings. It then sets the bool and
 * refreshes the Defer. The bool must be set before Refresh, because the loader reads it when it
 * runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Tesserae;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Settings
{
    internal class SearchableRelatedFacetConfig : ISearchableItem, IComponent
    {
        private readonly string _displayName;
        /// <summary>
        /// Read by the _status loader at render time; it has no observable, so every change must be
        /// followed by _status.Refresh().
        /// </summary>
        private bool _currentValue;
        private readonly IDefer _status;
        private readonly IComponent _container;

        public string NodeType { get; }

        public SearchableRelatedFacetConfig(string nodeType, bool currentValue)
        {
            NodeType = nodeType;
            var style = NodeRenderer.GetStyle(NodeType);
            _displayName = style.DisplayName;
            _currentValue = currentValue;
            // Unchecked "No Facet" when off, checked "Emit Facet" when on; each click writes the
            // opposite state.
            _status = Defer(async () =>
            {
                if (!_currentValue)
                {
                    return Button(t("No Facet"))
                        .TextLeft()
                        .NoWrap()
                        .MinWidth(120.px())
                        .NoMargin()
                        .Tooltip(t("Click to enable"))
                        .SetIcon(Icons.Unchecked)
                        .OnClick(() => EnableAsync().FireAndForget());
                }

                else return Button(t("Emit Facet"))
                    .TextLeft()
                    .NoWrap()
                    .MinWidth(120.px())
                    .NoMargin()
                    .Tooltip(t("Click to disable"))
                    .SetIcon(Icons.Checked, color: "var(--tss-primary-background-color)")
                    .OnClick(() => DisableAsync().FireAndForget());
            });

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
                    _status
                );
        }

        private async Task EnableAsync()
        {
            // Concat plus Distinct adds the type at most once and keeps the existing order. For
            // example, ["A","B"] with "B" stays ["A","B"], and with "C" it becomes ["A","B","C"].
            var currentSetttings = await Search.GetOnlyFacetSettings();
            currentSetttings.DefaultRelatedFacets = currentSetttings.DefaultRelatedFacets
                    .Concat(new[] { NodeType })
                    .Distinct()
                    .ToArray();
            await Search.SetFacetSettings(currentSetttings);
            // Reloads UI settings so the new facet list applies elsewhere in the app before the
            // button flips.
            await App.RefreshUISettings(refreshMaps: false);
            // Set before Refresh so the re-run loader sees the new state.
            _currentValue = true;
            _status.Refresh();
        }

        private async Task DisableAsync()
        {
            var currentSetttings = await Search.GetOnlyFacetSettings();
            // Except drops every occurrence of the type. For example, ["A","B","A"] without "A"
            // gives ["B"].
            currentSetttings.DefaultRelatedFacets = currentSetttings.DefaultRelatedFacets
                    .Except(new[] { NodeType })
                    .Distinct()
                    .ToArray();
            await Search.SetFacetSettings(currentSetttings);
            await App.RefreshUISettings(refreshMaps: false);
            _currentValue = false;
            _status.Refresh();
        }

        public bool IsMatch(string searchTerm)
        {
            var loworSearch = searchTerm.ToLower();
            // Case-insensitive match on the raw type name or the display name; an empty term
            // matches every row.
            return NodeType.ToLower().Contains(loworSearch) || _displayName.ToLower().Contains(loworSearch);
        }

        public IComponent Render() => _container;

        /// <summary>
        /// The explicit implementation lets the row be used directly as a child component.
        /// </summary>
        H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
    }
}
