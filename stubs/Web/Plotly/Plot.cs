// Stand-in for PlotlyH5.Plot: holds the chart's traces, layout and config; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using static H5.Core.dom;

namespace PlotlyH5
{
    /// <summary>
    /// A Plotly chart. The stand-in keeps the options (so a page or test can read what would be drawn)
    /// and renders an empty &lt;div class="plotly-chart"&gt; whose data-* attributes hold the trace count.
    /// </summary>
    public class Plot
    {
        private HTMLElement _element;

        public Plot(params Opt[] options)
        {
            foreach (var option in options ?? Array.Empty<Opt>())
            {
                if (option is null) continue;
                switch (option.Key)
                {
                    case "traces": Traces = option.Children.ToArray(); break;
                    case "layout": Layout = option; break;
                    case "config": Config = option; break;
                    default: Others.Add(option); break;
                }
            }
        }

        /// <summary>The traces (each a group keyed by its kind: "scatter", "bar", "heatmap").</summary>
        public IReadOnlyList<Opt> Traces { get; private set; } = Array.Empty<Opt>();

        public Opt Layout { get; private set; }

        public Opt Config { get; private set; }

        /// <summary>Options given beside traces/layout/config (e.g. the program's own config options).</summary>
        public List<Opt> Others { get; } = new List<Opt>();

        /// <summary>How many times Update was called.</summary>
        public int Updates { get; private set; }

        public static Opt traces(params Opt[] traces) => new Opt("traces", traces);

        public static Opt layout(params Opt[] options) => new Opt("layout", options);

        public static Opt config(params Opt[] options) => new Opt("config", options);

        /// <summary>Replaces the traces (Plotly.react), keeping layout and config.</summary>
        public void Update(Opt traces)
        {
            Traces = traces?.Children.ToArray() ?? Array.Empty<Opt>();
            Updates++;
            if (_element is not null) Describe(_element);
        }

        public HTMLElement Render()
        {
            if (_element is null)
            {
                _element = document.createElement("div");
                _element.className = "plotly-chart";
                Describe(_element);
            }
            return _element;
        }

        /// <summary>Traces, layout and config as Plotly.js would receive them.</summary>
        public string ToJson() => JsonConvert.SerializeObject(new
        {
            data = Traces.Select(t => new Dictionary<string, object>((Dictionary<string, object>)t.ToData()) { ["type"] = t.Key }).ToArray(),
            layout = Layout?.ToData(),
            config = Config?.ToData(),
        });

        private void Describe(HTMLElement element)
        {
            element.setAttribute("data-traces", Traces.Count.ToString());
            element.setAttribute("data-trace-types", string.Join(",", Traces.Select(t => t.Key)));
        }
    }
}
