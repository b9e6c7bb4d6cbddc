/*
 * Shows a document classifier's training and test scores in three tabs: a label-overlap heatmap,
 * F1 against threshold, and precision against recall. The constructor builds the tabs and starts a
 * background load. Until the load finishes, the content holds a loading card whose text follows
 * the request status, or shows the exception text if the load fails. The load fills the shared
 * score and label-text fields that every tab reads and only then adds the tabs, so the tab
 * builders rely on both fields being set. The F1 and precision tabs each build their own label
 * dropdown, and choosing a label redraws that tab's chart.
 */
namespace Mosaik.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Mosaik.Components;
    using Mosaik.GraphDB.Training;
    using Mosaik.Helpers;

    using PlotlyH5;

    using Tesserae;

    public sealed class DocumentClassifierInfo<TLabel> : IComponent where TLabel : IEquatable<TLabel>
    {
        private readonly Pivot _tabs;

        /// <summary>
        /// Builds the request for the train/test scores; it is only called while no scores are
        /// loaded yet.
        /// </summary>
        private readonly Func<REQ> _getRequest;
        /// <summary>
        /// Receives every label seen in either data set and returns display text keyed by label.
        /// </summary>
        private readonly Func<IEnumerable<TLabel>, Task<Dictionary<TLabel, string>>> _getLabelsMap;

        /// <summary>
        /// Stays null until the request succeeds; a load that finds it already set returns at once.
        /// </summary>
        private TrainTestScores<TLabel> _resultsData;
        private Dictionary<TLabel, string> _labelsText;

        private readonly Stack _content;

        internal DocumentClassifierInfo(Func<REQ> getRequest,
            Func<IEnumerable<TLabel>, Task<Dictionary<TLabel, string>>> getLabelsMap)
        {
            _getRequest = getRequest;
            _getLabelsMap = getLabelsMap;
            _resultsData = null;
            // Each tab builder is a lambda, so it reads the score and label fields when it runs,
            // not now while they are still null.
            _tabs = UI.Pivot()
                .Pivot("overlap", Mosaik.UI.PivotTitle("Overlap"), () => ShowOverlap())
                .Pivot("f1scores", Mosaik.UI.PivotTitle("F1-Scores"), () => ShowF1Scores())
                .Pivot("precision", Mosaik.UI.PivotTitle("Precision & Recall"), () => ShowPrecisionRecall());
            _content = UI.Stack(Stack.Orientation.Vertical).S();

            // Start loading in background
            LoadDataAsync().FireAndForget();
        }

        private async Task LoadDataAsync()
        {
            // Load external libraries
            await ExternalLibraries.LoadPlotlyAsync();

            // Nothing to do if we have already loaded
            if (_resultsData != null)
            {
                return;
            }

            // Show loading screen
            var loadingMessage = UI.TextBlock("Loading...");
            // The same text block is captured by the status callback and the catch block, so both
            // write into the visible card.
            _content.Children(Mosaik.UI.CenteredCardWithBackground(loadingMessage));

            try
            {
                // Get training results from API
                _resultsData = await _getRequest().LongRunningStatus(status => loadingMessage.Text = status).GetAsync<TrainTestScores<TLabel>>();

                // Get labels to text
                _labelsText = await _getLabelsMap(_resultsData.Train.LabelsOverlap.Labels.Concat(_resultsData.Test.LabelsOverlap.Labels).Distinct());

                // Show results tabs
                _content.Children(_tabs);
            }
            catch (Exception ex)
            {
                // On failure the tabs are never added, and the card shows the full exception text
                // instead of the status.
                loadingMessage.Text = ex.ToString();
            }
        }

        public IComponent ShowOverlap()
        {
            // Stacks two heatmaps, training above test, both named through the same label map.
            return UI.Stack(Stack.Orientation.Vertical).Children(DocumentClassifierInfo<TLabel>.renderOverlap("Training Data", _resultsData.Train, _labelsText), DocumentClassifierInfo<TLabel>.renderOverlap("Test Data", _resultsData.Test, _labelsText)).S();

        }

        public IComponent ShowF1Scores()
        {
            // Each call creates a fresh dropdown and observable, so the F1 tab and the precision
            // tab keep separate selections.
            var (toRender, labelsDropdown) = GetLabelsDropdown();

            // Show F1 scores
            return UI.Stack(Stack.Orientation.Vertical)
                .Children(
                    UI.Label("Label").SetContent(labelsDropdown),
                    UI.Defer(toRender, async lbl => RenderF1(lbl == null ? _resultsData.Train.MacroF1 : _resultsData.Train.F1perLabel[lbl], lbl == null ? _resultsData.Test.MacroF1 : _resultsData.Test.F1perLabel[lbl])))
                .WS();
        }

        private ValueTuple<SettableObservable<TLabel>, Dropdown> GetLabelsDropdown()
        {
            // Starts at default(TLabel), the same value the preselected "Aggregated" item sets, so
            // the first draw matches the dropdown.
            var toRender = new SettableObservable<TLabel>(default(TLabel));

            // "Aggregated" comes first and is preselected; it is followed by one item for each
            // label-map entry, which shows the text and stores the key.
            var labelsDropdown = UI.Dropdown().Items(new[]
                {
                    UI.DropdownItem("Aggregated").OnSelected(_ => toRender.Value = default(TLabel)).Selected()
                }.Concat(_labelsText.Select(kv => UI.DropdownItem(kv.Value).OnSelected(_ => toRender.Value = kv.Key)))
                .ToArray());

            return (toRender, labelsDropdown);
        }

        /// <summary>
        /// Draws one line-and-marker trace per data set, with the cutoffs on x, the F1 values on y
        /// and the text as hover labels.
        /// </summary>
        IComponent RenderF1(ModelScores<TLabel>.F1 training, ModelScores<TLabel>.F1 testing)
        {
            return Mosaik.UI.Plotly(
                PlotlyH5.Plot.traces(
                    Traces.scatter(
                        PlotlyH5.Scatter.name("Training Data"),
                        PlotlyH5.Scatter.x(training.Cutoffs),
                        PlotlyH5.Scatter.y(training.F1s),
                        PlotlyH5.Scatter.text(training.Text),
                        PlotlyH5.Scatter.mode(
                            PlotlyH5.Scatter.Mode.lines(),
                            PlotlyH5.Scatter.Mode.markers()
                        )
                    ),
                    Traces.scatter(
                        PlotlyH5.Scatter.name("Test Data"),
                        PlotlyH5.Scatter.x(testing.Cutoffs),
                        PlotlyH5.Scatter.y(testing.F1s),
                        PlotlyH5.Scatter.text(testing.Text),
                        PlotlyH5.Scatter.mode(
                            PlotlyH5.Scatter.Mode.lines(),
                            PlotlyH5.Scatter.Mode.markers()
                        )
                    )
                ),
                PlotlyH5.Plot.layout(
                    PlotlyH5.Layout.autosize(true),
                    PlotlyConfig.Background(false),
                    PlotlyConfig.PaperBackground(false),
                    PlotlyConfig.Font(false),
                    PlotlyH5.Layout.legend(PlotlyH5.Legend.Xanchor.center(), PlotlyH5.Legend.Orientation.h()),
                    PlotlyH5.Layout.xaxis(PlotlyH5.Xaxis.title(PlotlyH5.Title.text("Threshold"))),
                    PlotlyH5.Layout.yaxis(PlotlyH5.Yaxis.title(PlotlyH5.Title.text("F1-score")))
                ),
                PlotlyConfig.Default2D(false)
            ).WS();
        }

        public IComponent ShowPrecisionRecall()
        {
            var (toRender, labelsDropdown) = GetLabelsDropdown();

            // Show precision & recall
            return UI.Stack(Stack.Orientation.Vertical)
                .Children(
                    UI.Label("Label").SetContent(labelsDropdown),
                    UI.Defer(toRender, async lbl => RenderPR(lbl == null ? _resultsData.Train.MacroPR : _resultsData.Train.PRperLabel[lbl], lbl == null ? _resultsData.Test.MacroPR : _resultsData.Test.PRperLabel[lbl])))
                .WS();
        }

        /// <summary>
        /// Plots precision against recall for each data set, so each point is one threshold's
        /// precision/recall pair.
        /// </summary>
        IComponent RenderPR(ModelScores<TLabel>.PR training, ModelScores<TLabel>.PR testing)
        {
            return Mosaik.UI.Plotly(
                PlotlyH5.Plot.traces(
                    Traces.scatter(
                        PlotlyH5.Scatter.name("Training Data"),
                        PlotlyH5.Scatter.x(training.Recalls),
                        PlotlyH5.Scatter.y(training.Precisions),
                        PlotlyH5.Scatter.text(training.Text),
                        PlotlyH5.Scatter.mode(
                            PlotlyH5.Scatter.Mode.lines(),
                            PlotlyH5.Scatter.Mode.markers()
                        )
                    ),
                    Traces.scatter(
                        PlotlyH5.Scatter.name("Test Data"),
                        PlotlyH5.Scatter.x(testing.Recalls),
                        PlotlyH5.Scatter.y(testing.Precisions),
                        PlotlyH5.Scatter.text(testing.Text),
                        PlotlyH5.Scatter.mode(
                            PlotlyH5.Scatter.Mode.lines(),
                            PlotlyH5.Scatter.Mode.markers()
                        )
                    )
                ),
                PlotlyH5.Plot.layout(
                    PlotlyH5.Layout.autosize(true),
                    PlotlyConfig.Background(false),
                    PlotlyConfig.PaperBackground(false),
                    PlotlyConfig.Font(false),
                    PlotlyH5.Layout.legend(PlotlyH5.Legend.Xanchor.center(), PlotlyH5.Legend.Orientation.h()),
                    PlotlyH5.Layout.xaxis(PlotlyH5.Xaxis.title(PlotlyH5.Title.text("Recall"))),
                    PlotlyH5.Layout.yaxis(PlotlyH5.Yaxis.title(PlotlyH5.Title.text("Precision")))
                ),
                PlotlyConfig.Default2D(false)
            ).S();
        }

        public H5.Core.dom.HTMLElement Render() => _content.Render();

        /// <summary>
        /// Labels missing from the map fall back to ToString, so every matrix row and column still
        /// gets a name.
        /// </summary>
        internal static IComponent renderOverlap(string name, ModelScores<TLabel> results, Dictionary<TLabel, string> labelsMap)
        {
            var labelNames = results.LabelsOverlap.Labels.Select(label => labelsMap.TryGetValue(label, out var labelName) ? labelName : label.ToString()).ToArray();

            var heatmapMin = results.LabelsOverlap.Values.Min(d => d.Min());
            var heatmapMax = results.LabelsOverlap.Values.Max(d => d.Max());

            return Mosaik.UI.Plotly(
                PlotlyH5.Plot.traces(
                    PlotlyH5.Traces.heatmap(
                        PlotlyH5.Heatmap.x(labelNames),
                        PlotlyH5.Heatmap.y(labelNames),
                        PlotlyH5.Heatmap.z(results.LabelsOverlap.Values),
                        PlotlyH5.Heatmap.autocolorscale(false),
                        PlotlyH5.Heatmap.colorscale(new List<string[]>
                        {
                            new[] { "0", PlotlyH5.color.hsl(208, 100, 100) },
                            new[] { "0.001", PlotlyH5.color.hsl(208, 100, 90) },
                            new[] { "0.05", PlotlyH5.color.hsl(208, 100, 80) },
                            new[] { "0.1", PlotlyH5.color.hsl(208, 100, 70) },
                            new[] { "0.5", PlotlyH5.color.hsl(208, 100, 60) },
                            new[] { "1", PlotlyH5.color.hsl(208, 100, 50) }
                        })
                    )
                ),
                PlotlyH5.Plot.layout(
                    PlotlyH5.Layout.autosize(true),
                    PlotlyH5.Layout.xaxis(PlotlyH5.Xaxis.visible(false), PlotlyH5.Xaxis.scaleratio(1), PlotlyH5.Xaxis.Anchor.x(0)),
                    PlotlyH5.Layout.yaxis(PlotlyH5.Yaxis.visible(false), PlotlyH5.Yaxis.scaleratio(1), PlotlyH5.Yaxis.Anchor.x(0)),
                    PlotlyH5.Layout.plotBgcolor("var(--tss-default-background-color)")
                ),
                PlotlyConfig.Default2D(false)
            );
        }
    }
}
