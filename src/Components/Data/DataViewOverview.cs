/*
 * Builds an overview panel for one schema type with a node count text, the type's relationships to
 * other types, and a bar chart of estimated storage sizes. Show assembles a scrollable card whose
 * sections load on their own: the count and the chart are deferred, while ShowRelationships
 * returns an empty stack at once and fills it from a background loop after it is mounted. That
 * loop pages through the type's node UIDs, merges the neighbor summaries and redraws the list
 * after each page. It also rewrites the heading TextBlock that Show passes in. The string overload
 * of Show renders the linked type button used in each relationship row.
 */
using Mosaik.API;
using Mosaik.Helpers;
using Mosaik.Schema;
using PlotlyH5;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using FA = Mosaik.Helpers.JS.FontAwesome;

namespace Mosaik.Components.Data
{
    static class DataViewOverview
    {
        /// <summary>
        /// Sets sectionName to the translated section title and returns the card; the caller gets
        /// both from one call.
        /// </summary>
        public static IComponent Show(Schema.SchemaDefinition schema, out string sectionName)
        {
            sectionName = "Overview".T();

            return UI.CenteredCardWithBackground(
                    UI.VStack()
                        .S()
                        .MaxHeight(50.vh())
                        .ScrollY()
                        .Children(
                            UI.Defer(async () =>
                            {
                                // Only one UID is requested here, and the text is built from
                                // uids.Count rather than from the length of the returned UID
                                // array.
                                var uids = await Query.StartAt(schema.Name)
                                    .Take(1)
                                    .GetUIDsAsync();

                                return UI.TextBlock(TNT.T.t((FormattableString)$"There are {uids.Count} nodes of type {NodeRenderer.GetDisplayName(schema.Name)}"))
                                    .TextCenter()
                                    .Primary()
                                    .Medium()
                                    .WS();
                            }).PB(16),
                            UI.HorizontalSeparator(UI.TextBlock("").Var(out var loadingText)).Center(),
                            ShowRelationships(schema, loadingText).PT(16),
                            UI.HorizontalSeparator(UI.TextBlock("Estimated storage space (including this type and any derived nodes)".T())).Center().PT(16),
                            UI.Defer(() => ShowHistogram(schema.Name)).S()));
        }

        /// <summary>
        /// Returns the stack right away and sets the shared heading to its "calculating" text; the
        /// data work starts only when the stack is mounted.
        /// </summary>
        private static IComponent ShowRelationships(Schema.SchemaDefinition schema, TextBlock loadingText)
        {
            var stack = UI.VStack().AlignItemsCenter().WS();
            // Rendering here yields the DOM element that DomObserver watches for mounting and
            // removal.
            var nr = stack.Render();

            loadingText.Text = "These nodes have the following relationships in the graph (calculating...)".T();

            DomObserver.WhenMounted(nr, () =>
            {
                var stop = false;
                // Removal only sets a flag that the loop checks before each page, so a page
                // already in flight still finishes and redraws.
                DomObserver.WhenRemoved(nr, () => stop = true);

                Task.Run(async () =>
                {
                    // Pages cover positions 0 to 2499, then 2500 to 4999, and so on, with skip
                    // advanced before the page is handled.
                    var pageSize = 2500;
                    var skip = 0;
                    NodeNeighborsSummary summary = null;

                    while (!stop)
                    {
                        var uids = await Query.StartAt(schema.Name)
                            .Skip(skip)
                            .Take(pageSize)
                            .GetUIDsAsync();

                        skip += pageSize;

                        // An empty page ends the loop, but that pass still asks for neighbors of
                        // the empty array and redraws once more before exiting.
                        if (uids.UIDs.Length == 0)
                        {
                            stop = true;
                        }

                        var neighbors = await API.Nodes.GetNodesNeighborsSummary(uids.UIDs);

                        // The first page's result becomes the running summary, and each later page
                        // is merged into it with Add.
                        if (summary != null)
                        {
                            summary.Add(neighbors);
                        }
                        else
                        {
                            summary = neighbors;
                        }

                        // The list is cleared and rebuilt from the whole accumulated summary, so
                        // each pass shows the totals so far instead of appending repeated rows.
                        stack.Clear();

                        // Each key is used as a node type, and each value as pairs of edge name
                        // and number; groups are sorted by display name.
                        foreach (var v in summary.Transpose()
                                                 .Select(kv => (nodeType: kv.Key, displayName: NodeRenderer.GetDisplayName(kv.Key), edges: kv.Value))
                                                 .OrderBy(v => v.displayName))
                        {
                            var list = UI.Stack(Stack.Orientation.Vertical).S().MinWidth(70.vw()).MaxHeight(60.vh()).Scroll();

                            foreach (var e in v.edges)
                            {
                                // Each row reads: this schema's type, arrow, edge name (full key
                                // in the tooltip), arrow, other type with the number formatted
                                // with thousands separators.
                                list.Add(UI.HStack().AlignItemsCenter().Children(
                                    Show(schema.Name).JustifyContent(ItemJustify.End).PR(12),
                                    UI.Icon(UIcons.ArrowRight).PR(12),
                                    UI.TextBlock(StringHelpers.InsertSpaceBeforeUpperCase(e.Key)).Title(e.Key).PR(12).Width(200.px()).TextCenter().Ellipsis(),
                                    UI.Icon(UIcons.ArrowRight).PR(12),
                                    UI.Do(Show(v.nodeType), s => s.Add(UI.TextBlock(string.Format("({0:n0})", e.Value)).Tiny().Secondary().Ellipsis().PL(8))).JustifyContent(ItemJustify.Start)));
                            }

                            stack.Add(UI.Stack(Stack.Orientation.Vertical).Children(list).MaxHeight(50.vh()).Scroll());
                        }

                        // Waits half a second between pages before fetching the next one.
                        await Task.Delay(500);
                    }

                    // Runs after the loop exits, whether through an empty page or through removal
                    // of the stack.
                    loadingText.Text = "These nodes have the following relationships in the graph".T();
                });
            });

            return stack;
        }

