/*
 * Builds one row of a searchable, grouped index list: a title button for the node type, a
 * field-name button, a row of action buttons that appears on hover, and a live status strip. The
 * row keeps the latest status in an observable. A deferred status strip and a visibility filter
 * both listen to it, so a change passed to UpdateStatus can re-render the strip and also show or
 * collapse the whole row. Each action first asks for confirmation and then calls the indexes API.
 * Passing skipQuestion as true skips both the dialog and the success toast. IsMatch does a
 * lowercase substring test against text built once in the constructor.
 */
using static H5.Core.dom;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Tesserae;

namespace Mosaik.Settings
{
	internal class SearchableIndex : ISearchableGroupedItem, IComponent
	{
		public IndexInfo IndexInfo { get; }

		/// <summary>
		/// Both the deferred status strip and the visibility filter observe this value, so any
		/// assignment to Value re-runs both of them.
		/// </summary>
		private readonly SettableObservable<IndexStatus> _indexStatus;
		private readonly Stack _content;
		/// <summary>
		/// Built once in the constructor and never rebuilt, so later changes to IndexInfo do not
		/// affect which search terms match this row.
		/// </summary>
		private readonly string _searchText;
		public string Group { get; private set; }

		public SearchableIndex(IndexInfo indexInfo, IndexStatus indexStatus, Tesserae.IObservable<IndexesView.WhenToShowIndex> whenToShow, bool readOnly)
		{
			this.IndexInfo = indexInfo;
			this._indexStatus = new SettableObservable<IndexStatus>(indexStatus);
			this.Group = indexInfo.Type.GetIndexName();
			var style = NodeRenderer.GetStyle(indexInfo.NodeType);
			// Stays null when there is no secondary node type; the tooltip and the search text
			// below cope with that through conditionals and ?. operators.
			var secondaryStyle = !string.IsNullOrEmpty(indexInfo.SecondaryNodeType) ? NodeRenderer.GetStyle(indexInfo.SecondaryNodeType) : null;
			var nodeIcon = FontAwesome.AppendStyle(style.Icon);
			// For denormalization indexes the primary and secondary styles swap, so the title
			// shows the secondary type's name and colour. nodeIcon was already taken from the
			// primary style before the swap.
			if (indexInfo.Type == IndexTypes.NodeDenormalization)
			{
				var tm = style;
				style = secondaryStyle;
				secondaryStyle = tm;
			}
			var title = UI.Button(style.DisplayName)
				.SetIcon(nodeIcon, style.Color)
				.NoHover()
				.TextLeft()
				.Tooltip(TNT.T.t($"{indexInfo.Type.GetIndexName()} index for node type {indexInfo.NodeType}") + (secondaryStyle != null ? TNT.T.t($", also listening for changes on type: {secondaryStyle.NodeType}") : ""))
				.Compact()
				.OnClick(() => EditIndex().FireAndForget())
				.Width(UnitSize.px(200))
				.Ellipsis();

			// A missing field name gives an empty label; the tooltip keeps the raw name.
			var fieldName = indexInfo.FieldName?.InsertSpaceBeforeUpperCase() ?? "";
			var field = UI.Button(fieldName)
				.NoHover()
				.TextLeft()
				.Tooltip(indexInfo.FieldName ?? "")
				.Compact()
				.OnClick(() => EditIndex().FireAndForget())
				.Width(UnitSize.px(300))
				.Ellipsis();
			var faFieldIndicator = UI.Icon(UIcons.StarSolid, UIconsWeight.Regular, TextSize.Small, "var(--tss-secondary-foreground-color)");

			// Without a field name, the field label and the star are faded rather than removed, so
			// the row keeps the same set of children.
			if (string.IsNullOrEmpty(indexInfo.FieldName))
			{
				field.Fade();
				faFieldIndicator.Fade();
			}
			this.Group = this.IndexInfo.Type.GetIndexName();
			// Uses the style after the swap. For example, NodeType "Doc" with field "Title" and no
			// secondary type gives "doc title <displayname>   <type> <indexname>", all lowercased.
			// The empty slots only add spaces, which does not affect Contains.
			this._searchText = $"{indexInfo.NodeType} {indexInfo.FieldName} {style.DisplayName} {secondaryStyle?.NodeType ?? ""} {secondaryStyle?.DisplayName ?? ""} {indexInfo.Type} {indexInfo.Type.GetIndexName()}".ToLower();

			// Six equal columns. Activity-tracker indexes fill all six with the extra trim button;
			// the other types fill five.
			Grid options = UI.Grid(UnitSize.fr(1), UnitSize.fr(1), UnitSize.fr(1), UnitSize.fr(1), UnitSize.fr(1), UnitSize.fr(1));
			options.AlignItemsCenter();

			// In read-only mode the options grid stays empty, so hovering shows nothing.
			if (!readOnly)
			{
				var status = UI.Button("").Compact()
					.SetIcon(UIcons.LoadDisk, "var(--tss-primary-background-color)")
					.Tooltip(TNT.T.t("Get index status"));
				// The status dialog takes its heading from the title button's text.
				status.OnClick((b, _) => ShowIndexStatus(title.Title).FireAndForget());

				var edit = UI.Button("").Compact()
					.SetIcon(UIcons.SettingsSliders, "var(--tss-primary-background-color)")
					.Tooltip(TNT.T.t("Edit index settings"));
				edit.OnClick((_, __) => EditIndex().FireAndForget());

				var delete = UI.Button("").Compact().SetIcon(UIcons.TrashAlt, "var(--tss-danger-background-color)")
					.Tooltip(TNT.T.t("Delete this index"))
					.OnClickSpinWhile(() => DeleteIndexAsync());

				var clear = UI.Button("").Compact().SetIcon(UIcons.EraserAlt, "var(--tss-danger-background-color)")
					.Tooltip(TNT.T.t("Empty the index queue and clear indexed content. No data will be deleted, and you can click on the [Recreate] button at any time to reindex the data. New data will automatically be indexed after the index is cleared"))
					.OnClickSpinWhile(() => ClearIndexAsync());

				var recreate = UI.Button("").Compact().SetIcon(UIcons.Restart, "var(--tss-primary-background-color)")
					.Tooltip(IsTrainableIndex ? TNT.T.t("Retrain this index") : TNT.T.t("Recreate this index"))
					.OnClickSpinWhile(() => RecreateIndexAsync());

				if (indexInfo.Type == IndexTypes.ActivityTracker)
				{
					var trim = UI.Button("").Compact().SetIcon(UIcons.EraserAlt, "var(--tss-success-background-color)")
						.Tooltip(TNT.T.t("Trim the index."))
						.OnClickSpinWhile(() => TrimIndexAsync());

					// The options start faded; the mouseenter handler below shows them.
					options
						.Children(status, edit, delete, clear, trim, recreate)
						.Fade();
				}
				else
				{
					options
						.Children(status, edit, delete, clear, recreate)
						.Fade();
				}
			}

			// UI.Defer rebuilds the status strip through RenderStatus each time _indexStatus
			// changes.
			this._content = UI.HStack()
				.WS()
				.AlignItemsCenter()
				.Children(
					title,
					faFieldIndicator,
					field,
					options,
					UI.Defer(this._indexStatus, a => RenderStatus(a).AsTask()))
				.Class("searchable-index-card");

			// Runs when either the status or the filter changes. A null status compared with > 0
			// gives false, so the WhenBusy and WhenQueueNotEmpty filters collapse rows that have
			// no status yet. A filter value outside these cases leaves the row shown.
			UI.Combine(this._indexStatus, whenToShow)
				.Observe(values =>
				{
					bool value = true;
					switch (values.Item2)
					{
						case IndexesView.WhenToShowIndex.Always:
							value = true;
							break;

						case IndexesView.WhenToShowIndex.WhenBusy:
							value = values.Item1?.CurrentlyIndexing > 0;
							break;

						case IndexesView.WhenToShowIndex.WhenQueueNotEmpty:
							value = values.Item1?.QueueSize > 0;
							break;
					}

					if (value)
					{
						this._content.Show();
					}
					else
					{
						this._content.Collapse();
					}

				});


			// Renders the stack once here so the hover handlers can be attached. Hovering shows
			// the options and tints the row; leaving fades the options and clears the tint.
			var content = this._content.Render();
			content.onmouseenter = a =>
			{
				options.Show();
				this._content.Background("var(--tss-secondary-background-color)");
			};

			content.onmouseleave = a =>
			{
				options.Fade();
				this._content.Background("");
			};
		}

