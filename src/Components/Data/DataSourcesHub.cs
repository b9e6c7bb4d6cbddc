/*
 * Builds the Integrations admin page, which lists every available data source type and hands each
 * supported one its scheduled tasks and external connectors. The constructor reads an optional
 * task id from the route and wraps the page around a deferred section bound to two observable
 * lists. It then starts a background refresh, which fetches both lists from the scheduling API and
 * replaces their contents. Until that first fetch finishes, the section shows a loading card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Mosaik.API.Scheduling;
using Mosaik.Schema;
using H5.Core;
using Mosaik.FrontEnd;
using Tesserae;
using TNT;

namespace Mosaik.Components.Data
{
    public class DataSourcesHub : IComponent
    {
        UID.UID128 _taskToShowWhenReady;
        bool _havePerformedFirstConnectorLoad;

        readonly IComponent _rendered;
        readonly ObservableList<ScheduledTask> _supportedScheduledTasks;
        readonly ObservableList<ExternalConnectorInfo> _externalConnectorTasks;

        public DataSourcesHub(Parameters state)
        {
            // A missing or empty "task" parameter leaves this null, so no task is singled out.
            _taskToShowWhenReady = state.TryGetValue("task", out var taskId) && !string.IsNullOrEmpty(taskId)
                ? new UID.UID128(taskId)
                : null;

            _havePerformedFirstConnectorLoad = false;
            _supportedScheduledTasks = new ObservableList<ScheduledTask>(Array.Empty<ScheduledTask>());
            _externalConnectorTasks = new ObservableList<ExternalConnectorInfo>(Array.Empty<ExternalConnectorInfo>());

            _rendered = UI.HubStack(T.t("Integrations"), "#/admin/workspace-integrations", "#/admin/home")
                .Section(
                    UI.Defer(
                        _supportedScheduledTasks,
                        _externalConnectorTasks,
                        (latestScheduledTasks, latestExternalConnectorTasks) =>
                            RenderSources(latestScheduledTasks, latestExternalConnectorTasks).AsTask()
                    ).S()
                );

            // This call is not awaited, so the constructor returns at once and the loading card
            // shows until the lists are filled.
            RefreshSourcesAsync().FireAndForget();
        }

        IComponent RenderSources(
            IEnumerable<ScheduledTask> latestScheduledTasks,
            IEnumerable<ExternalConnectorInfo> latestExternalConnectorTasks
        ) {
            // Both lists start empty, so an empty result cannot tell loading apart from having no
            // tasks; this flag does.
            if (!_havePerformedFirstConnectorLoad)
            {
                return UI.CenteredCardWithBackground(
                    UI.TextBlock(T.t("Loading..."))
                );
            }

            foreach (var ds in DataSourcesMeta.AvailableSourceTypes)
            {
                if (ds.IsSupported)
                {
                    // Each supported type gets the same full lists, the pending task id and the
                    // refresh method, which it can call to reload both lists.
                    ds.SetTasks(latestScheduledTasks, latestExternalConnectorTasks, _taskToShowWhenReady, RefreshSourcesAsync);
                }
            }

            // Cleared after the first full render, so the requested task is handed over only once
            // and not again on later refreshes.
            _taskToShowWhenReady = null;
            return UI.SearchableList(
                    DataSourcesMeta.AvailableSourceTypes.OrderBy(ds => ds.Name).ToArray(),
                    250.px()
                ).S();
        }

        public H5.Core.dom.HTMLElement Render() => _rendered.Render();

        async Task RefreshSourcesAsync()
        {
            // On the desktop app the external connectors call is skipped and an empty array is
            // used instead.
            var (allScheduledTasks, externalConnectors) = await Tesserae.TaskExtensions.WhenAll(
                API.Scheduling.GetExisting(),
                App.IsDesktopApp
                    ? Task.FromResult(new ReadOnlyArray<ExternalConnectorInfo>(Array.Empty<ExternalConnectorInfo>()))
                    : API.Scheduling.GetExternalConnectorsInfo()
            );

            // Set before the lists change, so the re-render their changes cause shows the sources
            // instead of the loading card.
            _havePerformedFirstConnectorLoad = true;

            _supportedScheduledTasks.Clear();
            // Tasks whose TaskType string does not parse as a ScheduledTaskType are dropped, as
            // are parsed types that are not data-source tasks.
            _supportedScheduledTasks.AddRange(allScheduledTasks.Where(t =>
                Enum.TryParse<ScheduledTaskType>(t.TaskType, out var parsedTaskType) && DataSourcesMeta.IsDataSourcesScheduledTask(parsedTaskType)
            ));

            _externalConnectorTasks.Clear();
            _externalConnectorTasks.AddRange(externalConnectors);
        }
    }
}
