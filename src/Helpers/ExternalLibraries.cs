using System.Threading.Tasks;

namespace Mosaik.Helpers
{
    /// <summary>
    /// Loads the JavaScript libraries some pages draw with (Plotly, d3, three.js, msgpack). No JavaScript runs here:
    /// the renderers' own fallbacks carry the pages, so every load is complete at once.
    /// </summary>
    public static class ExternalLibraries
    {
        public static Task LoadPlotlyAsync() => Task.CompletedTask;

        public static Task LoadD3Async() => Task.CompletedTask;

        public static Task LoadThreeAsync() => Task.CompletedTask;

        public static Task LoadMessagePackAsync() => Task.CompletedTask;
    }

    /// <summary>Loads a script through the AMD loader; complete at once for the same reason as <see cref="ExternalLibraries"/>.</summary>
    public static class Require
    {
        public static Task LoadScriptAsync(string url) => Task.CompletedTask;
    }
}