        /// <summary>
        /// Returns a fixed 200px-wide button, styled with the type's icon and color, that links to
        /// the node list filtered by this type; the fixed width lines up the relationship rows.
        /// </summary>
        internal static Stack Show(string nodeType)
        {
            var style = NodeRenderer.GetStyle(nodeType);

            return UI.HStack().AlignItemsCenter()
                .Children(
                    UI.Link(
                        $"#/admin/data/nodes?schema={nodeType}",
                        UI.Button(style.DisplayName)
                            .SetIcon(FA.AppendStyle(style.Icon), style.Color)
                            .NoMargin()
                            .NoMinSize()
                            .Ellipsis()
                            .PL(8)))
                .NoWrap()
                .Width(200.px());
        }

        /// <summary>
        /// Loads Plotly first, then gets size estimates keyed by name and turns them into one
        /// horizontal bar chart.
        /// </summary>
        internal static async Task<IComponent> ShowHistogram(string nodeType)
        {
            await ExternalLibraries.LoadPlotlyAsync();
            var histogram = await Graph.EstimateSizesFor(nodeType);
            var totalValues = histogram.Values.Sum();
            var runningTotal = 0f;
            // With more than 50 entries the threshold is 95% of the total; otherwise it is twice
            // the total.
            var treshold = histogram.Values.Count > 50 ? totalValues * 0.95f : totalValues * 2;
            var data = new List<float>();
            var names = new List<string>();
            var colors = new List<string>();
            // The "Others" bar is placed at index 0 so that the fold-in branch below can add to
            // data[0].
            if (histogram.Values.Count > 50)
            {
                names.Add("Others".T());
                data.Add(0);
                colors.Add("#ccc");
            }
            // Entries go from largest to smallest, so the smallest ones are the ones folded into
            // "Others". For example, with a total of 1000 the threshold is 950: an entry gets its
            // own bar only if the sizes before it sum to less than 950.
            foreach (var kv in histogram.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value))
            {
                if (runningTotal < treshold)
                {
                    data.Add(kv.Value);
                    // Keys starting with "!" are not looked up as node types: they are shown with
                    // the prefix removed, in a fixed dark gray.
                    if (!kv.Key.StartsWith("!"))
                    {
                        var style = NodeRenderer.GetStyle(kv.Key);
                        names.Add(style.DisplayName + " [" + Schema.ByteFormatter.FormatBytes(kv.Value, 1) + "]");
                        colors.Add(style.Color);
                    }
                    else
                    {
                        names.Add(kv.Key.TrimStart('!') + " [" + Schema.ByteFormatter.FormatBytes(kv.Value, 1) + "]");
                        colors.Add("#424242");
                    }
                }
                else
                {
                    data[0] += kv.Value;
                }
                // The running total grows after the check, so the entry that crosses the threshold
                // still gets its own bar.
                runningTotal += kv.Value;
            }

            // names, data and colors are parallel lists matched by index; the x axis is
            // logarithmic, so small sizes stay visible next to large ones.
            return UI.Plotly(
                        Plot.traces(
                            Traces.bar(
                                Bar.Orientation.h(),
                                Bar.y(names.ToArray()),
                                Bar.x(data.ToArray()),
                                Bar.marker(
                                    Marker.colors(colors.ToArray())))),
                        Plot.layout(
                            Layout.autosize(true),
                            Layout.height(150),
                            Layout.margin(
                                Margin.l(0),
                                Margin.t(0),
                                Margin.r(0),
                                Margin.b(0)),
                            Layout.yaxis(Yaxis.automargin(true)),
                            Layout.showlegend(false),
                            Layout.xaxis(
                                Xaxis._type.log(),
                                Xaxis.Autorange._true()),
                            PlotlyConfig.Background(false),
                            PlotlyConfig.PaperBackground(false)),
                        PlotlyConfig.Default2D(false)).S();
        }
    }
}
