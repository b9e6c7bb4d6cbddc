/*
 * Builds the reparse page: one toggle for each linking index (a node type and field pair), with an
 * optional filter, plus a trigger button. The button is enabled only while at least one toggle is
 * checked. Triggering walks the toggles in display order and requests a reparse for each checked
 * one. Each request that succeeds unchecks its toggle. The first failure shows an error toast and
 * stops. onTrigger runs only if every request succeeds. CreateList is static so other views can
 * embed the list with their own filter and callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using Event = H5.Core.dom.Event;

namespace Mosaik.Settings
{
	class ReparsingSettings : ISettingsPage
	{
		public string Path { get; } = "reparse";
		public string Name { get; } = T.t("Reparse");
		public string Title => Name;
		public string Description { get; } = T.t("Trigger reparsing of data on the graph, useful when you changed your NLP models or pipelines configuration.");
		public UIcons Icon { get; } = UIcons.ReloadFile;
		
		public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
		{
			visibleSettings.Add(this);
			return UI.CenteredCardWithBackground(CreateList()).AsTask();
		}

		/// <summary>
		/// A null shouldShow keeps every linking index.
		/// </summary>
		public static IComponent CreateList(Func<NodeTypeAndField, bool>? shouldShow = null, Action? onTrigger = null)
		{
			// Filled by CreateInner in display order; TriggerReparse and UpdateBtnState both read
			// it.
			var renderedToggles = new List<(NodeAndField nodeAndField, Toggle toggle)>();
			var triggerBtn = UI.Button(T.t("Trigger Reparse")).SetIcon(UIcons.Reload, size: TextSize.Smaller).Primary()
				.Disabled();
			triggerBtn.OnClick(() => TriggerReparse().FireAndForget());

			void UpdateBtnState()
			{
				triggerBtn.IsEnabled = renderedToggles.Any(t => t.toggle.IsChecked);
			}

			async Task TriggerReparse()
			{
				var modal = UI.ProgressModal().Message(T.t("Triggering reparsing, please wait..."));
				modal.Show();
				
				try
				{
					for (var index = 0; index < renderedToggles.Count; index++)
					{
						var (nodeAndField, toggle) = renderedToggles[index];
						if (toggle.IsChecked)
						{
							// The "_FileEntry" node type is sent to the file reparse call, not the
							// per-field one.
							if (nodeAndField.NodeType == "_FileEntry")
							{
								await NLP.ReparseFiles();
								UI.Toast().Success(T.t("Files reparsing triggered"));
							}
							else
							{
								await NLP.ReparseNodeAndField(nodeAndField.NodeType, nodeAndField.FieldName);
								UI.Toast().Success(T.t($"{NodeRenderer.GetStyle(nodeAndField.NodeType).DisplayName} > {nodeAndField.FieldName} reparsing triggered"));
							}
							// Unchecking after each success means that after a failure only the
							// remaining entries stay checked, so a retry sends just those.
							toggle.IsChecked = false;
						}
						// With 3 toggles this reports 0, 1 and 2 of 3 before the modal is hidden.
						modal.Progress(index, renderedToggles.Count);
					}
				}
				catch (Exception e)
				{
					UI.Toast().Error(T.t("Failed to trigger reparsing"), e.Message);
					// Returning here skips onTrigger, but the finally block still hides the modal
					// and refreshes the button state.
					return;
				}
				finally
				{
					modal.Hide();
					UpdateBtnState();
				}
				onTrigger?.Invoke();
			}
			
			async Task<IComponent> CreateInner()
			{
				var linkingIndexes = await NLP.GetLinkingIndexes();
				var stack = UI.Stack();
				bool hasContent = false;
				// Keeps the indexes that pass the filter and sorts them by the node type's display
				// name.
				foreach (var linkingIndex in linkingIndexes.Where(i => shouldShow == null || shouldShow(new NodeTypeAndField{NodeType = i.NodeType, FieldName = i.FieldName})).OrderBy(i => NodeRenderer.GetStyle(i.NodeType).DisplayName))
				{
					hasContent = true;
					var toggle = UI.Toggle(T.t("Reparse all data"), T.t("Skip")).MinWidth(180.px());
					toggle.Checked(false);
					renderedToggles.Add((new NodeAndField {NodeType = linkingIndex.NodeType, FieldName = linkingIndex.FieldName}, toggle));
					toggle.OnChange(delegate
					{
						UpdateBtnState();
					});
					stack.Add(
						UI.Label(
								UI.TextBlock($"{NodeRenderer.GetStyle(linkingIndex.NodeType).DisplayName} > {StringHelpers.InsertSpaceBeforeUpperCase(linkingIndex.FieldName)}").SemiBold().Title($"{linkingIndex.NodeType} > {linkingIndex.FieldName}"))
							.Inline().AutoWidth(1, true).SetContent(toggle.PR(4))
						.PB(8));
				}

				// The explanatory message appears only when a filter was given; without one, an
				// empty result shows just the button.
				if (shouldShow != null && !hasContent)
					return UI.TextBlock(T.t("There is no data parsing configured that can be reparsed. Configure data parsing first before - your data will automatically be parsed the first time you configure Parsing.")).MaxWidth(500.px()).Wrap().P(16).Margin("auto").TextCenter();

				stack.Add(triggerBtn.PT(16));
				return stack.MaxHeight(50.vh()).ScrollY();
			}

			return UI.Defer(CreateInner).S();
		}
	}
}
