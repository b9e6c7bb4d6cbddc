/*
 * Shows small live gauges for runtime event counters: sparkline plots for CPU and allocation rate,
 * and single latest-value readouts for working set and disk space. CreateCharts loads Plotly,
 * builds one deferred component per enabled counter, then starts RefreshForever, which re-runs
 * every component's loader on a timer. Each loader queries Maintenance.EventCounter. An
 * UnauthorizedAccessException makes a loader cancel the shared linked token, which ends the
 * refresh loop on its next check.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tesserae;
using static Tesserae.UI;
using static H5.Core.dom;
using H5;
using Mosaik.Helpers;
using System.Threading;
using Mosaik;
using Mosaik.API;
using PlotlyH5;
using static PlotlyH5.Plot;
using static PlotlyH5.Layout;
using static PlotlyH5.Traces;
using static PlotlyH5.Scatter;
using T = PlotlyH5.Types;
using static PlotlyH5.Xaxis;
using static PlotlyH5.Yaxis;
using static PlotlyH5.Config;

namespace Mosaik.Components
{
    public static class InlineEventCounters
    {
        /// <summary>
        /// Each true flag adds one labelled column, and extra, if given, is appended last. Plotly
        /// loading and the refresh loop start only when the deferred component first renders.
        /// </summary>
        public static IComponent CreateCharts(bool cpu = true, bool allocation = true, bool ram = true, bool disk = true, bool secondaryBg = false, IComponent extra = null, CancellationToken cancellationToken = default)
        {
            return UI.Defer(async () =>
            {
                // Plotly must be loaded before any plot loader constructs a Plot.
                await Mosaik.Helpers.ExternalLibraries.LoadPlotlyAsync();

                TimeSpan since = TimeSpan.FromMinutes(2);

                var dataSets = new Dictionary<string, IDefer>();

                // The loop stops when either the caller cancels or a loader hits an unauthorized
                // response and invokes its shouldCancel callback.
                var cancellationTokenSourceToAlsoHandleLogout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                if (cpu) dataSets["CPU %"] = CreatePlotForKey("Runtime/CPU Usage", since, true, secondaryBg, 1, () => cancellationTokenSourceToAlsoHandleLogout.Cancel());
                // Allocation samples are multiplied by 0.000001, so a raw 2,500,000 plots as 2.5.
                if (allocation) dataSets["RAM MB/s"] = CreatePlotForKey("Runtime/Allocation Rate", since, false, secondaryBg, 0.000001f, () => cancellationTokenSourceToAlsoHandleLogout.Cancel());
                if (ram) dataSets["RAM GB"] = CreateLatestForKey("Runtime/Working Set", 0.0009765625f, () => cancellationTokenSourceToAlsoHandleLogout.Cancel());
                if (disk) dataSets["FREE DISK GB"] = CreateLatestForKey("System/Disk Space", 1, () => cancellationTokenSourceToAlsoHandleLogout.Cancel());

                // This is not awaited, so the stack is returned at once while the loop refreshes
                // the gauges in the background.
                RefreshForever(dataSets, since, cancellationTokenSourceToAlsoHandleLogout.Token).FireAndForget();

                return UI.HStack().AlignContent(ItemAlign.Center).JustifyContent(ItemJustify.Center).Wrap().Children(
                    dataSets.Select(p => UI.VStack().P(8).Children(p.Key.TextBlock().NoWrap().SemiBold().XSmall().AlignCenter(), p.Value)).Concat(extra != null ? new[] { extra }: Array.Empty<IComponent>())
                    );
            });
        }

        /// <summary>
        /// Each Refresh re-runs the loader. The percent flag pins the y axis to 0–100, and scale
        /// multiplies every value.
        /// </summary>
        public static IDefer CreatePlotForKey(string key, TimeSpan since, bool percent = false, bool secondaryBg = false, float scale = 1, Action shouldCancel = null)
        {
            // The loader closure captures this, so the first load creates the Plot and later
            // refreshes update that same instance.
            Plot plot = null;

            return UI.Defer(async () =>
            {
                // This is the start of the query window in Unix milliseconds. It
                // is the current time minus the since span.
                var windowStart = DateTimeOffset.UtcNow.Subtract(since).ToUnixTimeMilliseconds();

                double[][] samples;

                try
                {
                    // Each returned row is read below as a Unix-millisecond timestamp followed by
                    // a value.
                    samples = await Maintenance.EventCounter(key, windowStart, -1);
                }
                catch (UnauthorizedAccessException)
                {
                    // Cancelling stops RefreshForever, and an empty component replaces the plot.
                    shouldCancel?.Invoke();

                    return UI.Raw();
                }

                IEnumerable<DateTime> x = samples.Select(t => DateTimeOffset.FromUnixTimeMilliseconds((long)t[0]).DateTime);

                var y = samples.Select(d => scale * (float)d[1]).ToArray();

                if (plot != null)
                {
                    // Later refreshes pass only new trace data to the existing plot.
                    plot.Update(traces(
                        scatter(
                            PlotlyH5.Scatter.x(x),
                            PlotlyH5.Scatter.y(y),
                            PlotlyH5.Scatter.connectgaps(true),
                            PlotlyH5.Scatter.line(
                                PlotlyH5.Line.simplify(true)))));
                }
                else
                {
                    plot = new Plot(
                        traces(
                            scatter(
                                PlotlyH5.Scatter.x(x),
                                PlotlyH5.Scatter.y(y),
                                PlotlyH5.Scatter.connectgaps(true),
                                PlotlyH5.Scatter.line(
                                    PlotlyH5.Line.simplify(true)))),
                        layout(
                            width(200),
                            height(80),
                            PlotlyConfig.Background(secondaryBg),
                            PlotlyConfig.PaperBackground(secondaryBg),
                            PlotlyConfig.Font(),
                            showlegend(false),
                            margin(
                                l(0), r(0), t(0), b(0), pad(0)
                                ),
                            xaxis(
                                visible(false)),
                            percent ? yaxis(visible(false), tick0(true), range(0f, 100f)) : yaxis(visible(false), tick0(true))
                        ),
                        config(
                            PlotlyConfig.NoModeBar()));
                }

                return UI.Raw(plot.Render());
            }).MinHeight(98.px());
        }

        /// <summary>
        /// Shows the last positive value of the past ten seconds, multiplied by scale, to one
        /// decimal.
        /// </summary>
        public static IDefer CreateLatestForKey(string key, float scale, Action shouldCancel = null)
        {
            return UI.Defer(async () =>
            {
                var last10seconds = DateTimeOffset.UtcNow.Subtract(TimeSpan.FromSeconds(10)).ToUnixTimeMilliseconds();

                double[][] values;

                try
                {
                    values = await Maintenance.EventCounter(key, last10seconds, -1);
                }
                catch (UnauthorizedAccessException)
                {
                    shouldCancel?.Invoke();

                    return UI.Raw();
                }

                // Only positive samples count, so a zero reading in the last ten seconds is
                // skipped in favour of the last nonzero one. If no sample in the window is
                // positive, the value shown is 0.
                double actualValue = (values.Where(v => v[1] > 0).LastOrDefault()?[1] ?? 0) * scale;

                // For example, a raw 51200 with scale 0.0009765625 shows as 50.0.
                return UI.TextBlock($"{actualValue:n1}").MediumPlus().Primary().Height(80.px()).PT(25).TextCenter();
            });
        }

        /// <summary>
        /// The loop runs while the browser stays on the address captured at start and the token is
        /// live. It waits 1 second for windows under six minutes and 5 seconds otherwise, so the
        /// two-minute window gives 1-second refreshes.
        /// </summary>
        private static async Task RefreshForever(Dictionary<string, IDefer> dict, TimeSpan since, CancellationToken cancellationToken)
        {
            string url = window.location.href;

            while (window.location.href == url && !cancellationToken.IsCancellationRequested)
            {
                dict.Values.ToList().ForEach(v => v.Refresh());

                if (since < TimeSpan.FromMinutes(6))
                {
                    await Task.Delay(1000);
                }
                else
                {
                    await Task.Delay(5000);
                }
            }
        }
    }
}