		/// <summary>
		/// Skips the assignment when nothing relevant changed, which avoids rebuilding the strip
		/// and re-checking visibility.
		/// </summary>
		internal void UpdateStatus(IndexStatus st)
		{
			if (!this.SameStatus(this._indexStatus.Value, st))
			{
				this._indexStatus.Value = st;
			}
		}

		/// <summary>
		/// A null current status counts as different, so the first real status is always stored. b
		/// must not be null. Values are compared only by their Count, not their contents.
		/// </summary>
		private bool SameStatus(IndexStatus a, IndexStatus b)
		{
			return a != null && a.QueueSize == b.QueueSize
				&& a.IndexUID == b.IndexUID
				&& a.Running == b.Running
				&& a.CurrentlyIndexing == b.CurrentlyIndexing
				&& a.IndexingSince == b.IndexingSince
				&& a.Values.Count == b.Values.Count;
		}

		/// <summary>
		/// A null status renders as an empty component.
		/// </summary>
		internal static IComponent RenderStatus(IndexStatus st)
		{
			if (st == null)
				return UI.Empty();


			var icon = UI.Icon(UIcons.Cog, UIconsWeight.Regular, TextSize.Small, st.Running ? "var(--tss-success-background-color)" : "var(--tss-danger-background-color)")
				.Tooltip(st.Running ? TNT.T.t("Index is active") : TNT.T.t("Index is disabled"));

			var spinner = UI.Spinner();

			// QueueSize 3, CurrentlyIndexing 2 and IndexingSince 5 give "Queue: 3, Processing: 2
			// since 5 seconds". When only the queue is non-zero you get "Queue: 3" with no comma,
			// and when both are zero the text is empty.
			var statusText = TNT.T.t($"{(st.QueueSize > 0 ? $"{TNT.T.t($"Queue: {st.QueueSize}")}{(st.CurrentlyIndexing > 0 ? ", " : "")}" : "")}{(st.CurrentlyIndexing > 0 ? TNT.T.t($"Processing: {st.CurrentlyIndexing} since {st.IndexingSince} seconds") : "")}");
			var statusLabel = UI.TextBlock(statusText)
				.Secondary()
				.Tiny();

			if (st.CurrentlyIndexing == 0)
				spinner.Fade();

			// Fades the label only when both counts are zero, the same case that produces the
			// empty text.
			if ((st.QueueSize + st.CurrentlyIndexing) == 0)
				statusLabel.Fade();

			return UI.HStack()
				.PL(16)
				.NoWrap()
				.AlignItemsCenter()
				.Children(icon, statusLabel.PL(8), spinner.PL(8));
		}

