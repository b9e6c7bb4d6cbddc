using System;
using System.Linq;
using Mosaik.Components;
using Tesserae;
using UID;
using static TNT.T;

namespace Mosaik
{
    public partial class UI
    {
        /// <summary>
        /// A search box with its results. <paramref name="showToggle"/> shows the view toggle of the results and
        /// <paramref name="allowFilters"/> adds the facets; <paramref name="embedded"/> and
        /// <paramref name="belowTypeToScopeBy"/> leave the area as it is.
        /// </summary>
        public static SearchArea SearchArea(bool embedded = false, bool belowTypeToScopeBy = false, bool allowFilters = false, bool showToggle = false)
        {
            var area = new SearchArea(showToggle);
            return allowFilters ? area.WithFacets() : area;
        }

        /// <summary>A search area whose results can be acted on (buttons registered with RegisterAction).</summary>
        public static ActionableSearchArea ActionableSearchArea(SearchArea searchArea)
        {
            return new ActionableSearchArea(searchArea);
        }

        /// <summary>
        /// Picks nodes into <paramref name="selected"/>: a search over <paramref name="nodeType"/> (all types when null),
        /// never offering the nodes of <paramref name="excludedUIDs"/>.
        /// </summary>
        public static NodeSelector NodeSelector(ObservableList<UID128> selected, string nodeType = null, UID128[] excludedUIDs = null)
        {
            var types = string.IsNullOrEmpty(nodeType) ? Array.Empty<string>() : new[] { nodeType };
            var hidden = (excludedUIDs ?? Array.Empty<UID128>()).Where(u => u is object).ToArray();
            return new NodeSelector(selected, types, types, hidden, true, t("Selected"), t("None"), t("Available"), "");
        }

        public static NodeSelector NodeSelector(ObservableList<UID128> selected, string nodeType, string[] excludedUIDs)
        {
            return NodeSelector(selected, nodeType, (excludedUIDs ?? Array.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => (UID128)u).ToArray());
        }
    }
}
