using Tesserae;

namespace Mosaik.FrontEnd.API
{
    /// <summary>
    /// Front-end helpers imported with <c>using static</c> by the interface settings page: the pivot titles there are
    /// written without a class name.
    /// </summary>
    public static class PivotTitles
    {
        public static IComponent PivotTitle(string title) => Mosaik.UI.PivotTitle(title);
    }
}
