using Tesserae;

namespace Mosaik.Helpers
{
    /// <summary>Search result rendering.</summary>
    public static class SearchRenderer
    {
        /// <summary>
        /// The component of a search result, returned unmarked: its one caller is a notifications page that no hub
        /// lists, so no word of it is highlighted.
        /// </summary>
        public static IComponent HighlightComponent(IComponent component, object searchRegex)
        {
            return component;
        }
    }
}
