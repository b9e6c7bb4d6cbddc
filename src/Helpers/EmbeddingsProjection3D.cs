/*
 * Draws 3D embedding vectors as a fixed point cloud in a 3D force graph. Render wraps the result
 * in a Raw element and returns an Updater through its out parameter, or null when there is no
 * data. The vectors are checked, centred on their mean and turned into point nodes up front. The
 * graph is built only in the mount callback, and the Updater later recolours or hides those same
 * node objects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using H5;
using static H5.Core.dom;
using static Mosaik.Helpers.JS.ForceGraph;
using static Mosaik.Helpers.JS.ForceGraph.Graph3D;
using Tesserae;
using TNT;
using UID;

namespace Mosaik.Helpers
{
	using UI = Tesserae.UI;

	public static class EmbeddingsProjection3D
	{
		public static IComponent Render(ReadOnlyArray<EmbeddingVector> data, Action<EmbeddingVector> onHover,
			Func<UID128, string> hoverLabelLookup,
			Action<EmbeddingVector> onClick, out Updater updaterIfRendered)
		{
			var wrapper = UI.Raw().S();
			updaterIfRendered = RenderAndCreateUpdater(wrapper, data, onHover, hoverLabelLookup, onClick);
			return wrapper;
		}

		private static Updater RenderAndCreateUpdater(Raw wrapper, ReadOnlyArray<EmbeddingVector> data,
			Action<EmbeddingVector> onHover, Func<UID128, string> hoverLabelLookup, Action<EmbeddingVector> onClick)
		{
			// Empty data shows a placeholder card and yields no Updater, so callers must handle a
			// null updater.
			if (data.Length == 0) {
				wrapper.Content(Mosaik.UI.CenteredCardWithBackground(UI.TextBlock(T.t("Nothing to see here..."))));
				return null;
			}

			// Every vector must share one length, and that length must be 3. Because empty input
			// has already returned, dims holds exactly one value when Single runs.
			var dims = data.Select(entry => entry.Vector.Length).Distinct();
			if (dims.Count() > 1)
				throw new ArgumentException(
					"Specified projection has vectors with differing dimensions - they must all have identical lengths");
			var vectorDimension = dims.Single();

			if (vectorDimension != 3)
				throw new ArgumentException(
					$"Specified projection has vectors of dimensions {vectorDimension} - they must all be 3D vectors");
			
			var defaultColorAsHex = EmbeddingsProjection.CommonColors.Default.ToHex();
			
			// Each axis is shifted by its mean and then scaled by 100. For example, x values 1 and
			// 3 give centerX 2, so fx becomes -100 and 100, and the cloud sits around the origin.
			var centerX = data.Sum(d => d.Vector[0]) / data.Length;
			var centerY = data.Sum(d => d.Vector[1]) / data.Length;
			var centerZ = data.Sum(d => d.Vector[2]) / data.Length;

			// Node ids are the positions in data, and the hover label falls back to the UID when
			// the lookup returns null.
			var nodes = data
				.Select(
					(vector, index) =>
						new EmbeddingProjectionPoint
						{
							id = index, Color = defaultColorAsHex, Opacity = 0.6f,
							fx = (vector.Vector[0] - centerX) * 100,
							fy = (vector.Vector[1] - centerY) * 100,
							fz = (vector.Vector[2] - centerZ) * 100, Source = vector,
							Label = hoverLabelLookup(vector.UID) ?? vector.UID
						}
				).ToArray();

			var chartContainer = UI.Div(UI._("w-100 h-100"));
			ForceGraph3D<EmbeddingProjectionPoint, NoEdgeData> forceGraphWhenMounted = null;
			DomObserver.WhenMounted(chartContainer, () =>
			{
				async Task Do()
				{
					forceGraphWhenMounted =
						await ForceGraph3D<EmbeddingProjectionPoint, NoEdgeData>.NewAsync(chartContainer,
							ControlType.TRACKBALL_CONTROLS);

					forceGraphWhenMounted.EnableNodeDrag = false;
					forceGraphWhenMounted.BackgroundColor = EmbeddingsProjection.CommonColors.Background.ToHex();
					// Points are placed by fx, fy and fz. With the simulation disabled and
					// dragging off, they stay where they were placed.
					forceGraphWhenMounted.DisableSimulation();

					forceGraphWhenMounted.NodeLabel(n =>
						UI.Span(
							UI._(text: n.Label ?? n.Source.UID, styles: s =>
							{
								s.background = EmbeddingsProjection.CommonColors.Tooltip.ToHex();
								s.color = EmbeddingsProjection.CommonColors.TooltipText.ToHex();
							})));

					forceGraphWhenMounted.NodeThreeObject(n =>
						RendererHelper.Flat(n, color: n.Color, opacity: n.Opacity));

					// The Updater hides a point by setting its Opacity to 0, and this predicate
					// turns that into invisibility.
					forceGraphWhenMounted.NodeVisibility(n => n.Opacity > 0);

					forceGraphWhenMounted.OnNodeHover((n, previous) =>
					{
						// Repeated hover events for the same node are ignored, and moving off a
						// node passes null to onHover.
						if (n?.id == previous?.id) return;
						onHover?.Invoke(n?.Source);
					});

					if (onClick != null)
						forceGraphWhenMounted.OnNodeClick(n => onClick(n?.Source));

					forceGraphWhenMounted.SetData(nodes, Array.Empty<NoEdgeData>());
				}

				Task.Run(Do).FireAndForget();
			});

			wrapper.Content(chartContainer);
			// The Updater closes over the same node objects that were given to SetData. A filter
			// result of null hides a point, and a colour restyles it; points that already have a
			// marker get a new material at once.
			return new Updater(data, filter =>
			{
				foreach (var node in nodes) {
					var color = filter(node.Source.UID);
					if (color == null)
						node.Opacity = 0;
					else {
						node.Color = color.ToHex();
						// Alpha 0 is read as fully opaque rather than hidden, so colours without
						// an alpha still show; otherwise alpha is scaled by 255, so A = 0xFF
						// gives 1 and an opaque material.
						node.Opacity = color.A == 0 ? 1 : color.A / (float)0xFF;
						// ReSharper disable once RedundantCheckBeforeAssignment
						if (node.marker != null)
							Script.Write("{0}.material = {1}", node.marker,
								RendererHelper.BasicMaterial(node.Color, node.Opacity));
					}
				}
			});
		}

		/// <summary>
		/// Keeps the input data and forwards each non-null filter to the closure built in
		/// RenderAndCreateUpdater.
		/// </summary>
		public sealed class Updater : EmbeddingsProjection.IUpdater
		{
			public Updater(ReadOnlyArray<EmbeddingVector> data, Action<EmbeddingsProjection.MarkerFilter> update)
			{
				Data = data ?? throw new ArgumentNullException(nameof(data));
				_update = update ?? throw new ArgumentNullException(nameof(update));
			}
			private readonly Action<EmbeddingsProjection.MarkerFilter> _update;
			public ReadOnlyArray<EmbeddingVector> Data { get; }
			public void Update(EmbeddingsProjection.MarkerFilter filter)
			{ _update(filter ?? throw new ArgumentNullException(nameof(filter))); }
		}

		[ObjectLiteral]
		sealed class EmbeddingProjectionPoint : INode
		{
			public string Color { get; set; }
			public float Opacity { get; set; }
			public EmbeddingVector Source { get; set; }
			public string Label { get; set; }
		}

		/// <summary>
		/// Has only a private constructor, so the graph is given an empty link array.
		/// </summary>
		sealed class NoEdgeData : ILink
		{
			private NoEdgeData() { }
		}
	}
}