		private async Task ShowIndexStatus(string indexTitle)
		{
			// Asks the API for a fresh status instead of using the held one, then shows it as
			// indented JSON in a code editor.
			var status = await API.Indexes.GetStatusAsync(IndexInfo.NodeType, IndexInfo.IndexUID);

			var jsonEditor = new CodeEditor().SetText("{\n}").SetLanguage("json");
			jsonEditor.Text = JsonConvert.SerializeObject(status, Formatting.Indented);

			var topBar = UI.TextBlock(TNT.T.t("Index Status")).SemiBold().Primary();

			await UI.Dialog(UI.VStack().Width(UnitSize.vw(50)).Height(UnitSize.vh(60))
				.Children(
					UI.TextBlock(indexTitle).PB(16),
					UI.Label(TNT.T.t("Status")).SetContent(jsonEditor.Build().Height(UnitSize.vh(50)))
				),
				topBar,
				false
			).OkAsync();
		}

		private async Task EditIndex()
		{
			// Fetches the current settings before opening the editor. The editor is shown without
			// waiting for it to close.
			var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
			new IndexEditor(IndexInfo.Type, IndexInfo, settings).ShowModal();
		}


		internal async Task DeleteIndexAsync(bool skipQuestion = false)
		{
			var response = skipQuestion ? Dialog.Response.Ok : await UI.Dialog(TNT.T.t("Confirm deleting this index? This operation cannot be undone"), primaryButton: true)
				.OkCancelAsync(b => b.SetText(TNT.T.t("Delete Index")).SetIcon(UIcons.TrashAlt).Danger());

			if (response == Dialog.Response.Ok)
			{
				await API.Indexes.DeleteIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
				// The row is faded, not removed, so it stays in the list and IsMatch can still
				// match it.
				this._content.Fade();
				if (!skipQuestion)
					UI.Toast().Success("Index deleted");
			}
		}

		internal async Task ClearIndexAsync(bool skipQuestion = false)
		{
			var response = skipQuestion ? Dialog.Response.Ok : await UI.Dialog(TNT.T.t("Confirm clearing this index? No data will be deleted, and you can click on the [Recreate] button at any time to reindex the data. New data will automatically be indexed after the index is cleared."), primaryButton: true)
				.OkCancelAsync(b => b.SetText(TNT.T.t("Clear Index")).SetIcon(UIcons.EraserAlt).Danger());

			if (response == Dialog.Response.Ok)
			{
				// Only clears indexed content; the success toast depends on skipQuestion in the
				// same way as in the other actions.
				await API.Indexes.ClearIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
				if (!skipQuestion)
					UI.Toast().Success(TNT.T.t("Index cleared"));
			}
		}

