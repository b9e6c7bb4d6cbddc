/*
 * Draws 2D embedding vectors as a zoomable d3 scatter plot and returns an Updater for recolouring
 * points and lasso selection. Render wraps the plot in a Raw component. RenderAndCreateUpdater
 * checks that every vector has length 2, builds PlotPoints in input order, and calls RenderChart,
 * whose inline script draws one circle per point and returns a D3Plot handle. Circle order,
 * PlotPoint order and data order all match, so hover, click and lasso indexes from the script map
 * straight back to EmbeddingVector entries. The Updater turns MarkerFilter colours into
 * PlotPointColor values and lasso indexes into vectors.
 */
using System;
using System.Linq;
using H5;
using static H5.Core.dom;
using Tesserae;
using TNT;

namespace Mosaik.Helpers
{
    public static class EmbeddingsProjection2D
    {
        /// <summary>
        /// Returns the wrapper at once, with the chart already drawn into it during this call.
        /// updaterIfRendered is null when data is empty, so callers must check it before
        /// recolouring or starting a lasso. ArgumentExceptions from the dimension checks propagate
        /// out of here.
        /// </summary>
        public static IComponent Render(
            ReadOnlyArray<EmbeddingVector> data,
            Action<EmbeddingVector> onHover,
            Func<UID.UID128, string> hoverLabelLookup,
            Action<EmbeddingVector> onClick,
            out Updater updaterIfRendered)
        {
            // Wrap the plot in a 'Raw' so that we can avoid replacing children (the Div is then moved to the existing wrapper)
            var rawWrapper = Tesserae.UI.Raw().S();
            updaterIfRendered = RenderAndCreateUpdater(rawWrapper, data, onHover, hoverLabelLookup, onClick);
            return rawWrapper;
        }

        /// <summary>
        /// Fills the wrapper with either a placeholder or the chart container, then wraps the
        /// D3Plot handle in an Updater. When the vectors differ in length or are not 2D it throws
        /// before anything is added to the wrapper.
        /// </summary>
        private static Updater RenderAndCreateUpdater(
            Raw wrapper,
            ReadOnlyArray<EmbeddingVector> data,
            Action<EmbeddingVector> onHover,
            Func<UID.UID128, string> hoverLabelLookup,
            Action<EmbeddingVector> onClick)
        {
            // Empty data gets a centred message instead of a chart. No d3 code runs, and the null
            // return becomes Render's out value.
            if (data.Length == 0)
            {
                wrapper.Content(
                    UI.CenteredCardWithBackground(Tesserae.UI.TextBlock("Nothing to see here...".t())));
                return null;
            }

            // Distinct is lazy, so Count and Single each re-enumerate data. With lengths 2, 2, 3,
            // Count is 2 and the first exception fires. With every vector of length 3, the second
            // check fires with dim 3.
            var distinctDimensions = data.Select(entry => entry.Vector.Length).Distinct();

            if (distinctDimensions.Count() > 1)
            {
                throw new ArgumentException(
                    "Specified projection has vectors with differing dimensions - they must all have identical lengths");
            }

            // Single cannot fail here: data is non-empty and the previous check left exactly one
            // distinct length.
            var dim = distinctDimensions.Single();
            if (dim != 2)
            {
                throw new ArgumentException(
                    $"Specified projection has vectors of dimensions {dim} - they must all be 2D vectors");
            }

            // The div fills the wrapper, which matters because the script reads its client width
            // and height to size the SVG.
            var chartDiv = Tesserae.UI.Div(Tesserae.UI._("w-100 h-100"));
            // Can't seem to get the background to show through via CSS, maybe because we're adding a svg with a white background
            chartDiv.style.background = EmbeddingsProjection.CommonColors.Background.ToHex();
            wrapper.Content(chartDiv);

            // PlotPoints are built in data order, so each index the script passes back is an index
            // into data. On mouse-out the script calls with a null point and index -1, and the
            // null test turns that into onHover(null) without indexing data. Clicks come from a
            // drawn circle, so data[index] is read directly.
            var updater = RenderChart(
                data.Select(p => new PlotPoint(p.Vector[0], p.Vector[1], p.UID)).ToArray(),
                chartDiv,
                (point, index) => onHover?.Invoke(point == null ? null : data[index]),
                hoverLabelLookup,
                (point, index) => { onClick?.Invoke(data[index]); },
                s =>
                {
                    // These styles are applied to each hover label, which the script creates fresh
                    // on every mouse-over and positions from the cursor offset. Past the middle of
                    // the plot it anchors by the right or bottom edge instead. For example, with
                    // an 800px-wide plot and the cursor at x 600, the label gets right: 200px and
                    // grows leftward.
                    s.maxWidth = "50vw"; // Don't make the labels take the whole screen up if someone adds a long one
                    s.background = EmbeddingsProjection.CommonColors.Tooltip.ToHex();
                    s.color = EmbeddingsProjection.CommonColors.TooltipText.ToHex();
                    s.border = $"1px solid {EmbeddingsProjection.CommonColors.TooltipText.ToHex()}";
                    s.padding = "4px 8px";
                });

            // Adapts the C# MarkerFilter to the script's update callback, evaluated per uid. A
            // null colour becomes a null PlotPointColor, which the script renders with base radius
            // 0 so the point vanishes and the lasso skips it. Any other colour becomes a hex
            // string plus an opacity.
            return new Updater(
                data,
                filter => updater.Update(uid =>
                {
                    var c = filter(uid);
                    // An alpha of 0 is treated as fully opaque, giving opacity 1. Any other alpha
                    // is divided by 256, so the default alpha 0xB4 (180) gives about 0.70, which
                    // the script multiplies by its non-hover opacity of 0.6 to about 0.42.
                    return c == null
                        ? null
                        : new PlotPointColor(c.ToHex(), c.A == default(byte) ? 1 : c.A / 256f);
                }),
                updater.StartLassoSelection);
        }

