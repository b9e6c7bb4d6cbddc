/*
 * Builds a two-pane editor for how nodes of one schema are rendered. The left pane edits a
 * renderer definition, and the right pane shows that definition applied to a sample node. The
 * definition and the sample live in observables, and the deferred preview re-renders when either
 * one changes. The editor's change callback also refreshes the preview after a debounce. A random
 * sample is fetched in the background, while the split view waits for the stored definition to
 * load before building the editor around it. Saving writes the definition to the server and
 * replaces the cached renderer for the schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using H5.Core;
using static H5.Core.dom;
using Mosaik.Components;
using Mosaik.Components.NodeRendering;
using Mosaik.FrontEnd.Api;
using Mosaik.FrontEnd.Components.Nodes;
using Mosaik.Schema;
using Node = Mosaik.Schema.Node;
using Tesserae;
using static Mosaik.UI;
using static Tesserae.UI;
using TNT;

namespace Mosaik.Components
{
	public sealed class NodeRenderingEditor : IComponent
	{
		readonly SchemaDefinition _schema;
		/// <summary>
		/// Starts as an empty definition and is replaced once the server copy loads; the preview
		/// observes it.
		/// </summary>
		readonly SettableObservable<NodeRendererDefinition> _definition;
		/// <summary>
		/// Null until the random fetch completes, and stays null when the schema has no nodes; the
		/// preview then shows a hint instead.
		/// </summary>
		readonly SettableObservable<Node> _nodeSample;
		readonly IDefer _split;
		/// <summary>
		/// Shared by both preview tabs and the editor's hover callbacks, so hovering an editor item
		/// can highlight what this renderer drew.
		/// </summary>
		readonly NodeRendererDefinitionPreview _previewContentRenderer;
		readonly IDefer _preview;

		/// <summary>
		/// Lets a re-rendered preview reopen on the tab the user last chose instead of resetting.
		/// </summary>
		string _currentPreviewTab;

		readonly Random _rng = new Random();

		public NodeRenderingEditor(SchemaDefinition schema)
		{
			_schema = schema;
			_currentPreviewTab = NodeRendererDefinitionEditor.FullViewTabId;

			_definition = new SettableObservable<NodeRendererDefinition>(GetEmpty(schema.Name));
			_nodeSample = new SettableObservable<Node>(null);

			_previewContentRenderer = NodeRendererDefinitionPreview.GetWithRenderedItemTracking();
			_preview = UI.Defer(_definition, _nodeSample, RenderPreview);
			_split = UI.Defer(async () =>
			{
				// The editor is built from _definition.Value, so the load must finish first or the
				// editor would bind to the initial empty definition.
				await LoadDefinitionAsync();
				var split = UI
					.SplitView()
					.S()
					.SplitInMiddle()
					.NoSplitter();
				var (editor, editorTabs) = CreateEditor(_definition.Value);
				split
					.Left(editor)
					.Right(_preview);
				editorTabs.Select(NodeRendererDefinitionEditor.FullViewTabId);
				return split;
			});

			// Runs independently of the definition load; until it sets the sample, the preview
			// shows the no-data card.
			LoadRandomSampleAsync().FireAndForget();
		}

		NodeRendererDefinition GetEmpty(string schemaName)
		{
			// Falls back to the generic empty definition when the helper has none for this schema.
			return CustomRendererHelper.GetEmpty(schemaName) ?? NodeRendererDefinition.GetEmpty();
		}

		async Task LoadDefinitionAsync()
		{
			var existing = await API.Graph.GetNodeRendererDefinition(_schema.Name);
			if (existing == null)
			{
				existing = GetEmpty(_schema.Name);
			}

			CustomRendererHelper.Validate(_schema.Name, existing);

			_definition.Value = existing;
		}

		async Task LoadRandomSampleAsync()
		{
			// Take(0) with GetUIDsAsync serves only to count the nodes. A random offset in [0,
			// count) then picks one; with 5 nodes, Skip gets 0 to 4. With zero nodes, Next(0)
			// returns 0, the query yields nothing, and the sample becomes null.
			var count = await API.Query.StartAt(_schema.Name).Take(0).GetUIDsAsync();
			var node = await API.Query.StartAt(_schema.Name).Skip(_rng.Next(count.Count)).Take(1).GetAsync();
			_nodeSample.Value = node.Nodes.FirstOrDefault();
		}

		(IComponent Editor, Pivot Tabs) CreateEditor(NodeRendererDefinition definition)
		{
			// Stays disabled until the editor reports a change. It saves the same definition
			// instance that the editor mutates.
			var saveBtn = UI.Button(T.t("Save"))
				.SetIcon(UIcons.Save)
				.Disabled()
				.Primary()
				.OnClick(() => SaveDefinitionAsync(definition).FireAndForget());

			var anotherNodeButton = UI.Button(T.t("Another node"))
				.SetIcon(UIcons.Refresh);

			// Pending timer id, shared across onChange calls so each call can cancel the previous
			// one.
			double debounceAction = 0;
			anotherNodeButton.OnClick(() => LoadRandomSampleAsync().FireAndForget());

			var definitionEditor = NodeRendererDefinitionEditor
				.Render(
					definition,
					_schema,
					onChange: () =>
					{
						// Each change cancels the pending refresh and schedules a new one 250 ms
						// out, so a burst of edits refreshes the preview once, after the last
						// edit.
						window.clearTimeout(debounceAction);
						debounceAction = window.setTimeout(_ => _preview.Refresh(), 250);
						saveBtn.IsEnabled = true;
					},
					mouseEntered: item => _previewContentRenderer.IfTrackingRenderedItems.Highlight(item),
					mouseLeft: item => _previewContentRenderer.IfTrackingRenderedItems.RemoveHighlight(item)
				)
				.Height(10.px())
				.Grow();
			var editorComponent = UI
				.Stack()
				.S()
				.Children(
					ScrollBar
						.Scroll(definitionEditor),
					UI.HStack().Children(saveBtn, anotherNodeButton)
				);
			// The definition editor is also returned as a Pivot so the caller can pick its initial
			// tab.
			return (editorComponent, definitionEditor);
		}

		async Task SaveDefinitionAsync(NodeRendererDefinition definition)
		{
			await API.Graph.SetNodeRendererDefinition(_schema.Name, definition);
			// Clearing and then caching makes other renderers use the saved definition instead of
			// any earlier cached one for this schema.
			DefaultNodeRenderer.ClearCachedCustomRenderer(_schema.Name);
			DefaultNodeRenderer.CacheRenderer(_schema.Name, definition);

			UI
				.Toast()
				.Success(T.t($"Node render definition for {NodeRenderer.GetDisplayName(_schema.Name)} saved to server"));
		}

		async Task<IComponent> RenderPreview(NodeRendererDefinition definition, Node node)
		{
			if (node == null)
			{
				return UI.CenteredCardWithBackground(UI.TextBlock(T.t("No data to use as sample for rendering, create some data first using a data connector or the [Import] option on the left.")));
			}

			return UI
				.Pivot()
				.Pivot(
					NodeRendererDefinitionEditor.CompactViewTabId,
					PivotTitle(T.t("Compact View")),
					() => ContentWithTooltip(UI
						.Defer(async () =>
						{
							try
							{
								// Render errors are caught and shown as an error card with the
								// exception text, so a broken definition does not break the editor
								// pane.
								var cardContent = _previewContentRenderer.CompactView(definition, node);
								return UI.BackgroundArea(UI.Stack().Children(cardContent.Merge()).WS().P(8)).S();
							}
							catch (Exception ex)
							{
								return CenteredCardWithBackground(UI.Stack().Width(50.percent()).Children(UI.TextBlock(T.t("Error")).Danger().SemiBold().PB(16), UI.TextBlock(ex.ToString()).Tiny()));
							}
						})
						.S(),
						T.t("Compact views are used mostly on search results. They should show the key fields of your data (like for example Title or a reference number), but not overload the users with information.")
					)
				)
				.Pivot(
					NodeRendererDefinitionEditor.FullViewTabId,
					PivotTitle(T.t("Full View")),
					() => ContentWithTooltip(UI
						.Defer(async () =>
						{
							try
							{
								var nodeCard = (await _previewContentRenderer.ViewAsync(definition, node, new Parameters(new Dictionary<string, string> { { "is-editor-preview", "true" } })))
									.GrowBody();
#pragma warning disable H5007
								nodeCard.P(8);
								nodeCard.S();
#pragma warning restore H5007

								return UI.Raw(
									UI.Div(UI._("bg-secondary h-100 w-100", styles: s => s.padding = "16px"),
										UI.Div(UI._("bg-white z-depth-3 h-100 w-100 rounded"), nodeCard.S().Render())
									)
								).S();
							}
							catch (Exception ex)
							{
								return CenteredCardWithBackground(UI.Stack().Width(50.percent()).Children(UI.TextBlock(T.t("Error")).Danger().SemiBold().PB(16), UI.TextBlock(ex.ToString()).Tiny()));
							}
						})
						.S(),
						T.t("The full view is used to render preview modals and full-page views of your data. They usually will have more information available, and might even include advanced features such as search on related or similar data.")
					).S()
				)
				.Select(_currentPreviewTab)
				.OnNavigate(ev => _currentPreviewTab = ev.CurrentPivot)
				.S();
		}

		public HTMLElement Render()
			=> _split.Render();
	}
}
