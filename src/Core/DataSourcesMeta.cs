using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Schema;
using Tesserae;
using TNT;
using UID;
using static Mosaik.API.Scheduling;
using static Tesserae.UI;

namespace Mosaik
{
    /// <summary>
    /// The kinds of data source a workspace can pull data from, each backed by a scheduled task
    /// type. A kind whose task type this server does not know is not supported and is left out.
    /// </summary>
    public static class DataSourcesMeta
    {
        /// <summary>One kind of data source, shown as a tile on the workspace integrations page.</summary>
        public sealed class DataSourceType : ISearchableItem
        {
            readonly SettableObservable<ScheduledTask[]> _tasks = new SettableObservable<ScheduledTask[]>(Array.Empty<ScheduledTask>());
            Func<Task> _refresh;

            internal DataSourceType(string name, string taskTypeName, string description, UIcons icon, bool hasOAuth)
            {
                Name = name;
                TaskTypeName = taskTypeName;
                Description = description;
                SourceIcon = icon;
                HasOAuth = hasOAuth;
            }

            public string Name { get; }
            public string TaskTypeName { get; }
            public string Description { get; }
            public UIcons SourceIcon { get; }
            public bool HasOAuth { get; }

            /// <summary>True when the server knows this kind's task type.</summary>
            public bool IsSupported => Enum.TryParse<ScheduledTaskType>(TaskTypeName, out var parsed);

            ScheduledTaskType TaskType => (ScheduledTaskType)Enum.Parse(typeof(ScheduledTaskType), TaskTypeName);

            /// <summary>
            /// Hands this kind the current tasks. The ones of its own type are kept; if the task to
            /// show is one of them, its editor opens.
            /// </summary>
            public void SetTasks(IEnumerable<ScheduledTask> tasks, IEnumerable<ExternalConnectorInfo> externalConnectors, UID128 taskToShow, Func<Task> refresh)
            {
                _refresh = refresh;
                _tasks.Value = tasks.Where(t => t.TaskType == TaskTypeName).ToArray();

                if (!UID128.IsNull(taskToShow) && _tasks.Value.Any(t => t.UID == taskToShow))
                {
                    ShowTasks(taskToShow);
                }
            }

            void ShowTasks(UID128 taskToOpen)
            {
                if (!IsSupported)
                {
                    Toast().Warning(T.t($"{Name} is not available on this server."));
                    return;
                }

                var modal = Modal(TextBlock(Name).SemiBold())
                    .W(80.vw()).H(80.vh())
                    .ShowCloseButton()
                    .LightDismiss();

                bool first = true;
                modal.Content(Defer(_tasks, async tasks =>
                {
                    // The task to open is passed only to the first render, so a refresh after an
                    // edit does not open the editor again.
                    var open = first ? taskToOpen : null;
                    first = false;
                    return await AdminBridge.RenderTasksList(Name, tasks, open, TaskType, async () =>
                    {
                        if (_refresh != null)
                            await _refresh();
                    });
                }).S());
                modal.Show();
            }

            public bool IsMatch(string searchTerm)
            {
                var s = (searchTerm ?? "").ToLower();
                return Name.ToLower().Contains(s) || Description.ToLower().Contains(s);
            }

            public IComponent Render()
            {
                var count = _tasks.Value.Length;
                return Card(VStack().WS().Children(
                        HStack().AlignItemsCenter().Children(
                            Icon(SourceIcon).PR(8),
                            TextBlock(Name).SemiBold()),
                        TextBlock(Description).Small().Secondary().PT(8),
                        TextBlock(count == 0 ? T.t("Not configured") : count == 1 ? T.t("1 source configured") : T.t($"{count} sources configured")).XSmall().PT(8)))
                    .OnClick(() => ShowTasks(null));
            }
        }

        static readonly DataSourceType[] _all = new[]
        {
            new DataSourceType(T.t("Folder"), "FolderSync", T.t("Index the files of a folder on the server or on a network share."), UIcons.File, false),
            new DataSourceType(T.t("Web Pages"), "WebCrawler", T.t("Crawl web pages starting from a list of addresses."), UIcons.Link, false),
            new DataSourceType(T.t("SQL Database"), "SqlDatabase", T.t("Import the rows of tables or queries from a SQL database."), UIcons.DataTransfer, false),
            new DataSourceType(T.t("SharePoint"), "SharePoint", T.t("Sync documents from SharePoint sites."), UIcons.Share, true),
            new DataSourceType(T.t("OneDrive"), "OneDrive", T.t("Sync files from OneDrive."), UIcons.CloudUploadAlt, true),
            new DataSourceType(T.t("Google Drive"), "GoogleDrive", T.t("Sync files from Google Drive."), UIcons.CloudUploadAlt, true),
            new DataSourceType(T.t("Dropbox"), "Dropbox", T.t("Sync files from Dropbox."), UIcons.Box, true),
            new DataSourceType(T.t("Box"), "Box", T.t("Sync files from Box."), UIcons.Box, true),
            new DataSourceType(T.t("Confluence"), "Confluence", T.t("Index the pages of Confluence spaces."), UIcons.Library, true),
            new DataSourceType(T.t("Jira"), "Jira", T.t("Index issues and comments from Jira projects."), UIcons.ClipboardList, true),
            new DataSourceType(T.t("Zendesk"), "Zendesk", T.t("Index tickets and articles from Zendesk."), UIcons.ClipboardCheck, true),
            new DataSourceType(T.t("Slack"), "Slack", T.t("Index messages from Slack channels."), UIcons.Collaboration, true),
            new DataSourceType(T.t("Outlook"), "Outlook", T.t("Index e-mails from Outlook mailboxes."), UIcons.EnvelopeSmile, true),
            new DataSourceType(T.t("Gmail"), "Gmail", T.t("Index e-mails from Gmail mailboxes."), UIcons.EnvelopeSmile, true),
        };

        /// <summary>Every kind of data source this front end knows, supported or not.</summary>
        public static IEnumerable<DataSourceType> AvailableSourceTypes => _all;

        /// <summary>True when tasks of this type belong to a data source kind.</summary>
        public static bool IsDataSourcesScheduledTask(ScheduledTaskType type)
        {
            var name = type.ToString();
            return _all.Any(ds => ds.TaskTypeName == name);
        }

        /// <summary>True when this kind of source can be connected by signing in online.</summary>
        public static bool HasCuriosityOAuth(ScheduledTaskType type)
        {
            var name = type.ToString();
            return _all.Any(ds => ds.TaskTypeName == name && ds.HasOAuth);
        }
    }
}