        /// <summary>
        /// Returns an object that can be used to update the data that the chart displays
        /// </summary>
        private static D3Plot RenderChart(ReadOnlyArray<PlotPoint> data,
            HTMLElement renderTo,
            Action<PlotPoint, int> onHover,
            Func<UID.UID128, string> hoverLabelLookup,
            Action<PlotPoint, int> onClick,
            Action<CSSStyleDeclaration> hoverLabelStyles)
        {
            // The script copies the points into its own dataset array and draws one circle per
            // point, scaled to the element with 10px padding. It returns an object with setData,
            // update and startLassoSelection. Placeholders map to arguments in order: {0}
            // renderTo, {1} data, {2} onHover, {3} onClick, {4} hoverLabelStyles, {5}
            // hoverLabelLookup, {6} the default fill, and null callbacks are skipped. Window
            // resizes re-size the SVG and snap points into place. For a 500 by 300 element, x
            // spans 10 to 480 and y runs from 280 down to 10, so larger y values sit higher.
            return Script.Write<D3Plot>(
                @"(function () {
                    var ele = document.createElement('div');
                    ele.style.width = '100%';
                    ele.style.height = '100%';
                    ele.style.position = 'relative';
                    {0}.appendChild(ele);

                    // Take a copy of the input array because we'll want to mutate the references as we update the plot
                    var dataset = [];
                    for (var i = 0; i < {1}.length; i++) {
                        dataset[i] = { x: data[i].x, y: data[i].y, uid: data[i].uid };
                    }

                    var transitionDurationInMs = 500;
                    var nonHoverOpacity = 0.6;
                    var pointSize = 3;
                    var padding = 10;

                    var scale = 1; // Track zoom level to keep the points the same radius regardless of zoom (otherwise points can overlap too much when zoomed right in)
                    var zoom = d3.zoom()
                        .scaleExtent([0.5, 10]) // Allow zooming away by a factor of 2 (hence 0.5) and zooming IN up to 10x (less than 10x can result in points overlapping and it being hard to click on what you want)
                        .on('zoom', zoomed);

                    var svg = d3.select(ele)
                        .append('svg')
                        .call(zoom);

                    var w, h;
                    setDimensions();

                    var xScale = d3.scaleLinear();
                    var yScale = d3.scaleLinear();
                    setAxisScales();

                    var previousHoverLabel = null;

                    // Prepare a container that enables the zooming and pannning
                    var container = svg.append('g').attr('transform', 'translate(0,0) scale(1,1)');

                    // Create circles
                    container
                        .selectAll('circle')
                        .data(dataset)
                        .enter()
                        .append('circle')
                        .attr('cx', function(d) { return xScale(d.x); })
                        .attr('cy', function(d) { return yScale(d.y); })
                        .attr('label', function(d) {
                            if ({5}) {
                                var label = {5}(d.uid);
                                if (label) {
                                    return label;
                                }
                            }
                            return d.uid;
                        })
                        .on('click', handleClick)
                        .on('mouseover', handleMouseOver)
                        .on('mouseout', handleMouseOut)
                        .attr('opacity', nonHoverOpacity)
                        .attr('fill', {6})
                        .attr('rBase', pointSize)
                        .attr('r', function() { return this.attributes['rBase'].value / scale; });

                    // Update the underlying data array's x and y values (this doesn't update the plot)
                    function updatePointValues(newData) {
                        if (newData.length !== dataset.length) {
                            throw new Error('updatePointValues was called with ' + newData.length + ' item(s) instead of the required ' + dataset.length);
                        }
                        for (var i = 0; i < dataset.length; i++) {
                            dataset[i].x = newData[i].x;
                            dataset[i].y = newData[i].y;
                        }
                    }

                    // Update the plot to match what is in the data array and the currently-known size of the plot
                    function updatePointLocationsOfCircles(animate) {
                        setAxisScales();
                        var circles = svg.selectAll('circle');
                        if (animate) {
                            circles = circles.transition().duration(transitionDurationInMs);
                        }
                        circles
                            .attr('cx', function(d) { return xScale(d.x); })
                            .attr('cy', function(d) { return yScale(d.y); });
                    }

                    function setDimensions() {
                        w = ele.clientWidth;
                        h = ele.clientHeight;
                        svg.attr('width', w).attr('height', h);
                    }

                    function setAxisScales() {
                        xScale.range([padding, w - (padding * 2)]);
                        yScale.range([h - (padding * 2), padding]);
                        xScale.domain([
                            d3.min(dataset, function(d) { return d.x; }),
                            d3.max(dataset, function(d) { return d.x; })
                        ]);
                        yScale.domain([
                            d3.min(dataset, function(d) { return d.y; }),
                            d3.max(dataset, function(d) { return d.y })
                        ]);
                    }

                    function zoomed() {
                        container.attr('transform', d3.event.transform);
                        scale = d3.event.transform.k; // 'k' is the zoom level (see https://github.com/d3/d3-zoom/blob/master/README.md#zoomTransform)
                        svg.selectAll('circle').attr('r', function() { return this.attributes['rBase'].value / scale; });
                    }

                    function getNewHoverLabel() {
                        var hoverLabel = d3.select(ele)
                            .append('div')
                            .attr('class', 'hover-label')
                            .style('position', 'absolute')
                            .style('pointer-events', 'none'); // Ensure that any hover event over the label itself passes straight through to whatever's underneath it (prevents label appearing under cursor and mouseout being triggered)
                        if ({4}) {
                            {4}(ele.querySelector('.hover-label').style);
                        }
                        return hoverLabel;
                    }

                    function handleClick(d, i) {
                        if ({3}) {
                            {3}(d, i);
                        }
                    }

                    function handleMouseOver(d, i) {
                        if (previousHoverLabel) {
                            previousHoverLabel.remove();
                        }
                        var hoverLabel = getNewHoverLabel();
                        var label = this.attributes['label'].value;
                        hoverLabel.text(label).style('opacity', 1);
                        var x = d3.event.offsetX;
                        if (x > w / 2) {
                            hoverLabel.style('left', '');
                            hoverLabel.style('right', (w - x) + 'px');
                        }
                        else {
                            hoverLabel.style('left', x + 'px')
                            hoverLabel.style('right', '');
                        }
                        var y = d3.event.offsetY;
                        if (y > h / 2) {
                            hoverLabel.style('top', '');
                            hoverLabel.style('bottom', (h - y) + 'px');
                        }
                        else {
                            hoverLabel.style('top', y + 'px')
                            hoverLabel.style('bottom', '');
                        }
                        previousHoverLabel = hoverLabel;
                        if ({2}) {
                            {2}(d, i);
                        }
                        d3.select(this).attr('opacity', 1);
                    }

                    function handleMouseOut() {
                        if (previousHoverLabel) {
                            previousHoverLabel.remove();
                            previousHoverLabel = null;
                        }
                        if ({2}) {
                            {2}(null, -1);
                        }
                        d3.select(this).attr('opacity', nonHoverOpacity);
                    }

                    var currentLasso = null;
                    function onResize() {
                        setDimensions();
                        updatePointLocationsOfCircles(false); // Snap points to new places, don't animate
                        if (currentLasso) {
                            container.call(currentLasso); // This will ensure that the lasso is resized to the container's new dimensions
                        }
                    }
                    d3.select(window).on('resize', onResize);
                    setTimeout(onResize); // First render is likely to be to an unmounted div and so dimensions will be 0, 0 so we'll fire an immediate update after the current work has completed (which will have mounted the container)

                    return {
                        setData: function (newData) {
                            updatePointValues(newData);
                            updatePointLocationsOfCircles(true);
                        },
                        update: function (filter) {
                            var updates = [];
                            for (var i = 0; i < dataset.length; i++) {
                                var color = filter(dataset[i].uid);
                                if (color) {
                                    updates[i] = { c: color.hexString, o: color.opacity * nonHoverOpacity, s: pointSize }; // Multiple opacity by nonHoverOpacity so that the hovered-over point is still emphasised
                                }
                                else {
                                    updates[i] = { c: '', o: 0, s: 0 };
                                }
                            }
                            svg.selectAll('circle')
                                .attr('fill', function(d, i) { return updates[i].c; })
                                .attr('opacity', function(d, i) { return updates[i].o; })
                                .attr('rBase', function(d, i) { return updates[i].s; })
                                .attr('r', function() { return this.attributes['rBase'].value / scale; });
                        },
                        startLassoSelection: function (callback) {
                            if (currentLasso) {
                                currentLasso.remove();
                            }
                            currentLasso = lasso()
                                .on('end', function (lassoPolygon) {
                                    if (currentLasso) {
                                        currentLasso.remove();
                                        currentLasso = null;
                                    }
                                    var selectedPointIndexes = [];
                                    var circles = svg.selectAll('circle');
                                    circles.each(function (d, i, allItems) {
                                        if (allItems[i].attributes['rBase'].value === '0') {
                                            // Ignore items that have been filtered into the 'Hidden' state (they will be given a radius of zero to prevent them appearing)
                                            return;
                                        }
                                        var x = xScale(d.x) ;
                                        var y = yScale(d.y);
                                        if (d3.polygonContains(lassoPolygon, [x, y])) {
                                            selectedPointIndexes.push(i);
                                        }
                                    });
                                    if (callback) {
                                        callback(selectedPointIndexes);
                                    }
                                });
                            container.call(currentLasso);
                        }
                    };
                }())",
                renderTo,
                data,
                onHover,
                onClick,
                hoverLabelStyles,
                hoverLabelLookup,
                EmbeddingsProjection.CommonColors.Default.ToHex());
        }

        /// <summary>
        /// Created through a constructor call as a plain object whose x, y and uid properties the
        /// script reads when copying into its dataset. X is Vector[0] and Y is Vector[1] of the
        /// source embedding.
        /// </summary>
        [ObjectLiteral(ObjectCreateMode.Constructor)]
        private sealed class PlotPoint
        {
            public PlotPoint(double x, double y, UID.UID128 uid)
            {
                X = x;
                Y = y;
                UID = uid;
            }

            [Name("x")]
            public double X { get; }

            [Name("y")]
            public double Y { get; }

            [Name("uid")]
            public UID.UID128 UID { get; }
        }

        // Designed to work with d3
        [External]
        private sealed class D3Plot
        {
            [Name("setData")]
            public extern void SetData(ReadOnlyArray<PlotPoint> newData);

            /// <summary>
            /// Calls the filter once per point, in dataset order. A truthy colour sets the fill, an
            /// opacity equal to the colour's opacity times 0.6, and base radius 3. A null result
            /// clears the fill and sets opacity and base radius to 0. The drawn radius is the base
            /// radius divided by the current zoom factor, so at zoom 2 a base of 3 gives 1.5 in
            /// container units and still looks 3px on screen.
            /// </summary>
            [Name("update")]
            public extern void Update(Func<UID.UID128, PlotPointColor> filter);

            /// <summary>
            /// Replaces any active lasso with a new one. When it ends, the lasso is removed and the
            /// callback receives the indexes of circles whose scaled position lies inside the drawn
            /// polygon, skipping circles with base radius 0. A resize while a lasso is active
            /// reapplies it to the container.
            /// </summary>
            [Name("startLassoSelection")]
            public extern void StartLassoSelection(Action<ReadOnlyArray<int>> selectedIndexesCallback);
        }

        /// <summary>
        /// A plain object the update script reads as hexString and opacity. Passing null in place
        /// of an instance hides the point.
        /// </summary>
        [ObjectLiteral(ObjectCreateMode.Constructor)]
        private sealed class PlotPointColor
        {
            public PlotPointColor(string hexString, float opacity)
            {
                HexString = hexString;
                Opacity = opacity;
            }

            [Name("hexString")]
            public string HexString { get; }

            [Name("opacity")]
            public float Opacity { get; }
        }

        /// <summary>
        /// Holds the original vectors plus two delegates over the D3Plot handle, so callers
        /// recolour and select by EmbeddingVector rather than by index. All three constructor
        /// arguments are required.
        /// </summary>
        public sealed class Updater : EmbeddingsProjection.IUpdater
        {
            private readonly Action<EmbeddingsProjection.MarkerFilter> _update;
            private readonly Action<Action<ReadOnlyArray<int>>> _startLasso;

            public Updater(
                ReadOnlyArray<EmbeddingVector> data,
                Action<EmbeddingsProjection.MarkerFilter> update,
                Action<Action<ReadOnlyArray<int>>> startLasso)
            {
                Data = data ?? throw new ArgumentNullException(nameof(data));
                _update = update ?? throw new ArgumentNullException(nameof(update));
                _startLasso = startLasso ?? throw new ArgumentNullException(nameof(startLasso));
            }

            public ReadOnlyArray<EmbeddingVector> Data { get; }

            /// <summary>
            /// The filter runs for every point on each call, and the result replaces the previous
            /// colouring of every circle rather than layering on it.
            /// </summary>
            public void Update(EmbeddingsProjection.MarkerFilter filter) =>
                _update(filter ?? throw new ArgumentNullException(nameof(filter)));

            /// <summary>
            /// Starting a new lasso discards one still in progress. The callback runs when the
            /// script reports the lasso's end, and may receive an empty array when no visible point
            /// was enclosed.
            /// </summary>
            public void StartLasso(EmbeddingsProjection.MarkersSelected callback)
            {
                if (callback == null)
                    throw new ArgumentNullException(nameof(callback));

                _startLasso(selectedIndexes =>
                {
                    var selected = new EmbeddingVector[selectedIndexes.Length];

                    // Indexes follow circle order, which equals Data order, so
                    // Data[selectedIndexes[i]] recovers each vector. For example, indexes 0 and 4
                    // yield Data[0] then Data[4].
                    for (int i = 0; i < selectedIndexes.Length; i++)
                        selected[i] = Data[selectedIndexes[i]];

                    callback?.Invoke(selected);
                });
            }
        }
    }
}