		internal async Task TrimIndexAsync(bool skipQuestion = false)
		{
			var response = skipQuestion ? Dialog.Response.Ok : await UI.Dialog(TNT.T.t("Confirm trimming this index? "), primaryButton: true)
				.OkCancelAsync(b => b.SetText(TNT.T.t("Trim Index")).SetIcon(UIcons.EraserAlt).Primary());

			if (response == Dialog.Response.Ok)
			{
				// The toast says the trim runs in the background, so the awaited API call
				// returning does not mean the trim has finished.
				await API.Indexes.TrimIndex(IndexInfo.NodeType, IndexInfo.IndexUID);

				if (!skipQuestion)
					UI.Toast().Success(TNT.T.t("Index will trim in the background"));
			}
		}

		internal async Task RecreateIndexAsync(bool skipQuestion = false)
		{
			var questionText = IsTrainableIndex ? TNT.T.t("Confirm retraining this index? This operation will execute in the background, and you will be able to see the progress while you're on this page.") : TNT.T.t("Confirm recreating this index? This operation will execute in the background.");
			var okText = IsTrainableIndex ? TNT.T.t("Retrain index") : TNT.T.t("Recreate Index");

			var response = skipQuestion ? Dialog.Response.Ok : await UI.Dialog(UI.TextBlock(questionText), null, primaryButton: true)
				.OkCancelAsync(b => b.SetText(okText).SetIcon(UIcons.Restart).Primary());

			if (response == Dialog.Response.Ok)
			{
				// Trainable indexes are retrained through TrainIndex with a progress modal; all
				// other types are sent a recreate request.
				if (IsTrainableIndex)
				{
					TrainingHistoryComponent th = new TrainingHistoryComponent(null);

					TextBlock message = UI.TextBlock("")
						.TextLeft()
						.AlignCenter();

					// The right pane starts at 1px and widens to 30vw once the first non-empty
					// status message arrives.
					SplitView sv = UI.SplitView()
						.NoSplitter()
						.Width(UnitSize.vw(90))
						.Left(th)
						.Right(message)
						.RightIsSmaller(UnitSize.px(1));

					Button btnClose = UI.Button(TNT.T.t("Close")).SetIcon(UIcons.Cross).Tooltip(TNT.T.t("Training will continue in the background"), placement: TooltipPlacement.Left);

					var pm = UI.ProgressModal()
						.Title(TNT.T.t("Training, please wait..."))
						.Message(UI.VStack().WS().Children(sv, btnClose))
						.ProgressIndeterminated()
						.Show();

					// Close only hides the modal; the TrainIndex call is still awaited, and
					// pm.Hide runs again once it completes.
					btnClose.OnClick((_, __) => { pm.Hide(); });

					await API.Indexes.TrainIndex(
						IndexInfo.IndexUID,
						message.Render(),
						trainingHistory => th.Update(trainingHistory),
						status =>
						{
							message.Text = status;
							if (!string.IsNullOrEmpty(status))
							{
								sv.RightIsSmaller(UnitSize.vw(30));
							}
						});

					pm.Hide();

					if (!skipQuestion)
						UI.Toast().Success(TNT.T.t("Index retrained"));
				}
				else
				{
					await API.Indexes.RecreateIndex(IndexInfo.NodeType, IndexInfo.IndexUID);

					if (!skipQuestion)
						UI.Toast().Success(TNT.T.t("Index recreated"));
				}


			}
		}


		/// <summary>
		/// LIRS, FastText and Word2Vec count as trainable. This decides the recreate tooltip, the
		/// dialog wording and which branch RecreateIndexAsync takes.
		/// </summary>
		public bool IsTrainableIndex
		{
			get
			{
				switch (IndexInfo.Type)
				{
					case IndexTypes.LIRS:
					case IndexTypes.FastText:
					case IndexTypes.Word2Vec:
						return true;
				}
				return false;
			}
		}


		/// <summary>
		/// The term is lowercased to match _searchText. An empty term matches every row because
		/// Contains("") is true, and a null term throws.
		/// </summary>
		public bool IsMatch(string searchTerm)
		{
			var term = searchTerm.ToLower();
			return this._searchText.Contains(term);
		}

		public IComponent Render() => this._content;

		/// <summary>
		/// The interface form returns the stack's element, while the public Render returns the
		/// stack itself.
		/// </summary>
		HTMLElement IComponent.Render() => this._content.Render();
	}
}
