using System;
using H5.Core;
using PlotlyH5;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Components
{
    /// <summary>
    /// The look shared by all charts: transparent or theme backgrounds, the theme font, and the
    /// chart options (no logo, resizing with the page).
    /// </summary>
    public static class PlotlyConfig
    {
        private const string PrimaryBackground = "rgba(0,0,0,0)";
        private const string SecondaryBackground = "#f8f8f8";
        private const string FontColor = "#343a40";
        private const string FontFamily = "Segoe UI, Helvetica, Arial, sans-serif";

        /// <summary>The plot area colour; secondary picks the colour of secondary panels.</summary>
        public static Opt Background(bool secondary = false) => new Opt("plot_bgcolor", secondary ? SecondaryBackground : PrimaryBackground);

        public static Opt PaperBackground(bool secondary = false) => new Opt("paper_bgcolor", secondary ? SecondaryBackground : PrimaryBackground);

        public static Opt Font(bool small = false) => new Opt("font",
            new Opt("family", FontFamily),
            new Opt("color", FontColor),
            new Opt("size", small ? 10 : 12));

        /// <summary>The chart options of a 2D chart; with the mode bar off unless asked for.</summary>
        public static Opt Default2D(bool showModeBar = false) => new Opt("config",
            new Opt("displaylogo", false),
            new Opt("responsive", true),
            new Opt("displayModeBar", showModeBar));

        public static Opt NoModeBar() => new Opt("displayModeBar", false);
    }

    /// <summary>A chart as a component.</summary>
    public class PlotComponent : IComponent
    {
        private readonly Plot _plot;

        public PlotComponent(Plot plot)
        {
            _plot = plot ?? throw new ArgumentNullException(nameof(plot));
        }

        public HTMLElement Render() => _plot.Render();
    }
}
