/*
 * Draws a training history as a loss-versus-epoch Plotly chart inside a deferred UI block that
 * rebuilds on demand. The constructor defines how the block is built, Update swaps in new history
 * and triggers a rebuild, and Render returns the deferred element. The history is split into
 * separate line traces wherever the epoch goes backwards. One Plot instance is kept across
 * rebuilds and receives new traces instead of being recreated.
 */
using static H5.Core.dom;
using Mosaik.Components;
using Mosaik.Helpers;
using PlotlyH5;
using System;
using System.Collections.Generic;
using System.Linq;
using Tesserae;
using TNT;

namespace Mosaik.Schema
{
    public class TrainingHistoryComponent : IComponent
    {
        private TrainingHistory _trainingHistory;
        private readonly IDefer _defer;

        Plot _chart = null;

        public TrainingHistoryComponent(
            TrainingHistory trainingHistory = null
            )
        {
            _trainingHistory = trainingHistory;
            _defer = UI.Defer(async () =>
            {
                // A null history shows a loading message, so the component can be created before
                // data arrives and filled later through Update.
                if (_trainingHistory == null)
                    return UI.TextBlock("Loading training history...".t());

                // Plotly is loaded before any Plot object is created.
                await ExternalLibraries.LoadPlotlyAsync();

                var xys = new List<(List<float> x, List<float> y)>();

                // The sentinel sits below any non-negative epoch, so the first point joins the
                // initial series instead of starting a new one.
                var lastEpoch = -1.0f;

                var xs = new List<float>();
                var ys = new List<float>();

                xys.Add((xs, ys));

                foreach (var update in _trainingHistory.History)
                {
                    // A drop in epoch starts a new trace: epochs 0,1,2,0,1 give two traces,
                    // [0,1,2] and [0,1]; a repeated epoch does not split.
                    if (update.Epoch < lastEpoch)
                    {
                        xs = new List<float>();
                        ys = new List<float>();
                        xys.Add((xs, ys));

                    }
                    xs.Add((float)update.Epoch);
                    ys.Add((float)update.Loss);
                    lastEpoch = (float)update.Epoch;
                }

                // On later refreshes only the traces are replaced, so the layout set at creation
                // stays in place.
                if (_chart != null)
                {
                    _chart.Update(Plot.traces(

                        xys.Select(xy => Traces.scatter(
                            Scatter.x(xy.x.ToArray()),
                            Scatter.y(xy.y.ToArray()),
                            Scatter.mode(Scatter.Mode.lines(), Scatter.Mode.markers()))).ToArray()));
                }
                else
                {
                    // The layout and config are applied once, when the chart is first built.
                    _chart = new Plot(
                    Plot.traces(

                        xys.Select(xy => Traces.scatter(
                            Scatter.x(xy.x.ToArray()),
                            Scatter.y(xy.y.ToArray()),
                            Scatter.mode(Scatter.Mode.lines(), Scatter.Mode.markers()))).ToArray()),
                    Plot.layout(
                        Layout.width(700),
                        Layout.height(400),
                        Layout.showlegend(false),
                        PlotlyConfig.Background(),
                        PlotlyConfig.PaperBackground(),
                        PlotlyConfig.Font(),
                        Layout.xaxis(
                            Xaxis.title(Title.text("Epoch"))
                        ),
                        Layout.yaxis(
                            Yaxis.title(Title.text("Loss"))
                        )
                    ),
                    PlotlyConfig.Default2D()
                );
                }

                // The same Plot is wrapped on every rebuild.
                return new PlotComponent(_chart);
            });
        }


        /// <summary>
        /// Replaces the history and reruns the deferred builder, which redraws the existing chart.
        /// </summary>
        public void Update(TrainingHistory trainingHistory)
        {
            _trainingHistory = trainingHistory;
            _defer.Refresh();
        }

        public HTMLElement Render() => _defer.Render();
    }
}
