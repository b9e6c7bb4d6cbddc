/*
 * Shows one edge type as a searchable row with an icon, a spaced-out label and an on/off toggle.
 * IsSelected reads the toggle directly, so callers get the current choice when they ask, without
 * subscribing to events.
 */
using System.Linq;
using Tesserae;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;

namespace Mosaik.Settings
{
    internal class SearchableEdgeTypeWithToggle : ISearchableItem
    {
        private readonly IComponent _container;
        private readonly Toggle _toggle;
        public string EdgeType { get; }
        public bool IsSelected => _toggle.IsChecked;

        public SearchableEdgeTypeWithToggle(
            string edgeType,
            string onText,
            string offText
        )
        {
            EdgeType = edgeType;

            _toggle = UI.Toggle(onText, offText);

            _container = UI.HStack()
                .PL(8)
                .WS()
                .AlignItemsCenter()
                .Children(
                    UI.HStack()
                        .AlignItemsCenter()
                        .MinWidth(50.percent())
                        .Children(
                            UI.Icon("fal fa-code-merge", Colors.DarkerFor(edgeType))
                                .PR(8),
                            UI.TextBlock(
                                    StringHelpers.InsertSpaceBeforeUpperCase(edgeType)
                                )
                                .Title(edgeType)
                        ),
                    _toggle
                );
        }

        /// <summary>
        /// Only the raw name is searched, not the spaced label: "has parent" does not match
        /// "HasParent", but "hasparent" does.
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            var lower = searchTerm.ToLower();

            return EdgeType.ToLower().Contains(lower);
        }

        public IComponent Render()
        {
            return _container;
        }
    }
}
