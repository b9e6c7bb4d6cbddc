/*
 * Builds an admin monitoring page that fetches the available event counter keys, offers them in a
 * grouped multi-select next to a time-range picker, and draws one line chart per selected counter.
 * The selection is saved to session storage and restored on the next visit. A debounced deferred
 * view rebuilds the chart sections whenever either dropdown changes. A background loop refreshes
 * every current chart until the page element is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using H5;
using H5.Core;
using Mosaik.API;
using Mosaik.Helpers;
using PlotlyH5;
using Tesserae;
using TNT;

namespace Mosaik.Views
{
    public sealed class MonitoringView : IComponent
    {
        /// <summary>
        /// Built once in the constructor; Render only delegates to it, so the monitoring content is
        /// created lazily by the deferred section.
        /// </summary>
        private readonly IComponent _container;

        public MonitoringView()
        {
            _container =
                UI.HubStack("Monitoring".t(),
                    "#/admin/monitoring", "#/admin/home")
                    .Section(
                        UI.Defer(async () => await RefreshAsync())
                            .S(), true);
        }

        public dom.HTMLElement Render () => _container.Render();

        async Task<IComponent> RefreshAsync () {

            // Plotly has to be loaded before any chart below is constructed or updated.
            await ExternalLibraries.LoadPlotlyAsync();

            var keys = await Maintenance.EventCounterKeys();

            var initiallySelected = new HashSet<string>();

            string selectedKeys = null;

            // Without a saved, non-blank entry, three Runtime counters are selected by default;
            // saved values are keys joined by '§', e.g. "Runtime/CPU Usage§Runtime/Working Set".
            if (!SessionStorage.TryGet("event-counter-keys", ref selectedKeys) || string.IsNullOrWhiteSpace(selectedKeys))
                selectedKeys = string.Join("§", new string[]{ "Runtime/CPU Usage", "Runtime/Allocation Rate", "Runtime/Working Set" });

            foreach (var k in selectedKeys.Split('§'))
                initiallySelected.Add(k);

            var dropdownItems = new List<Dropdown.Item>();

            // Keys are grouped by the text before the first '/', so "Runtime/CPU Usage" goes under
            // the header "Runtime".
            foreach (var g in keys.GroupBy(k => k.Split('/')[0])) {
                dropdownItems.Add( UI.DropdownItem(g.Key).Header() );
                foreach (var v in g.OrderBy(k => k)) {
                    // Splitting into at most two parts keeps later slashes in the name, e.g.
                    // "A/B/C" gives "B/C".
                    var name = v.Split(new char[]{'/'}, 2)[1];
                    // The group name sits in a 1px, nearly transparent span before the visible
                    // name, so the item's text contains it while only the name shows.
                    var di = UI.DropdownItem( UI.TextBlock( $@"<span style='width:1px;display:inline-flex;overflow:hidden;opacity:0.01'>{g.Key}</span><span>{name}</span>", true ) ).SetData(v);
                    if (initiallySelected.Contains(v))
                        di.Selected();
                    dropdownItems.Add( di );
                }
                dropdownItems.Add( UI.DropdownItem().Divider() );
            }

            // Each group ends with a divider, so this drops the trailing one after the last group.
            // If keys is empty the list is empty and nothing is removed.
            dropdownItems.Remove(dropdownItems.LastOrDefault());

            var dropdown = UI.Dropdown().Multi().Items(dropdownItems.ToArray());
            // Single-select range, one minute by default; "Maximum" is expressed as a 100-day
            // span.
            var sinceDropdown =
                UI.Dropdown()
                    .Items(
                        UI.DropdownItem("1 minute".t()).SetData(TimeSpan.FromMinutes(1)).Selected(),
                        UI.DropdownItem("5 minutes".t()).SetData(TimeSpan.FromMinutes(5)),
                        UI.DropdownItem("30 minutes".t()).SetData(TimeSpan.FromMinutes(30)),
                        UI.DropdownItem("1 hour".t()).SetData(TimeSpan.FromMinutes(60)),
                        UI.DropdownItem("Maximum".t()).SetData(TimeSpan.FromDays(100))
                    );

            // dict holds only the deferred charts of the current selection and is cleared on each
            // rebuild; dictPlots keeps Plot objects across rebuilds so a reselected key updates
            // its existing chart.
            var dict = new Dictionary<string, IDefer>();
            var dictPlots = new Dictionary<string, Plot>();
            var cancellationTokenSource = new CancellationTokenSource();

            // Re-runs when either dropdown emits, at most once per 500 ms because of the debounce.
            var defered = UI.Defer(dropdown.AsObservable(), sinceDropdown.AsObservable(), async (selected, since) => {
                TimeSpan sinceTimespan = since[0].Data;

                var groups = new List<IComponent>();

                dict.Clear();

                // Persists the current selection in the same '§'-joined format that is read back
                // above.
                SessionStorage.Set("event-counter-keys", string.Join("§", selected.Select(i => (string)i.Data)));

                foreach (var group in selected.Select(i => (f: i, t: ((string)i.Data).Split(new char[]{'/'})[0])).GroupBy(i => i.t)) {
                    var stack = UI.Stack();

                    foreach (var item in group) {
                        var key = (string)item.f.Data;

                        var title = UI.TextBlock(key.Split(new char[]{'/'}, 2)[1]).WS().TextCenter().Secondary().Tiny().PB(4);

                        var deferedPlot = UI.Defer(async () => {
                            // The start is computed on every refresh, so the window slides; with
                            // "5 minutes" it is now minus five minutes, sent as Unix milliseconds.
                            var startDate = DateTimeOffset.UtcNow.Subtract(sinceTimespan);
                            var data = await Maintenance.EventCounter($"{key}", startDate.ToUnixTimeMilliseconds());

                            // Each point holds a Unix-millisecond timestamp at index 0 and the
                            // value at index 1.
                            var xAxisDates = data.Select(t => DateTimeOffset.FromUnixTimeMilliseconds((long)t[0]).DateTime);
                            var yAxisData = data.Select(d => (float)d[1]).ToArray();

                            Plot plot;

                            // An existing chart receives new traces instead of a new Plot, keeping
                            // its layout and instance.
                            if (dictPlots.TryGetValue(key, out plot))
                                plot.Update(PlotlyH5.Plot.traces(Traces.scatter(Scatter.x(xAxisDates), Scatter.y(yAxisData), Scatter.connectgaps(true), Scatter.line(Line.simplify(false)))));
                            else
                                plot = new PlotlyH5.Plot(
                                            PlotlyH5.Plot.traces(
                                                Traces.scatter(
                                                    Scatter.x(xAxisDates),
                                                    Scatter.y(yAxisData),
                                                    Scatter.connectgaps(true),
                                                    Scatter.line(Line.simplify(false)))),
                                            PlotlyH5.Plot.layout(
                                                PlotlyH5.Layout.autosize(true),
                                                PlotlyH5.Layout.margin(
                                                    Margin.l(4),
                                                    Margin.r(4),
                                                    Margin.t(4),
                                                    Margin.b(32),
                                                    Margin.pad(4)),
                                                Components.PlotlyConfig.Background(true),
                                                Components.PlotlyConfig.PaperBackground(true),
                                                Components.PlotlyConfig.Font(true),
                                                Layout.showlegend(false),
                                                Layout.xaxis( Xaxis.visible(false) ),
                                                Layout.yaxis(
                                                    Yaxis.zeroline(true),
                                                    Yaxis.gridwidth(2),
                                                    Yaxis.automargin(true)
                                                )
                                            ),
                                            Components.PlotlyConfig.Default2D(false)
                                        );

                            // Stores the chart under its key, whether it was just created or only
                            // updated.
                            dictPlots[key] = plot;
                            return UI.Raw(plot.Render());
                        }).WS().H(150);

                        dict[key] = deferedPlot;

                        stack.Add(title);
                        stack.Add(deferedPlot);
                    }

                    groups.Add(UI.SettingArea(group.Key, stack));
                }

                return UI.SettingsPage(groups.ToArray()).S();
            }).Debounce(500);

            // Manual refresh re-runs every chart of the current selection, each fetching fresh
            // data.
            var refresh = UI.Button().Primary().SetIcon("fal fa-sync").OnClick((s, e) => dict.Values.ToList().ForEach(v => v.Refresh()));

            // The polling loop reads the range on each pass: 1 and 5 minutes are under six minutes
            // and poll every 1000 ms; 30 minutes, an hour and Maximum poll every 5000 ms.
            Task.Run(async () => {
                while (!cancellationTokenSource.IsCancellationRequested) {
                    // The values are copied to a list before each Refresh call is made.
                    dict.Values.ToList().ForEach(v => v.Refresh());
                    TimeSpan since = sinceDropdown.AsObservable().Value.First().Data;

                    await Task.Delay(since < TimeSpan.FromMinutes(6) ? 1000 : 5000);
                }
            }).FireAndForget();

            var renderedElement =
                UI.Stack()
                    .AlignItemsCenter()
                    .Children(
                        UI.HStack()
                            .AlignItemsCenter()
                            .Children(
                                dropdown.W(10).Grow(1),
                                sinceDropdown,
                                refresh
                            )
                            .WS(),
                        defered.WS().H(10).Grow(1)
                    )
                    .S()
                    .ScrollY();

            // Cancelling when the element is removed ends the polling loop at its next check.
            renderedElement.WhenRemoved(cancellationTokenSource.Cancel);

            return renderedElement;
        }
    }
}
