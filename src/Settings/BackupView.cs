/*
 * Shows scheduled backup tasks and offers restores from stored backups. LoadTasksAsync refills an
 * observable list from the scheduler, and the deferred content is built from that list. Each
 * refill therefore shows either the task page or, when no backup task exists, an onboarding
 * screen. Editor and delete actions receive LoadTasksAsync so they can refresh the list. The
 * restore area loads backups on its own, reloads on a websocket message, and needs two
 * confirmations before a restore is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using Mosaik.API;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Mosaik.API.Scheduling;
using static Tesserae.UI;

namespace Mosaik.Settings
{
    class BackupView : IComponent
    {
        /// <summary>
        /// Starts empty; each LoadTasksAsync call replaces its contents, and those contents drive
        /// what the deferred view shows.
        /// </summary>
        readonly ObservableList<ScheduledTask> _tasks;
        readonly IComponent _content;

        public BackupView()
        {
            _tasks = new ObservableList<ScheduledTask>([]);

            // Started without awaiting, so until the scheduler answers, the list is empty and the
            // onboarding screen is what gets built.
            LoadTasksAsync().FireAndForget();

            _content = Defer<IReadOnlyList<ScheduledTask>>(_tasks, async (t) => CreateBackupDeferedView(t));

        }

        async Task LoadTasksAsync()
        {
            var tasks = await Scheduling.GetExisting();

            // Only tasks whose type string is exactly "BackupTask" are kept; other scheduled task
            // kinds never appear on this page.
            var backupTasks = tasks.Where(t => t.TaskType == "BackupTask")
              .ToArray();

            // Clearing before AddRange replaces the list rather than appending, so reloads after
            // an edit or delete do not duplicate entries.
            _tasks.Clear();
            _tasks.AddRange(backupTasks);
        }

        IComponent CreateBackupDeferedView(IReadOnlyList<ScheduledTask> tasks)
        {
            if (tasks.Count > 0)
            {
                // Each task becomes a searchable entry. Its stored type string is parsed back into
                // ScheduledTaskType for the editor, and LoadTasksAsync is passed to the editor and
                // delete actions so the list reloads afterwards.
                var scheduledTasks = VStack().Children([.. tasks
                  .Select(task => new TasksView.SearchableTask(
                    task,
                    null,
                    () => TasksView.TaskEditor((ScheduledTaskType)Enum.Parse(typeof(ScheduledTaskType), task.TaskType), LoadTasksAsync, task).FireAndForget(),
                    () => TasksView.DeleteTaskAsync(task, LoadTasksAsync),
                    () => TasksView.RunTaskAsync(task)))
                  .ToArray()]);

                return UI.SettingsPage(
                    UI.SettingArea(T.t("Backup"), scheduledTasks),
                    UI.SettingArea(T.t("Restore"), CreateRestoreDeferedView())
                );
            }
            else
            {
                // With zero backup tasks, an onboarding screen is shown instead, and its button
                // opens the editor for a new backup.
                return UI.CenteredWithBackground(
                  UI.EmptyBenefits(
                      T.t("Configure Backup"),
                      "./assets/img/icons/green-shield.svg",
                      T.t("Protect your data using incremental backups"),
                      T.t("Restore from mistakes"),
                      T.t("Minimize the risk of data loss"),
                      null,
                      Button(T.t("Configure Backup")).Class("onboarding-action").MinWidth(180.px()).Primary().OnClick(() => CreateNewBackup()),
                      UIcons.Fingerprint,
                      UIcons.Fingerprint,
                      UIcons.Fingerprint,
                      UIcons.Fingerprint,
                      "var(--tss-success-background-color)",
                      "var(--tss-success-background-color)",
                      "var(--tss-success-background-color)",
                      "var(--tss-success-background-color)"));
            }
        }

        IComponent CreateRestoreDeferedView()
        {
            // Fetches the backup list every time this is rendered or refreshed; an empty array
            // yields a message instead of an empty stack.
            IDefer availableRestores = Defer(async () =>
            {
                BackupInfo[] availableBackups = await Graph.GetBackupInfo();

                if (availableBackups.Length == 0)
                    return Tesserae.UI.TextBlock(T.t("No existing backups found in storage."));

                return Tesserae.UI.VStack().WS().Children(availableBackups.Select(b =>
                {
                    return Tesserae.UI.Label(T.t($"Backup from {b.Timestamp}")).Inline().AutoWidth().WS()
                        .SetContent(Tesserae.UI.Button(T.t("Restore")).NoWrap()
                            .SetIcon(UIcons.Refresh)
                            .Danger()
                            .OnClickSpinWhile(() => RestoreFrom(b)));
                }).ToArray());
            })
            .WS();

            // Refreshing when GraphRestoreCandidateAvailable arrives lets newly available backups
            // appear without reopening the page.
            API.Websocket.Subscribe(availableRestores, SocketMsgType.GraphRestoreCandidateAvailable, (a) => availableRestores.Refresh());

            return availableRestores;
        }


        async Task RestoreFrom(BackupInfo info)
        {
            var firstResp = await Tesserae.UI.Dialog(
                T.t($"You are requesting a restore the backup '{info.Tag}' from {info.Timestamp}. This will shutdown the system, and when restarted, the restore procedure will start. You must not interrupt the restore process, otherwise you might leave your system in an undefined state."),
                destroyOnHide: true)
                .OkCancelAsync(b => b.SetText(TNT.T.t("I Understand")).SetIcon(UIcons.Fingerprint).Danger());

            // The restore is requested only when both dialogs return Ok; cancelling either one
            // shows the same canceled toast and sends nothing.
            if (firstResp == Tesserae.Dialog.Response.Ok)
            {
                var secondResp = await Tesserae.UI.Dialog(
                    T.t($"This operation cannot be undone nor should be stopped. If your system is manually restarted, you might have to start it again to trigger the restore!"),
                    destroyOnHide: true)
                    .OkCancelAsync(b => b.SetText(T.t("Continue with Restore")).SetIcon(UIcons.Fingerprint).Danger());

                if (secondResp == Tesserae.Dialog.Response.Ok)
                {
                    await Graph.RestoreToIndex(info.Index);

                    Tesserae.UI.Toast().Success(T.t($"Restore from Backup '{info.Tag}' from {info.Timestamp} requested. Check your logs for more information."));
                }
                else
                {
                    Tesserae.UI.Toast().Information(T.t("Restore canceled"));
                }
            }
            else
            {
                Tesserae.UI.Toast().Information(T.t("Restore canceled"));
            }
        }

        void CreateNewBackup()
        {
            // Passing LoadTasksAsync lets the editor reload the list, which replaces the
            // onboarding screen with the task page once a backup task exists.
            TasksView.TaskEditor(ScheduledTaskType.Backup, LoadTasksAsync).FireAndForget();
        }

        public HTMLElement Render() => _content.Render();
    }
}
