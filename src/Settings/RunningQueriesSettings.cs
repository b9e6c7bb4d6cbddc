/*
 * Builds a settings page that lists the queries currently running on the graph, each with a cancel
 * button. The deferred view is kept in a field, so the Refresh button and every cancel can re-run
 * the same fetch and rebuild the list. CreateView must therefore run before either of them is
 * used.
 */
using Mosaik.Helpers;
using Mosaik.Schema;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TNT;
using Tesserae;
using UID;

namespace Mosaik.Settings
{
    class RunningQueriesSettings : ISettingsPage
    {
        private IDefer _deferred;

        public string Path => "queries";

        public string Name => TNT.T.t("Active Queries");

        public string Title => Name;

        public string Description => TNT.T.t("Active queries running on the system");

        public UIcons Icon => UIcons.RunningSand;

        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            _deferred = UI.Defer(() => RefreshAsync());
            return _deferred.AsTask();
        }

        private async Task<IComponent> RefreshAsync()
        {
            var queries = await REQ.New("graph", "queries").GetAsync<Dictionary<UID128, (System.TimeSpan StartTime, long StartCPU, long StartRAM, string ID)>>();

            return UI.Stack().Vertical().Children(
                    UI.Button(T.t("Refresh")).SetIcon("fal fa-sync")
                        .OnClick((s, e) => _deferred.Refresh())
                ).Children(
                    queries.Where(kv => kv.Value.StartTime.TotalSeconds > 0).Select(kv =>
                    {
                        return UI.Stack().Horizontal().Children(
                            UI.Button(T.t("Cancel")).SetIcon("fal fa-times").AlignCenter()
                                .OnClick((s, e) => CancelQueryAsync(kv.Key).FireAndForget()),
                            UI.TextBlock(kv.Value.ID ?? "no-identifier").Width(100.px()).Ellipsis().AlignCenter().PT(16).PR(8),
                            UI.TextBlock(kv.Key).Width(100.px()).Ellipsis().PT(16).PR(8),
                            UI.TextBlock(T.t($"Elapsed: {kv.Value.StartTime.TotalSeconds:n0} seconds")).AlignCenter().PT(16)
                        );
                    }).ToArray()
                );
        }

        private async Task CancelQueryAsync(UID128 key)
        {
            // Whether the delete succeeds or throws, the user gets a toast and the list is
            // refreshed, so a query that has already ended disappears either way.
            try
            {
                await REQ.New("graph", "query", key).DeleteAsync();
                UI.Toast().Success(T.t("Query stopped"));
            }
            catch
            {
                UI.Toast().Error(T.t("Failed to cancel query, it might have finished running"));
            }
            _deferred.Refresh();
        }
    }
}
