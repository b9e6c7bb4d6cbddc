/*
 * Builds a split view with a faceted search area on the left. On the right is a toolbar with
 * max-points, dimension and epoch controls, above a deferred area that draws a 2D or 3D projection
 * of embedding vectors. Search submissions, facet changes and the three controls each write to an
 * observable, and the four are combined so that any change re-runs CreateEmbeddingsView. The
 * projection from the server is cached in two fields and reused while the three control values
 * match. A new search then only changes which points are grayed out. Hovering a point fetches its
 * nearest neighbours and recolors the plot, and clicking a point opens a node preview.
 */
using Mosaik.Components;
using Mosaik.FrontEnd.Desktop;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using TNT;
using UID;
using static H5.Core.dom;
using static Mosaik.UI;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Views
{
    /// <summary>
    /// Node type, index UID and target UIDs are captured once in the constructor, so every rebuild
    /// of this instance projects the same set of nodes.
    /// </summary>
    public class EmbeddingsView : IComponent
    {
        private readonly Slider _maxPoints;
        private readonly Slider _epoch;
        private readonly Dropdown _dimensions;
        /// <summary>
        /// Optional neighbour lookup for hover. When it is null, the server's "embeddings/similar"
        /// endpoint is called instead.
        /// </summary>
        private readonly Func<UID128, Task<ReadOnlyArray<UID128>>> _getSimilarOnHover;
        /// <summary>
        /// When this is null or empty, the label field from the node type's style is used.
        /// </summary>
        private readonly string _labelField;
        private readonly IDefer _deferedEmbeddings;
        private readonly SearchArea _searchArea;
        private readonly IComponent _content;
        /// <summary>
        /// Last successful projection request and its decoded result. Both are written together,
        /// only after decoding succeeds.
        /// </summary>
        private EmbeddingsProjectionRequest _lastEmbeddingsRequest;
        private ReadOnlyArray<EmbeddingVector> _lastEmbeddingsResult;

        public EmbeddingsView(
            string nodeType,
            UID64 indexUID,
            ReadOnlyArray<UID128> targetUIDs,
            Action<SearchRequest> searchRequestModifier = null,
            Func<UID128, Task<ReadOnlyArray<UID128>>> getSimilarOnHover = null,
            string labelField = null)
        {
            // Starts at the number of targets, so by default every target may be projected. The
            // slider below starts at that same value with a step of 10.
            var points = new SettableObservable<int>(targetUIDs.Length);
            var epoch = new SettableObservable<int>(50);
            var dimensions = new SettableObservable<int>(2);

            _maxPoints = Tesserae.UI.Slider(targetUIDs.Length, 10, targetUIDs.Length, 10)
                .OnChange((c, e) => points.Value = c.Value)
                .W(200);

            _epoch = Tesserae.UI.Slider(50, 10, 200, 10)
                .OnChange((c, e) => epoch.Value = c.Value)
                .W(100);

            _dimensions = Tesserae.UI.Dropdown()
                .Items(
                    Tesserae.UI.DropdownItem("2D", "")
                        .Selected()
                        .OnSelected(a => dimensions.Value = 2),
                    Tesserae.UI.DropdownItem("3D", "")
                        .OnSelected(a => dimensions.Value = 3)
                )
                .W(50);

            _getSimilarOnHover = getSimilarOnHover;
            _labelField = labelField;

            // Stays null until the first search or facet change. A null request means no
            // filtering, so no point is grayed out.
            var latestRequest = new SettableObservable<SearchRequest>(null);

            // A change to any of the four sources re-runs the deferred builder. Item1 to Item4
            // follow this argument order: request, points, dimensions, epoch.
            var combinedObservable = new CombinedObservable<SearchRequest, int, int, int>(
                latestRequest,
                points,
                dimensions,
                epoch);

            _deferedEmbeddings = Tesserae.UI.Defer(
                combinedObservable,
                c => CreateEmbeddingsView(
                        nodeType,
                        indexUID,
                        targetUIDs,
                        c.Item1,
                        c.Item2,
                        c.Item3,
                        c.Item4)
            );

            _searchArea = UI.SearchArea(true)
                .OnSearch(sr =>
                {
                    // The node-type and target restrictions are applied before the caller's
                    // modifier runs, so the modifier sees them and can adjust them.
                    sr.SetBeforeTypesFacet(nodeType);
                    sr.WithTargetUIDs(targetUIDs);

                    if (searchRequestModifier != null) searchRequestModifier(sr);

                    // Publishing the request triggers a rebuild of the projection with the new
                    // filter.
                    latestRequest.Value = sr;
                })
                .SearchBox(sb => sb.NoForceFocus().NoSuggestions())
                .WithFacets()
                .Renderer(r =>
                {
                    // Facet changes get the same restrictions and caller change as OnSearch before
                    // the request is published.
                    r.OnFacetsChanged(sr =>
                    {
                        sr.SetBeforeTypesFacet(nodeType).WithTargetUIDs(targetUIDs);
                        if (searchRequestModifier != null) searchRequestModifier(sr);
                        latestRequest.Value = sr;
                    });
                });

            _content = Tesserae.UI.SplitView()
                .Resizable()
                .LeftIsSmaller(300.px())
                .Left(_searchArea.S<SearchArea>())
                .Right(Tesserae.UI.VStack()
                    .S<Stack>()
                    .Children(
                        Tesserae.UI.HStack()
                            .WS<Stack>()
                            .Wrap()
                            .AlignItemsCenter()
                            .Children(
                                Tesserae.UI.Label(t("Max. Points:"))
                                    .SetContent(_maxPoints.PL(4))
                                    .Inline(),
                                Tesserae.UI.Label(t("Dimensions:"))
                                    .SetContent(_dimensions.PL(4))
                                    .Inline()
                                    .PL(8),
                                Tesserae.UI.Label(t("Epoch:"))
                                    .SetContent(_epoch.PL(4))
                                    .Inline()
                                    .PL(8)
                            ),
                        _deferedEmbeddings
                            .WS<IDefer>()
                            .H(10)
                            .Grow()
                    )
                )
                .S<SplitView>();
        }

        /// <summary>
        /// Loads the script libraries, then works out the search filter and reuses or fetches the
        /// projection. It then loads labels and renders the chart for the chosen dimension count.
        /// The hover and click handlers share the locals declared here.
        /// </summary>
        private async Task<IComponent> CreateEmbeddingsView(
            string nodeType, UID64 indexUID, ReadOnlyArray<UID128> targetUIDs, SearchRequest request, int maxPoints, int dimensions, int epoch)
        {
            // MessagePack is needed to decode the binary projection response, and D3 and Three are
            // needed by the 2D and 3D renderers.
            await ExternalLibraries.LoadMessagePackAsync();
            await ExternalLibraries.LoadD3Async();
            await ExternalLibraries.LoadThreeAsync();

            // The long duration keeps the toast up until it is hidden explicitly, on either the
            // failure path or after the labels load.
            var toast = Tesserae.UI.Toast().Duration( TimeSpan.FromHours(24) );
            var projectionLoadingMessage = Tesserae.UI.TextBlock( "" );

            // Searches from offset 0 for at most maxPoints UIDs. Points outside this set are drawn
            // grayed out.
            HashSet<UID128> filteredUIDs = request == null ?
                null :
                new HashSet<UID128>(await Mosaik.API.Search.SearchAndReturnUIDsAsync(request, 0, maxPoints));

            var nodeStyle = NodeRenderer.GetStyle(nodeType);
            ReadOnlyArray<EmbeddingVector> labelledData;

            // Only the three control values are compared, because the other request fields are
            // fixed for this view instance. Example: a new search with the same 2D, 500 points and
            // 50 epochs reuses the cached vectors without calling the server.
            if (_lastEmbeddingsRequest != null &&
                _lastEmbeddingsRequest.Dimensions == dimensions &&
                _lastEmbeddingsRequest.MaximumNumberOfPoints == maxPoints &&
                _lastEmbeddingsRequest.NumberOfEpochsOverride == epoch)
            {
                labelledData = _lastEmbeddingsResult;
            }
            else
            {
                // The loading toast is shown only when the server must compute a projection.
                toast.Information(projectionLoadingMessage);

                try
                {
                    var projectionRequest = new EmbeddingsProjectionRequest
                    {
                        NodeType = nodeType,
                        IndexUID = indexUID,
                        UIDs = targetUIDs,
                        Dimensions = dimensions,
                        MaximumNumberOfPoints = maxPoints,
                        NumberOfEpochsOverride = epoch
                    };

                    // The response is binary, and long-running status text from the server is
                    // copied into the toast's message as it arrives.
                    var response = await REQ
                        .New("embeddings", "projected")
                        .WithBody(projectionRequest)
                        .WithoutProgressBar()
                        .LongRunningStatus(status => projectionLoadingMessage.Text = status)
                        .PostReceiveBinaryAsync();

                    labelledData = await JS.MsgPack.DecodeAsync<ReadOnlyArray<EmbeddingVector>>(response);

                    // The cache is updated only here, so a failed request or decode leaves the
                    // previous result cached.
                    _lastEmbeddingsRequest = projectionRequest;
                    _lastEmbeddingsResult = labelledData;
                }
                catch( Exception )
                {
                    // The toast is hidden here because the label step, which would otherwise hide
                    // it, is skipped by the early return.
                    toast.Hide();

                    return CenteredCardWithBackground(
                        Tesserae.UI.TextBlock( $"Unable to retrieve data for node '{nodeType}' and index UID '{indexUID}'" )
                    ).S<BackgroundArea>();
                }
            }

            projectionLoadingMessage.Text = t("Loading labels...");

            var uidsInProjection = labelledData.Select(entry => entry.UID).ToArray();
            // Holds the UID of the point currently under the pointer. A neighbour result that
            // arrives after the pointer has moved to another point is dropped.
            string lastHoveredOverUID = null;

            // Both are assigned only after Render returns, so hover events fired before then are
            // ignored.
            IComponent renderedVisualization = null;
            EmbeddingsProjection.IUpdater updater = null;

            Action<EmbeddingVector> onHover = entry =>
            {
                if (updater == null || renderedVisualization == null)
                {
                    return;
                }

                // A null entry means the pointer left all points. Colors then go back to default,
                // with points outside the search filter grayed out.
                if ( entry == null )
                {
                    lastHoveredOverUID = null;
                    updater.Update(
                        uid => filteredUIDs != null && !filteredUIDs.Contains(uid) ?
                            EmbeddingsProjection.CommonColors.GrayedOut :
                            EmbeddingsProjection.CommonColors.Default
                        );
                    return;
                }

                lastHoveredOverUID = (string)entry.UID;

                Task<ReadOnlyArray<UID128>> getSimilarTask = null;

                if (_getSimilarOnHover != null)
                {
                    getSimilarTask = _getSimilarOnHover(entry.UID);
                }
                else
                {
                    getSimilarTask = REQ.New("embeddings", "similar", (string)entry.UID)
                        .WithBody(new EmbeddingsRequest()
                        {
                            NodeType = nodeType,
                            IndexUID = indexUID,
                            UIDs = targetUIDs
                        })
                        .WithoutProgressBar()
                        .PostAsync<ReadOnlyArray<UID128>>();
                }

                // A failed neighbour lookup is ignored. The result is also dropped if the chart
                // was unmounted or another point was hovered since the lookup started. Otherwise,
                // points outside the filter are semi-transparent gray, and the hovered point and
                // its neighbours are highlighted. All other points are semi-transparent default.
                // Example: hover A with neighbours {B, C} and no filter gives highlighted A, B and
                // C, and a semi-transparent D.
                getSimilarTask.ContinueWith( t =>
                {
                    if (t.IsFaulted)
                    {
                        return;
                    }

                    if (!Tesserae.UI.IsMounted(renderedVisualization) || lastHoveredOverUID != (string)entry.UID ) return;

                    var closestNeighbors = new HashSet<UID128>(t.Result);

                    updater.Update(
                        uid =>
                        {
                            if (filteredUIDs != null && !filteredUIDs.Contains(uid)) return EmbeddingsProjection.CommonColors.GrayedOutSemiTransparent;
                            return uid != entry.UID && !closestNeighbors.Contains(uid) ? EmbeddingsProjection.CommonColors.DefaultSemiTransparent : EmbeddingsProjection.CommonColors.Highlighted;
                        });
                }) .FireAndForget();
            };

            // With no custom label field, the style's label field is used and the last argument is
            // true; a custom field sends false.
            // The toast is hidden even when the label lookup fails.
            Dictionary<UID128, string> labels;
            try
            {
                labels = await API.Aggregated.GetMultipleNodeLabelsAsync(
                        uidsInProjection,
                        string.IsNullOrEmpty(_labelField) ? nodeStyle.LabelField : _labelField,
                        string.IsNullOrEmpty(_labelField));
            }
            finally
            {
                toast.Hide();
            }

            // A UID with no label returns null.
            Func<UID128, string> hoverLabelLookup = uid => labels.TryGetValue(uid, out var label) ? label : null;

            // A click that hits no point arrives as null and does nothing.
            Action<EmbeddingVector> onClick = point =>
            {
                if (point != null)
                {
                    NodePreview.For(point.UID);
                }
            };

            // The dropdown only produces 2 or 3. Any other value throws, and no chart is returned.
            if (dimensions == 2)
            {
                renderedVisualization = EmbeddingsProjection2D.Render(
                    labelledData,
                    onHover,
                    hoverLabelLookup,
                    onClick,
                    out var updater2d);

                updater = updater2d;
            }
            else if (dimensions == 3)
            {
                renderedVisualization = EmbeddingsProjection3D.Render(
                    labelledData,
                    onHover,
                    hoverLabelLookup,
                    onClick,
                    out var updater3d);

                updater = updater3d;
            }
            else
            {
                throw new NotSupportedException($"Unsupported number of dimensions for projection: " + dimensions);
            }

            return renderedVisualization;
        }

        /// <summary>
        /// Rendering delegates to the split view built in the constructor.
        /// </summary>
        public HTMLElement Render() => _content.Render();
    }
}
