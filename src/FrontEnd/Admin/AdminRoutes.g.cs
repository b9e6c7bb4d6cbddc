#pragma warning disable 1584,1711,1572,1581,1580
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Mosaik.API.Scheduling;
using Mosaik.Components;
using Mosaik.Components.Data;
using Mosaik.FrontEnd.Helpers;
using Mosaik.Schema;
using Mosaik.Settings;
using Mosaik.Views;
using Tesserae;
using UID;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.FrontEnd.Admin
{
    static class AdminBridgeInitializer
    {
        [H5.Ready]
        public static void Initialize()
        {
            AdminBridge.AdminRoutes["#/admin/tasks"] =
            async state =>
            {
                App.ShowDefault(new TasksView(), t("Tasks"));
            };
            AdminBridge.AdminRoutes["#/admin/endpoints"] =
            async state =>
            {
                App.ShowDefault(
                    If(App.InterfaceSettings.Features.CustomAPI, new EndpointsView(),
                        BackgroundArea(LicenseFeatureFlagCheckModal.LicenseCheckEmbedded("CustomAPI")).S()), t("Endpoints"));
            };
            AdminBridge.AdminRoutes["#/admin/custom-indexes"] =
            async state =>
            {
                App.ShowDefault(
                    If(App.InterfaceSettings.Features.CustomAPI, new CustomIndexesView(),
                        BackgroundArea(LicenseFeatureFlagCheckModal.LicenseCheckEmbedded("CustomAPI")).S()), t("Custom Indexes"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/subscriptions"] =
            async state =>
            {
                App.ShowDefault(new SubscriptionView(), t("Subscription"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/interface"] =
            async state =>
            {
                App.ShowDefault(new InterfaceSettingsView(), t("Interface"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/indexes"] =
            async state =>
            {
                App.ShowDefault(new IndexesView(), t("Indexes"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/file-indexing"] =
            async state =>
            {
                App.ShowDefault(new FileIndexingView(), t("File Indexing"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/network"] =
            async state =>
            {
                App.ShowDefault(new NetworkSettingsView(), t("Network"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/backup"] =
            async state =>
            {
                App.ShowDefault(new BackupView(), t("Backup & Restore"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/tokens"] =
            async state =>
            {
                App.ShowDefault(new TokensView(), t("Tokens"));
            };
            AdminBridge.AdminRoutes["#/admin/search"] =
            async state =>
            {
                App.ShowDefault(new SearchHub(state), t("Search"));
            };
            AdminBridge.AdminRoutes["#/admin/settings/nlp"] =
            async state =>
            {
                App.ShowDefault(new NlpHub(state), t("Natural Language Processing"));
            };
            AdminBridge.AdminRoutes["#/admin/monitoring"] =
            async state =>
            {
                App.ShowDefault(new MonitoringView(), t("Monitoring"));
            };
            AdminBridge.AdminRoutes["#/admin/workspace-integrations"] =
            async state =>
            {
               App.ShowDefault(new DataSourcesHub(state), t("Workspace Integrations"));
            };
            AdminBridge.AdminRoutes["#/admin/ai-integrations"] =
            async state =>
            {
                App.ShowDefault(new AIAssistantSettings(state), t("AI Integrations"));
            };
            AdminBridge.AdminRoutes["#/admin/api-integrations"] = async state =>
            {
                App.ShowDefault(new ApiSourcesHub(), t("External Sources"));
            };
            AdminBridge.AdminRoutes["#/admin/allowed-apps"] = async state =>
            {
                App.ShowDefault(new AllowedAppsView(), t("Allowed Apps"));
            };
            AdminBridge.AdminRoutes["#/admin/initial-setup"] =
            async state =>
            {
                App.HideNavigation();
                App.Show(new OOBEView(state));
            };
            AdminBridge.AdminRoutes["#/oobe"] =
            async state =>
            {
                App.HideNavigation();
                App.Show(new OOBEView(state));
            };
            AdminBridge.AdminRoutes["#/admin/obsolete"] =
            async state =>
            {
                App.ShowDefault(new ObsoletePage(state), t("Obsolete"));
            };
            AdminBridge.AdminRoutes["#/preferences"] =
            async state =>
            {
                App.ShowDefault(PreferencesView.CreateView(state));
            };

            AdminBridge.AdminRoutes["#/admin/shell"] =
            AdminBridge.AdminRoutes["#/admin/code"] =
            async state =>
            {
                ShellView.View(state.ContainsKey("tab") ? state["tab"] : null, state.ContainsKey("code") ? state["code"] : null);
            };
            AdminBridge.AdminRoutes["#/admin/sso"] =
            async state =>
            {
                App.ShowDefault(new SingleSignOnView(state), t("Single Sign-on"));
            };
            AdminBridge.AdminRoutes["#/admin/audit"] =
            async state =>
            {
                App.ShowDefault(new AuditView(state), t("Auditing"));
            };
            AdminBridge.AdminRoutes["#/admin/languages"] =
            async state =>
            {
                App.ShowDefault(new LanguageView(), t("Languages"));
            };
            AdminBridge.AdminRoutes["#/admin/access-control"] =
            async state =>
            {
                App.ShowDefault(new AccessControlView(state), t("Access Control"));
            };
            AdminBridge.AdminRoutes["#/admin/data"] =
            async state =>
            {
               App.ShowDefault( new DataHub(CurrentUser.IsAdmin), t("Data Hub")); 
            };
            AdminBridge.AdminRoutes["#/data"] =
            async state => { App.ShowDefault(new DataHub(false), t("Data Hub")); };
            AdminBridge.AdminRoutes["#/admin/data/nodes"] =
            async state =>
            {
                App.ShowDefault(new DataView(state["schema"], state.TryGetValue("show", out var tab) ? tab : null)); 
            };
            AdminBridge.AdminRoutes["#/data/nodes"] =
            async state =>
            {
                App.ShowDefault(new DataViewForUsers(state["schema"] ));
            };
            AdminBridge.AdminRoutes["#/admin/logs"] =
            async state =>
            {
                await LogsView.ViewAsync();
            };
            AdminBridge.AdminRoutes["#/data/import/csv/nodes"] =
            async state =>
            {
                App.ShowDefaultAsCard(new NodeCsvImportNodeData(),
                    t("Import Data from CSV"));
            };
            AdminBridge.AdminRoutes["#/data/import/csv/edges"] =
            async state =>
            {
                App.ShowDefaultAsCard(new NodeCsvImportEdgeData(),
                    t("Import Connections from CSV"));
            };
            AdminBridge.AdminRoutes["#/edit/:uid"] =
            async state =>
            {
                await NodeEditor.ViewAsync(App.DefaultRouting.UID128FromParameters(state, "uid"));
            };
            

            AdminBridge.ShowAbbreviationTeachModal = refresh =>
            {
                AbbreviationsEditor.ShowAbbreviationTeachModal(refresh);
            };

            AdminBridge.ShowNotifyGroupModal = gn =>
            {
                NotificationSettings.ShowNotifyGroup(gn);
            };
            AdminBridge.TaskEditor = (type, onChange, existing, settings) =>
                TasksView.TaskEditor(type, onChange, existing, settings);
            AdminBridge.ShowNodeEditorModal = (node, onDone) => NodeEditor.ShowModal(node, onDone);
            AdminBridge.ShowNewSchema = (isNodeSchema, onDone) => SchemaEditor.ShowNewSchema(isNodeSchema, onDone);
            AdminBridge.CreateSettingsHolderEditor = (validator, settings, extraCodeForMonaco, codeVerificationEndpoint,
                beforeSettings) => SettingsHolderEditor.Create(validator, settings, extraCodeForMonaco,
                codeVerificationEndpoint, beforeSettings);
            AdminBridge.RenderTasksList = (string name, IReadOnlyList<ScheduledTask> tasks, UID128 taskToOpenInitially,
                ScheduledTaskType? responsibleForScheduledTaskType, Func<Task> onChange) =>
                TasksView.RenderTasksList(name, tasks, taskToOpenInitially, responsibleForScheduledTaskType,
                    onChange);
        }
    }
}
