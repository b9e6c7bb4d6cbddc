// Stand-in for PlotlyH5's typed option builders (traces, layout, axes, margins, markers...).
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlotlyH5
{
    public static class Traces
    {
        public static Opt scatter(params Opt[] options) => Opt.Group("scatter", options);

        public static Opt bar(params Opt[] options) => Opt.Group("bar", options);

        public static Opt heatmap(params Opt[] options) => Opt.Group("heatmap", options);
    }

    public static class Scatter
    {
        public static Opt x(IEnumerable<DateTime> values) => Opt.Of("x", values?.ToArray());
        public static Opt x(IEnumerable<float> values) => Opt.Of("x", values?.ToArray());
        public static Opt x(IEnumerable<double> values) => Opt.Of("x", values?.ToArray());
        public static Opt x(IEnumerable<string> values) => Opt.Of("x", values?.ToArray());

        public static Opt y(IEnumerable<float> values) => Opt.Of("y", values?.ToArray());
        public static Opt y(IEnumerable<double> values) => Opt.Of("y", values?.ToArray());
        public static Opt y(IEnumerable<string> values) => Opt.Of("y", values?.ToArray());

        public static Opt name(string name) => Opt.Of("name", name);

        public static Opt text(string text) => Opt.Of("text", text);
        public static Opt text(IEnumerable<string> text) => Opt.Of("text", text?.ToArray());

        public static Opt connectgaps(bool value) => Opt.Of("connectgaps", value);

        public static Opt line(params Opt[] options) => Opt.Group("line", options);

        /// <summary>Plotly's "lines+markers" style: the parts are joined with '+'.</summary>
        public static Opt mode(params Opt[] parts) => Opt.Of("mode", string.Join("+", parts.Select(p => p.Value)));

        public static class Mode
        {
            public static Opt lines() => Opt.Of("mode", "lines");
            public static Opt markers() => Opt.Of("mode", "markers");
        }
    }

    public static class Bar
    {
        public static Opt x(float[] values) => Opt.Of("x", values);
        public static Opt x(string[] values) => Opt.Of("x", values);
        /// <summary><c>Bar.x([ series ])</c>: a list of series.</summary>
        public static Opt x(Array[] values) => Opt.Of("x", values?.Length == 1 ? values[0] : values);

        public static Opt y(float[] values) => Opt.Of("y", values);
        public static Opt y(string[] values) => Opt.Of("y", values);
        public static Opt y(Array[] values) => Opt.Of("y", values?.Length == 1 ? values[0] : values);

        public static Opt name(string name) => Opt.Of("name", name);

        public static Opt marker(params Opt[] options) => Opt.Group("marker", options);

        public static class Orientation
        {
            public static Opt v() => Opt.Of("orientation", "v");
            public static Opt h() => Opt.Of("orientation", "h");
        }
    }

    public static class Heatmap
    {
        public static Opt x(IEnumerable<string> values) => Opt.Of("x", values?.ToArray());
        public static Opt y(IEnumerable<string> values) => Opt.Of("y", values?.ToArray());
        public static Opt z(double[][] values) => Opt.Of("z", values);
        public static Opt z(float[][] values) => Opt.Of("z", values);
        public static Opt autocolorscale(bool value) => Opt.Of("autocolorscale", value);
        public static Opt colorscale(List<string[]> stops) => Opt.Of("colorscale", stops?.ToArray());
    }

    public static class Marker
    {
        public static Opt color(string color) => Opt.Of("color", color);
        public static Opt colors(string[] colors) => Opt.Of("colors", colors);
    }

    public static class Line
    {
        public static Opt simplify(bool value) => Opt.Of("simplify", value);
    }

    // Color.EvalVar("var(--…)") in the program is Tesserae.Color's (it returns the text), so PlotlyH5 has no Color of its own.

    /// <summary>Colour text helpers.</summary>
    public static class color
    {
        public static string hsl(int hue, int saturation, int lightness) => $"hsl({hue}, {saturation}%, {lightness}%)";
    }

    public static class Layout
    {
        public static Opt autosize(bool value) => Opt.Of("autosize", value);
        public static Opt height(int value) => Opt.Of("height", value);
        public static Opt width(int value) => Opt.Of("width", value);
        public static Opt showlegend(bool value) => Opt.Of("showlegend", value);
        public static Opt plotBgcolor(string color) => Opt.Of("plot_bgcolor", color);
        public static Opt margin(params Opt[] sides) => Opt.Group("margin", sides);
        public static Opt legend(params Opt[] options) => Opt.Group("legend", options);
        public static Opt xaxis(params Opt[] options) => Opt.Group("xaxis", options);
        public static Opt yaxis(params Opt[] options) => Opt.Group("yaxis", options);

        // The margin sides again, for files that import Layout with `using static` but not Margin.
        public static Opt l(int value) => Margin.l(value);
        public static Opt r(int value) => Margin.r(value);
        public static Opt t(int value) => Margin.t(value);
        public static Opt b(int value) => Margin.b(value);
        public static Opt pad(int value) => Margin.pad(value);
    }

    public static class Margin
    {
        public static Opt l(int value) => Opt.Of("l", value);
        public static Opt r(int value) => Opt.Of("r", value);
        public static Opt t(int value) => Opt.Of("t", value);
        public static Opt b(int value) => Opt.Of("b", value);
        public static Opt pad(int value) => Opt.Of("pad", value);
    }

    public static class Legend
    {
        public static class Orientation
        {
            public static Opt h() => Opt.Of("orientation", "h");
            public static Opt v() => Opt.Of("orientation", "v");
        }

        public static class Xanchor
        {
            public static Opt center() => Opt.Of("xanchor", "center");
        }
    }

    public static class Title
    {
        public static Opt text(string text) => Opt.Of("text", text);
    }

    public static class Xaxis
    {
        public static Opt visible(bool value) => Opt.Of("visible", value);
        public static Opt automargin(bool value) => Opt.Of("automargin", value);
        public static Opt title(params Opt[] options) => Opt.Group("title", options);
        public static Opt scaleratio(int value) => Opt.Of("scaleratio", value);

        public static class Anchor
        {
            public static Opt x(int index) => Opt.Of("scaleanchor", index == 0 ? "x" : "x" + (index + 1));
        }

        public static class Autorange
        {
            public static Opt _true() => Opt.Of("autorange", true);
        }

        public static class _type
        {
            public static Opt log() => Opt.Of("type", "log");
        }
    }

    public static class Yaxis
    {
        /// <summary>Takes bool? (Xaxis takes bool) so that a bare visible(false) under both `using static`s is not ambiguous.</summary>
        public static Opt visible(bool? value) => Opt.Of("visible", value ?? true);
        public static Opt automargin(bool value) => Opt.Of("automargin", value);
        public static Opt title(params Opt[] options) => Opt.Group("title", options);
        public static Opt scaleratio(int value) => Opt.Of("scaleratio", value);
        public static Opt gridwidth(int value) => Opt.Of("gridwidth", value);
        public static Opt zeroline(bool value) => Opt.Of("zeroline", value);
        public static Opt tick0(bool value) => Opt.Of("tick0", value ? 0 : (object)null);
        public static Opt range(float from, float to) => Opt.Of("range", new[] { from, to });

        public static class Anchor
        {
            public static Opt x(int index) => Opt.Of("scaleanchor", index == 0 ? "x" : "x" + (index + 1));
        }

        public static class Autorange
        {
            public static Opt _true() => Opt.Of("autorange", true);
        }
    }

    /// <summary>Only imported (<c>using static PlotlyH5.Config</c>); the config options come from Plot.config.</summary>
    public static class Config
    {
    }

    /// <summary>Only imported (<c>using T = PlotlyH5.Types</c>).</summary>
    public static class Types
    {
    }
}

namespace Plotly.H5
{
    // The namespace is only imported (NotificationSettings.cs); a namespace needs a type to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Tide.Web.Plotly
{
    // The namespace is only imported (IndexesView.cs).
    internal static class NamespaceMarker
    {
    }
}

namespace tss
{
    // The namespace is only imported (IndexesView.cs).
    internal static class NamespaceMarker
    {
    }
}
