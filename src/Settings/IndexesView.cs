/*
 * Builds an admin page that lists search indexes with their live status, using a deferred area
 * that re-renders whenever the shared status observable changes. On the first render it loads all
 * schemas and then the index status, and storing that status triggers the real render. Each listed
 * index becomes a SearchableIndex, with private and metadata indexes dropped and the rest sorted
 * by node type display name. A toolbar offers a visibility filter, index creation, pause/resume,
 * definition download and bulk recreation. While the list is mounted, a background loop polls
 * status every ten seconds and pushes it into the existing items, and the loop is cancelled when
 * the list leaves the DOM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Tesserae;
using TNT;
using Tide.Web.Plotly;
using tss;
using H5;
using static H5.Core.dom;
using UID;

using static Tesserae.UI;
using static Mosaik.UI;
using Mosaik.Helpers;
using Mosaik.Schema;

namespace Mosaik.Settings
{
    internal class IndexesView : IComponent
    {
        /// <summary>
        /// Holds the latest status snapshot and stays null until the first fetch. Every assignment
        /// makes the Defer callback below rebuild the whole list.
        /// </summary>
        readonly SettableObservable<IndexesStatus> _indexesStatus = new SettableObservable<IndexesStatus>();
        readonly IComponent _content;

        public IndexesView()
        {
            _content = HubStack(t("Indexes"), "#/admin/settings/indexes", "#/admin/home")
                .Section(CreateDeferedArea());
        }

        /// <summary>
        /// The flag limits the schema load and first status fetch to the first callback. That first
        /// call still receives null and returns the Loading card. Its own LoadIndexesAsync then
        /// sets the observable, which runs the callback again with real data.
        /// </summary>
        IComponent CreateDeferedArea()
        {
            bool first = true;
            return UI.Defer(_indexesStatus, async (indexStatus) =>
            {
                if (first)
                {
                    first = false;
                    await SchemaManager.GetAllSchemasAsync();
                    await LoadIndexesAsync();
                }
                return If(indexStatus == null, () => CenteredCardWithBackground(TextBlock("Loading")), () => RenderIndexStatus(indexStatus));
            }).S();
        }

        /// <summary>
        /// Builds the same sorted item list as RenderIndexStatus, passing true as the last
        /// SearchableIndex argument, but without a toolbar or dropdown. Because nothing writes
        /// obsWhatToShow here, the filter stays at Always.
        /// </summary>
        IComponent RenderBusyIndexStatus(IndexesStatus indexStatus)
        {
            SettableObservable<WhenToShowIndex> obsWhatToShow = new SettableObservable<WhenToShowIndex>(WhenToShowIndex.Always);

            // An index with no entry in the Status dictionary gets a null status instead of
            // failing the lookup.
            var indexes = indexStatus.Indexes
                    .Where(FilterIndexes)
                    .OrderBy(kv => NodeRenderer.GetDisplayName(kv.Value.NodeType))
                    .Select(kv => new SearchableIndex(kv.Value, indexStatus.Status.TryGetValue(kv.Key, out var v) ? v : null, obsWhatToShow, true))
                    .ToArray();
            

            var root = UI.VStack().Children(
                indexes
            ).S();
            // There is no dispose call in Tesserae
            // so this only works beacause these will stop running once the object is the tree anymore. Silly but works.
            DomObserver.WhenMounted(root.Render(), () =>
            {
                // Each mount gets its own token source, so a remounted list starts a new loop and
                // the old one is cancelled on removal.
                var cts = new CancellationTokenSource();
                RefreshStatusForever(indexes, cts).FireAndForget();

                DomObserver.WhenRemoved(root.Render(), () => {
                    cts.Cancel();
                });
            });
            return root;
        }

        IComponent RenderIndexStatus(IndexesStatus indexStatus)
        {
            // One observable is shared by the dropdown and every item. Selecting a dropdown entry
            // writes the new mode once, and all items receive it.
            SettableObservable < WhenToShowIndex > obsWhatToShow = new SettableObservable<WhenToShowIndex>(WhenToShowIndex.Always);
            var dd = Dropdown().Items(
                DropdownItem(t("All Indexes")).OnSelected((_) => obsWhatToShow.Value = WhenToShowIndex.Always).Selected(),
                DropdownItem(t("Indexes with pending items")).OnSelected((_) => obsWhatToShow.Value = WhenToShowIndex.WhenQueueNotEmpty),
                DropdownItem(t("Indexes currently processing items")).OnSelected((_) => obsWhatToShow.Value = WhenToShowIndex.WhenBusy)
            );



            var indexes = indexStatus.Indexes
                    .Where(FilterIndexes)
                    .OrderBy(kv => NodeRenderer.GetDisplayName(kv.Value.NodeType))
                    .Select(kv => new SearchableIndex(kv.Value, indexStatus.Status.TryGetValue(kv.Key, out var v) ? v : null, obsWhatToShow, false))
                    .ToArray();



            // The search box reference is filled in later by the SearchBox callback. The recreate
            // click reads it only after the list has been built.
            SearchBox sb = null;
            var recreate = UI.Button().NoPadding().SetIcon(UIcons.ReloadRegular).Tooltip(t("Recreate all indexes currently visible. This will respect your current search term, but will not retrain any trainable index. For those, use the [Retrain] button on the list.")).OnClickSpinWhile(
                () => RecreateAll(sb.Text, indexes)
            );
            var addNewIndex = UI.Button().Tooltip(t("Create a new index")).LessPadding().Primary().SetIcon(UIcons.CirclePlusRoundedIcon).OnClick((b, _) => ShowAddIndex(b), true);

            // The paused state is a snapshot taken when this render runs. After the button acts,
            // LoadIndexesAsync rebuilds the view, so the icon and tooltip match the new state.
            bool isPaused = indexStatus.Pauses.Any();
            // Pause values are treated as seconds remaining: a value of 600 shows a local time ten
            // minutes from now, formatted with a 12-hour clock.
            var pause = UI.Button().LessPadding().SetIcon(isPaused ? UIcons.PlayRegular : UIcons.PauseRegular).Tooltip(
                isPaused ? 
                $"{t("Indexing is currently paused.")}\n{string.Join("\n", indexStatus.Pauses.Select(kv => $"{kv.Key} - pause will expire at {DateTime.Now.AddSeconds(kv.Value):hh:mm}"))}"  :
                ""
            ).OnClickSpinWhile(async () =>
            {
                if (isPaused)
                {
                    await API.Indexes.ResumeIndexing();
                }
                else
                {
                    await API.Indexes.PauseIndexing();
                }
                await LoadIndexesAsync();
                // This keeps the button spinning for five more seconds after the reload has been
                // requested.
                await Task.Delay(5000);
            });

            if (isPaused) pause.Danger();

            // The download is two calls: first a token is fetched, then it is placed in the path
            // of the GET that triggers the file download.
            var defs = UI.Button().LessPadding().SetIcon(UIcons.FileCvsKeyLight).Tooltip(t("Download indexes definitions as an YAML file")).OnClickSpinWhile(async () =>
            {
                var token = await REQ.New("endpoints", "json", "download", "token").GetAsync();
                await REQ.New("index", "download-indexes", token).TryToDownloadFileViaGetAsync();
            });

            var sgl = UI.SearchableGroupedList(indexes, grp =>
            {
                return UI.TextBlock(grp).SemiBold().PT(16);
            }).SearchBox(s => sb = s).AfterSearchBox(
                addNewIndex,
                pause,
                defs,
                recreate
            ).BeforeSearchBox(dd).S();

            // Polling starts only once the list is actually in the DOM, and the same element's
            // removal cancels it.
            DomObserver.WhenMounted(sgl.Render(), () =>
            {
                var cts = new CancellationTokenSource();
                RefreshStatusForever(indexes, cts).FireAndForget();

                DomObserver.WhenRemoved(sgl.Render(), () => {
                    cts.Cancel();
                });
            });
            return sgl;
        }

        /// <summary>
        /// Each pass waits ten seconds before fetching, so the first refresh arrives ten seconds
        /// after mount. Cancellation is checked only at the top of the loop, so one more fetch can
        /// finish after removal. Only indexes already in the array are updated; indexes new on the
        /// server appear only after a full reload.
        /// </summary>
        private async Task RefreshStatusForever(SearchableIndex[] indexes, CancellationTokenSource cts)
        {
            while (!cts.IsCancellationRequested)
            {
                await Task.Delay(10000);
                var newStatus = await API.Indexes.GetStatusAsync();

                foreach(var i in indexes)
                {
                    if(newStatus.Status.TryGetValue(i.IndexInfo.IndexUID, out var res))
                    {
                        i.UpdateStatus(res);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the indexes matching the current search term, skipping trainable ones. With no
        /// matches it returns before showing any dialog.
        /// </summary>
        private async Task RecreateAll(string searchTerm, SearchableIndex[] indexes)
        {
            var matches = indexes.Where(i => i.IsMatch(searchTerm) && !i.IsTrainableIndex).ToArray();
            if (matches.Length == 0) return;
            // The noun follows the count, so one match reads "index" and three read "indexes" in
            // the dialog, button and modal title.
            var word = matches.Length > 1 ? "indexes" : "index";

            var response = await UI.Dialog($"Confirm recreating {matches.Length} {word}? This operation will execute in the background.", true).OkCancelAsync(b => b.SetText($"Recreate {word}").SetIcon(UIcons.ReloadRegular).Primary());
            if(response == Tesserae.Dialog.Response.Ok)
            {
                // Indexes are recreated one after another, each awaited before the next. With
                // three matches the modal moves 0/3, 1/3, 2/3, 3/3 and then closes.
                var progress = 0;
                var pm = UI.ProgressModal().Title($"Recreating {word}").Progress(0, matches.Length).Show();
                foreach(var index in matches)
                {
                    await index.RecreateIndexAsync(true);
                    progress++;
                    pm.Progress(progress, matches.Length);
                }
                pm.Hide();
            }
        }

        /// <summary>
        /// Private and metadata indexes are kept out of both list builders; every other type
        /// passes.
        /// </summary>
        private bool FilterIndexes(KeyValuePair<UID64, IndexInfo> kv)
        {
            return kv.Value.Type != IndexTypes.Private && kv.Value.Type != IndexTypes.Metadata;
        }

        /// <summary>
        /// Replacing the observable's value rebuilds the deferred area, which also remounts the
        /// list and restarts its polling loop.
        /// </summary>
        private async Task LoadIndexesAsync()
        {
            _indexesStatus.Value = await API.Indexes.GetStatusAsync();
        }

        public HTMLElement Render() => _content.Render();

        /// <summary>
        /// Visibility modes chosen in the dropdown: show everything, only indexes with queued
        /// items, or only indexes that are processing.
        /// </summary>
        internal enum WhenToShowIndex
        {
            Always,
            WhenQueueNotEmpty,
            WhenBusy,
        }

        /// <summary>
        /// Shows one menu entry per creatable index type. Choosing an entry keeps the add button
        /// spinning while the editor creates an index of that type. The list is then reloaded so
        /// the new index appears.
        /// </summary>
        void ShowAddIndex(Button b)
        {
            ContextMenu().Items(
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Text)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Text);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.LabelList)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.LabelList);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.NodeList)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.NodeList);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.TransformerLink)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.TransformerLink);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Number)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Number);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Tensor)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Tensor);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Severity)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Severity);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Boolean)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Boolean);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Embedding)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Embedding);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Context)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Context);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.DateTime)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.DateTime);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Decimal)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Decimal);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Hierarchy)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Hierarchy);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Code)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Code);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Range)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Range);
                    await LoadIndexesAsync();
                })),
                ContextMenuItem(IndexesExt.GetIndexName(IndexTypes.Keyword)).OnClick((_, __) => b.SpinWhile( async () =>
                {
                    await IndexEditor.NewIndexOfTypeAsync(IndexTypes.Keyword);
                    await LoadIndexesAsync();
                }))
            ).ShowFor(b, 1, 1);
           
        }
    }
}
