using Tesserae;

namespace Mosaik.Helpers
{
    /// <summary>Search result rendering.</summary>
    public static class SearchRenderer
    {
        /// <summary>
        /// Marks the words of a result that match the search. Highlighting changes only colours, so the stand-in
        /// returns the component as it is.
        /// </summary>
        public static IComponent HighlightComponent(IComponent component, object searchRegex)
        {
            return component;
        }
    }
}
