/*
 * Builds the list row for one custom index and handles the edit, recreate and delete actions
 * behind its buttons. Incoming status reaches the row through UpdateStatus. UpdateStatus feeds an
 * observable that a deferred view re-renders, and it skips updates that SameStatus judges
 * unchanged. Editing opens a modal with a C# editor, and its Update button saves the text as the
 * index's "Code" setting. A successful delete or update calls the onChange callback so the owner
 * can refresh its list.
 */
using H5;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tesserae;
using Tesserae.HTML;
using static H5.Core.dom;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Components
{
	public sealed class SearchableCustomIndex : ISearchableGroupedItem
	{
		public Schema.IndexInfo IndexInfo { get; }
		private readonly Action _onChange;
		private readonly string _code;
		private readonly string _name;
		private readonly IComponent _rendered;
		/// <summary>
		/// Starts without a status; SameStatus treats a null current value as different, so the
		/// first status passed in is always stored.
		/// </summary>
		private readonly SettableObservable<Schema.IndexStatus> _indexStatus = new SettableObservable<Schema.IndexStatus>();

		public SearchableCustomIndex(Schema.IndexInfo indexInfo, Action onChange)
		{
			// The status area is re-rendered by Settings.SearchableIndex.RenderStatus each time
			// _indexStatus receives a new value.
			var deferredStatusIndexing = Defer(_indexStatus, (st) => Settings.SearchableIndex.RenderStatus(st).AsTask());

			IndexInfo = indexInfo;
			_onChange = onChange;
			_code = indexInfo.Code;
			// Falls back to an empty string so IsMatch can lowercase the name without a null
			// check.
			_name = Mosaik.NodeRenderer.GetDisplayName(indexInfo.NodeType) ?? "";

			_rendered = HStack()
				.AlignItemsCenter()
				.PL(8)
				.WS()
				.Children
				(
					Button(_name)
					.SetIcon(UIcons.Box, size: TextSize.sm)
					.TextLeft()
					.MinWidth(200.px())
					.Grow(1)
					.Ellipsis()
					.W(10.px())
					.Tooltip(t("Click to Edit"))
					.OnClickSpinWhile(async () => await EditAsync()),
					deferredStatusIndexing,
					Button(t("Recreate"))
					.LessPadding()
					.SetIcon(UIcons.Reset, size: TextSize.sm)
					.OnClickSpinWhile(async () => await RecreateAsync()),
					Button("")
					.LessPadding()
					.SetIcon(UIcons.Trash, "var(--tss-danger-background-color)", TextSize.sm)
					.OnClickSpinWhile(async () => await DeleteAsync())
				);
		}

		/// <summary>
		/// Unlike delete and update, this does not call onChange after it succeeds.
		/// </summary>
		private async Task RecreateAsync() {
			await API.Indexes.RecreateIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
			UI.Toast().Success(t("Index recreated"));
		}

		private async Task DeleteAsync() {
			var resp = await Dialog(t("Delete Custom Index"), allowClose: true)
				.Content(UI.TextBlock(t($"Confirm deleting custom index for {_name}?")).Small())
				.YesNoAsync(b => b.SetText(t("Delete")).SetIcon(UIcons.Trash).Danger());

			// Only an explicit Yes deletes; No or closing the dialog leaves the index untouched.
			if (resp == Tesserae.Dialog.Response.Yes) {
				try {
					await API.Indexes.DeleteIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
					UI.Toast().Success(t("Custom Index deleted"));
					_onChange?.Invoke();
				}
				catch (Exception e) {
					UI.Toast().Error(t("Failed to delete custom index"), e.Message);
				}
			}
		}

		internal void UpdateStatus(Schema.IndexStatus st)
		{
			// Skipping equal statuses avoids re-rendering the deferred status view on every
			// identical push.
			if (!SameStatus(_indexStatus.Value, st))
				_indexStatus.Value = st;
		}

		bool SameStatus(Schema.IndexStatus a, Schema.IndexStatus b)
		{
			if (a is null)
				return false;

			// Values are compared only by count, so two statuses with 3 entries each and equal
			// other fields count as the same even if the entries differ.
			return a.QueueSize == b.QueueSize &&
				a.IndexUID == b.IndexUID &&
				a.Running == b.Running &&
				a.CurrentlyIndexing == b.CurrentlyIndexing &&
				a.IndexingSince == b.IndexingSince &&
				a.Values.Count == b.Values.Count;
		}

		private async Task EditAsync()
		{
			// Declares the globals an index script may use, and is passed to both the error check
			// and the completion provider so they resolve Graph, Q, ToIndex, Logger and the
			// others.
			const string scriptHeader = "Mosaik.GraphDB.Safe.Graph Graph; Mosaik.GraphDB.Safe.Graph G; Mosaik.GraphDB.IQuery Query() => null; Mosaik.GraphDB.IQuery Q() => null; System.Collections.Generic.IReadOnlyList<UID128> ToIndex => null; System.Threading.CancellationToken CancellationToken => default; Microsoft.Extensions.Logging.ILogger Logger => null;";

			var indexSettings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
			var md = UI.Modal(UI.TextBlock(t($"Custom Index: {_name}")).SemiBold())
				.LightDismiss()
				.NoAnimation();

			var codeEditor = new Helpers.CodeEditor(true)
				.SetLanguage("csharp")
				.SetText(indexSettings.TryGet("Code", out var codeSetting) ? codeSetting.Value : "")
				.ShowCompilationErrorsAsContentIsEntered(async code => await Helpers.REQ.New("code", "geterrors").WithStringBody(code).PostAsync<ReadOnlyArray<Schema.CompileError>>(), scriptHeader, true)
				.OnCompletion((dynamic m, dynamic p) => Helpers.CodeEditor.DefaultCSharpCompletion(m, p, scriptHeader));

			var jsonEditor = new Helpers.CodeEditor(false)
				.SetText("{\n}")
				.SetLanguage("json");

			var renderedBodyEditor = jsonEditor.Build().H(200.px());

			// After the first edit the modal stops closing on an outside click, so a stray click
			// cannot discard unsaved code.
			codeEditor.OnChanged(() => md.NoLightDismiss().Dark());

			var resultsEditor = new Helpers.CodeEditor(false);
			var resultsEditorWrapper = VStack().WS().Children(resultsEditor.Build().H(400.px())).Collapse();
			var resultsAsHtml = Raw().Collapse();
			var testRunProgressText = Raw().PT(4).PB(4).PR(16).PL(16).Collapse();
			CancellationTokenSource? lastTestRunCancellationTokenSource = null;
			var validator = new Validator();

			md.Content
			(
				VStack()
				.WS()
				.Children
				(
					codeEditor.Build().Grow(1).H(400.px()).NoShrink().MB(16),
					HStack()
					.WS()
					.Children
					(
						Empty().W(10).Grow(1),
						Button(t("Update"))
						.SetIcon(UIcons.Disk)
						.Primary()
						.Small()
						.OnClick(() =>
						{
							// Update does nothing while the validator reports invalid input.
							if (!validator.IsValid)
								return;

							if (lastTestRunCancellationTokenSource is not null) {
								lastTestRunCancellationTokenSource.Cancel();
								lastTestRunCancellationTokenSource.Dispose();
							}

							// Runs without awaiting, so the modal stays open and the result is
							// shown only as a toast.
							UpdateIndex(IndexInfo, codeEditor).FireAndForget();
						})
					)
				).MarginRight(4.px())
			);

			md.Height(90.vh()).Width(90.vw()).Show();
		}

		/// <summary>
		/// Reloads the settings and replaces only the "Code" entry, adding it if the settings have
		/// none, so the edited code is always saved.
		/// </summary>
		async Task UpdateIndex(Schema.IndexInfo indexInfo, Helpers.CodeEditor codeEditor)
		{
			var code = codeEditor.Text;
			// Settings are fetched again at save time, and all other entries are written back as
			// they are returned here.
			var indexSettings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
			try {
				if (indexSettings.TryGet("Code", out var codeSetting))
				{
					codeSetting.Value = code;
				}
				else
				{
					indexSettings.Add(new Schema.Setting("Code", code, "string"));
				}

				await API.Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, indexSettings);

				UI.Toast().Success(t("Custom index updated"));
				_onChange?.Invoke();
			}
			catch (Exception e) {
				UI.Toast().Error(t("Error updating custom index"), e.Message);
			}
		}

		public string Group => Mosaik.NodeRenderer.GetDisplayName(IndexInfo.NodeType);

		/// <summary>
		/// Case-insensitive substring match on display name or index code: "cust" matches a name
		/// "Customer". An empty term matches every row.
		/// </summary>
		public bool IsMatch(string searchTerm)
		{
			var st = searchTerm.ToLower();
			return _name.ToLower().Contains(st) ||
				_code.ToLower().Contains(st);
		}

		/// <summary>
		/// Returns the same component built in the constructor on every call.
		/// </summary>
		public IComponent Render() => _rendered;
	}
}
