/*
 * End-to-end tests that drive the admin front end through a stub browser and assert on its Text, a
 * flat printout of the page in which controls appear as lines such as "[7] textbox: value" or
 * "button: label". Each test starts a fresh Browser at a hash route and acts with ClickOn and
 * TypeInto, which match a control by its printed label or current value, or with Type and Click,
 * which take the bracketed number. Some tests change data behind the page through b.Server.State.
 * Going to another route and back makes the page read from the server again, so checks after such
 * a round trip test stored state rather than what the page still holds locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrowserStub;
using Newtonsoft.Json.Linq;
using ServerStub;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Tasks, backup and workspace integrations, with the task editor and task list hooks.</summary>
    public class TasksTests
    {
        // ---- helpers ------------------------------------------------------------------------------------------------

        /// <summary>Creates a custom code task through the + button of the tasks page.</summary>
        private static string NewCodeTask(Browser b, string name, string cron = null)
        {
            // Each control is matched by the text it prints at that moment. The name box prints
            // the editor's default name and the schedule box prints "0 1 * * *" until it is
            // changed, so a null cron keeps that default schedule; the page text after Save is
            // returned.
            b.ClickOn("button: (New Task)");
            b.TypeInto("textbox: Custom Code Scheduled Task", name);
            if (cron != null) b.TypeInto("textbox: 0 1 * * *", cron);
            return b.ClickOn("button: Save");
        }

        /// <summary>Looks at the page again (up to 7 s) until it shows the text; timers such as the 500 ms status poll run meanwhile.</summary>
        /// <summary>The number of the first text box printed after the line that holds the label.</summary>
        private static int BoxAfter(Browser b, string label)
        {
            // Splits the printout into lines, takes the first line holding the label, then the
            // first later line that starts with "[" and contains "] textbox:". The number between
            // "[" and "]" is parsed, so "Task Name:" followed by "[7] textbox: Custom Code
            // Scheduled Task" gives 7.
            var lines = b.Text.Split('\n');
            // If the label is missing, FindIndex gives -1 and Skip(0) below searches from the top
            // of the page; if no box follows, First throws InvalidOperationException.
            var at = Array.FindIndex(lines, l => l.Contains(label));
            var box = lines.Skip(at + 1).First(l => l.StartsWith("[") && l.Contains("] textbox:"));
            return int.Parse(box.Substring(1, box.IndexOf(']') - 1));
        }

        /// <summary>
        /// Same parsing as BoxAfter but takes the last numbered line that contains the text, so
        /// when several controls print the same label the one printed lowest on the page is used;
        /// Last throws if there is no match.
        /// </summary>
        private static int LastNumber(Browser b, string text)
        {
            var line = b.Text.Split('\n').Last(l => l.StartsWith("[") && l.Contains(text));
            return int.Parse(line.Substring(1, line.IndexOf(']') - 1));
        }

        // ---- R1 tasks ---------------------------------------------------------------------------------------------------

        [Fact]
        public void Job1_TasksListShowsCodeTasksSearchesAndTogglesInternalTypes()
        {
            // The backup task is created from the backup settings page so the tasks list holds one
            // internal task type next to the code tasks.
            using var b = Browser.Start("#/admin/settings/backup");
            b.ClickOn("button: Configure Backup");
            b.TypeInto("textbox: Backup Task", "Weekly backup");
            b.ClickOn("button: Save");
            b.Go("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            NewCodeTask(b, "Cleanup");
            // By default the list hides internal task types, so the backup task is absent while
            // both code tasks are listed.
            Assert.DoesNotContain("Weekly backup", b.Text);
            // An empty search box prints as "textbox:"; after typing it prints "textbox: night",
            // which is why that label is used to clear it.
            b.TypeInto("textbox:", "night");
            Assert.Contains("button: Nightly report", b.Text);
            Assert.DoesNotContain("button: Cleanup", b.Text);
            b.TypeInto("textbox: night", "");
            // The toggle reveals internal types with their type headers and flips its own label to
            // Hide.
            b.ClickOn("button: (Show internal task types)");
            Assert.Contains("button: Weekly backup", b.Text);
            Assert.Contains("Backup Task", b.Text);
            Assert.Contains("Custom Code Scheduled Task", b.Text);
            Assert.Contains("button: (Hide internal task types)", b.Text);
        }

        [Fact]
        public void Job2_CreateCustomCodeTask()
        {
            using var b = Browser.Start("#/admin/tasks");
            b.ClickOn("button: (New Task)");
            Assert.Contains("New Custom Code Scheduled Task", b.Text);
            b.TypeInto("textbox: Custom Code Scheduled Task", "Nightly report");
            // Typing a cron expression makes the editor show a readable description of the
            // schedule at once.
            b.TypeInto("textbox: 0 1 * * *", "30 3 * * *");
            Assert.Contains("At 03:30, every day", b.Text);
            b.ClickOn("button: Save");
            Assert.Contains("Task created ✔", b.Text);
            Assert.DoesNotContain("New Custom Code Scheduled Task", b.Text);
            b.Go("#/admin/settings/backup");
            // Go returns the page text, so the round trip through the backup route checks that the
            // new task and its schedule were stored.
            Assert.Contains("button: Nightly report", b.Go("#/admin/tasks"));
            Assert.Contains("At 03:30, every day", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job3_EditTaskNameAndSchedule()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            b.ClickOn("button: Nightly report");
            Assert.Contains("Nightly report [Custom Code Scheduled Task]", b.Text);
            // The name box is matched by its current value, the name given at creation; the
            // schedule box still prints the default because NewCodeTask set no cron.
            b.TypeInto("textbox: Nightly report", "Morning report");
            b.TypeInto("textbox: 0 1 * * *", "0 7 * * *");
            b.ClickOn("button: Save");
            Assert.Contains("Task updated ✔", b.Text);
            b.Go("#/admin/settings/backup");
            b.Go("#/admin/tasks");
            Assert.Contains("button: Morning report", b.Text);
            Assert.Contains("At 07:00, every day", b.Text);
            // The old name must be gone after a reload, which shows the task was updated and not
            // duplicated.
            Assert.DoesNotContain("Nightly report", b.Text);
        }

        [Fact]
        public void Job3_ListSettingsWithoutAValueAreEditable()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            // Replaces the settings entry of the only stored task, keyed by its UID, with three
            // list-typed settings whose values are null. The editor must still draw all three,
            // with the names split into words ("NodeTypes" becomes "Node Types").
            b.Server.State.Change(s => s.Store("task-settings").Put((string)s.Store("tasks").All.First()["UID"], new JObject
            {
                ["Settings"] = new JArray(Holder.Setting("NodeTypes", "string[]", null), Holder.Setting("EdgesToFollow", "string[]", null),
                    Holder.Setting("Colours", "enum[]", null, null, null, new[] { "Red", "Blue" })),
            }));
            b.ClickOn("button: Nightly report");
            Assert.Contains("Colours", b.Text);
            Assert.Contains("Edges To Follow", b.Text);
            Assert.Contains("Node Types", b.Text);
        }

        [Fact]
        public void Job4_RunTaskNowAndReadItsLastRunLog()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            // Run only schedules the task; Until then reads the page again until "Idle" appears,
            // with 70 passed as its limit.
            b.ClickOn("button: Run");
            Assert.Contains("Task was scheduled to run", b.Text);
            Assert.Contains("Idle", b.Until("Idle", 70));
            b.ClickOn("button: (See logs from the last run)");
            Assert.Contains("Messages from Nightly report", b.Text);
            Assert.Contains("Started Nightly report (CustomCodeScheduledTask)", b.Text);
            // The log shows the newest line first, so "Finished" must come before the "Started"
            // line.
            Assert.True(b.Text.IndexOf("Finished") < b.Text.IndexOf("Started Nightly report"), "the newest line comes first");
        }

        [Fact]
        public void Job5_DeleteTaskAfterConfirming()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            // Deleting asks for confirmation and names the task in the question.
            b.ClickOn("button: (Delete this task)");
            Assert.Contains("Are you sure you want to delete the task Nightly report?", b.Text);
            b.ClickOn("button: Delete");
            Assert.Contains("Task deleted", b.Text);
            Assert.DoesNotContain("button: Nightly report", b.Text);
            // Both pages are read after leaving and coming back, so the task must be gone from the
            // server and not just from the list on screen.
            Assert.DoesNotContain("button: Nightly report", b.Go("#/admin/settings/backup") + b.Go("#/admin/tasks"));
        }

        [Fact]
        public void Job6_DownloadTasksCodeAsYaml()
        {
            using var b = Browser.Start("#/admin/tasks");
            // A cron is given so the schedule can be checked in its quoted YAML form; the
            // downloaded file must also hold a new code task's default body, which contains return
            // "done".
            NewCodeTask(b, "Nightly report", "0 4 * * *");
            b.ClickOn("button: (Download tasks source-code as an YAML file)");
            var file = Assert.Single(b.NewDownloads);
            var yaml = File.ReadAllText(file);
            Assert.Contains("name: Nightly report", yaml);
            Assert.Contains("schedule: \"0 4 * * *\"", yaml);
            Assert.Contains("return \"done\";", yaml);
        }

        [Fact]
        public void TaskEditor_NameAndCronMustNotBeEmptyButAnInvalidCronOnlyWarns()
        {
            using var b = Browser.Start("#/admin/tasks");
            b.ClickOn("button: (New Task)");
            // The name box is found by its number, because its printed value changes as it is
            // typed into; an empty name disables Save.
            b.Type(BoxAfter(b, "Task Name:"), "");
            Assert.Contains("button: Save (disabled)", b.Text);
            b.Type(BoxAfter(b, "Task Name:"), "Nightly report");
            b.Type(BoxAfter(b, "Schedule:"), "");
            Assert.Contains("button: Save (disabled)", b.Text);
            // An empty schedule disables Save, but text that is not a cron expression only shows a
            // warning and Save stays enabled.
            b.Type(BoxAfter(b, "Schedule:"), "every minute");
            Assert.Contains("Invalid cron expression", b.Text);
            Assert.DoesNotContain("button: Save (disabled)", b.Text);
        }

        [Fact]
        public void TaskRow_CancellingTheDeleteKeepsTheTask()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            b.ClickOn("button: (Delete this task)");
            // Cancelling the confirmation sends no delete, so the task is still listed after a
            // reload.
            b.ClickOn("button: Cancel");
            Assert.DoesNotContain("Task deleted", b.Text);
            Assert.Contains("button: Nightly report", b.Go("#/admin/settings/backup") + b.Go("#/admin/tasks"));
        }

        [Fact]
        public void TaskEditor_FailedUpdateShowsErrorAndKeepsTheEditorOpen()
        {
            using var b = Browser.Start("#/admin/tasks");
            NewCodeTask(b, "Nightly report");
            b.ClickOn("button: Nightly report");
            // Another administrator removes the task meanwhile.
            b.Server.State.Change(s => s.Store("tasks").Clear());
            b.TypeInto("textbox: Nightly report", "Morning report");
            b.ClickOn("button: Save");
            Assert.Contains("The update failed - are you sure that every mandatory field was correctly populated?", b.Text);
            Assert.Contains("Nightly report [Custom Code Scheduled Task]", b.Text);
            Assert.DoesNotContain("Task updated", b.Text);
        }

        // ---- R9 backup ---------------------------------------------------------------------------------------------------

        [Fact]
        public void Job37_ConfigureBackupTask()
        {
            using var b = Browser.Start("#/admin/settings/backup");
            // No "Backup from" entries are shown until a backup task exists.
            Assert.DoesNotContain("Backup from", b.Text);
            b.ClickOn("button: Configure Backup");
            Assert.Contains("New Backup Task", b.Text);
            b.TypeInto("textbox: Backup Task", "Weekly backup");
            // The Keep Last box has no distinctive printed value, so it is found by its number
            // after the label.
            b.Type(BoxAfter(b, "Keep Last"), "5");
            b.ClickOn("button: Save");
            Assert.Contains("Task created ✔", b.Text);
            Assert.Contains("button: Weekly backup", b.Text);
            Assert.Contains("Backup from", b.Text);
            b.Go("#/admin/tasks");
            b.Go("#/admin/settings/backup");
            b.ClickOn("button: Weekly backup");
            Assert.Contains("Weekly backup [Backup Task]", b.Text);
            // Reopening after a round trip through the tasks page shows the Keep Last value stored
            // as 5.
            Assert.Contains("textbox: 5", b.Text);
        }

        [Fact]
        public void Job38_RestoreFromBackupAfterTwoConfirmations()
        {
            using var b = Browser.Start("#/admin/settings/backup");
            b.ClickOn("button: Configure Backup");
            // Saving with the default name is enough; without a run the restore targets the backup
            // 'latest'.
            b.ClickOn("button: Save");
            b.ClickOn("button: Restore");
            Assert.Contains("You are requesting a restore the backup 'latest'", b.Text);
            // The restore needs two confirmations, and only after the second is a restore
            // requested, which the logs page then records.
            b.ClickOn("button: I Understand");
            Assert.Contains("This operation cannot be undone", b.Text);
            b.ClickOn("button: Continue with Restore");
            Assert.Contains("Restore from Backup 'latest'", b.Text);
            Assert.Contains("Restore to backup 0", b.Go("#/admin/logs"));
        }

        [Fact]
        public void Job38_ABackupRunAppearsInTheRestoreListWithoutReloading()
        {
            using var b = Browser.Start("#/admin/settings/backup");
            b.ClickOn("button: Configure Backup");
            b.TypeInto("textbox: Backup Task", "Weekly backup");
            b.ClickOn("button: Save");
            // The page has read where the server's message stream stands (its first poll, after 5 s).
            Thread.Sleep(5200);
            // Show is called after the wait so the printout includes what the page's timers
            // changed in the meantime.
            b.Show();
            b.ClickOn("button: Run");
            // Until waits, with a limit of 70, for the text to hold more than four parts when
            // split on "Backup from", that is, at least four entries. The assertion then pins the
            // count at exactly four (five parts minus one), all without navigating away.
            Assert.Equal(4, b.Until(t => t.Split("Backup from").Length > 4, 70).Split("Backup from").Length - 1);
            b.ClickOn("button: Restore");
            // After the run, Restore targets the named backup instead of 'latest'.
            Assert.Contains("You are requesting a restore the backup 'Weekly backup'", b.Text);
        }

        [Fact]
        public void Backup_CancellingEitherConfirmationRestoresNothing()
        {
            using var b = Browser.Start("#/admin/settings/backup");
            b.ClickOn("button: Configure Backup");
            b.ClickOn("button: Save");
            b.ClickOn("button: Restore");
            // Cancelling at the first dialog is checked first, then cancelling at the second;
            // neither may request a restore, and the logs page shows none.
            b.ClickOn("button: Cancel");
            Assert.Contains("Restore canceled", b.Text);
            b.ClickOn("button: Restore");
            b.ClickOn("button: I Understand");
            b.ClickOn("button: Cancel");
            Assert.Contains("Restore canceled", b.Text);
            Assert.DoesNotContain("requested", b.Text);
            Assert.DoesNotContain("Restore to backup", b.Go("#/admin/logs"));
        }

        // ---- R14 workspace integrations (H7 task lists, H3 task editor) --------------------------------------------------

        /// <summary>Configures a folder source through its tile and the Configure New Source button.</summary>
        private static string NewFolderSource(Browser b, string name)
        {
            // Source tiles print as "click:" lines, not as buttons.
            b.ClickOn("click: Folder");
            b.ClickOn("button: Configure New Source");
            Assert.Contains("New Folder Sync", b.Text);
            b.TypeInto("textbox: Folder Sync", name);
            // The Path box is found by its number after its label; the page text after Save is
            // returned.
            b.Type(BoxAfter(b, "Path"), "/srv/docs");
            return b.ClickOn("button: Save");
        }

        [Fact]
        public void Job66_BrowseSourcesAndOpenATaskFromTheAddress()
        {
            using var b = Browser.Start("#/admin/workspace-integrations");
            Assert.Contains("click: Folder", b.Text);
            // The search box filters the source tiles, so only the tile matching "drive" stays.
            b.TypeInto("textbox:", "drive");
            Assert.Contains("click: Google Drive", b.Text);
            Assert.DoesNotContain("click: Folder", b.Text);
            b.TypeInto("textbox: drive", "");
            NewFolderSource(b, "Shared docs");
            // Single requires that exactly one task was stored and takes its UID.
            var uid = b.Server.State.Store("tasks").Ids.Single();
            b.Go("#/admin/tasks");
            // Leaving for the tasks route first makes this a fresh arrival at the integrations
            // route, where the task query parameter opens that task's editor straight from the
            // address.
            b.Go("#/admin/workspace-integrations?task=" + uid);
            Assert.Contains("Shared docs [Folder Sync]", b.Text);
            Assert.Contains("textbox: /srv/docs", b.Text);
        }

        [Fact]
        public void Job67_ConfigureFolderSourceAndManageItsTasks()
        {
            using var b = Browser.Start("#/admin/workspace-integrations");
            Assert.Contains("Not configured", b.Text);
            NewFolderSource(b, "Shared docs");
            Assert.Contains("Task created ✔", b.Text);
            // The tile text joins the source description with a count of its configured sources,
            // and the count goes away once the task is deleted.
            Assert.Contains("Folder Index the files of a folder on the server or on a network share. 1 source configured", b.Text);
            Assert.Contains("button: Shared docs", b.Text);
            b.ClickOn("button: Run");
            Assert.Contains("Task was scheduled to run", b.Text);
            b.ClickOn("button: (Delete this task)");
            b.ClickOn("button: Delete");
            Assert.Contains("Task deleted", b.Text);
            Assert.DoesNotContain("1 source configured", b.Text);
        }

        [Fact]
        public void Job67_SignInSourceOffersConnectNowAndManualConfiguration()
        {
            using var b = Browser.Start("#/admin/workspace-integrations");
            // A sign-in source offers Connect Now and Manual Configuration in place of Configure
            // New Source.
            b.ClickOn("click: SharePoint");
            Assert.DoesNotContain("Configure New Source", b.Text);
            b.ClickOn("button: Manual Configuration");
            Assert.Contains("New Share Point", b.Text);
            // The manual editor is closed with the last printed "×" button, because other close
            // buttons may print earlier on the page.
            b.Click(LastNumber(b, "button: ×"));
            b.ClickOn("button: Connect Now");
            // Connect Now leaves the page, so the check reads the window location, which must name
            // the connected source.
            Assert.Contains("connected=SharePoint", H5.Core.dom.window.location.href);
        }

        [Fact]
        public void HookTaskEditor_OpensANewTaskEditorForTheHostProgram()
        {
            using var b = Browser.Start("#/admin/workspace-integrations");
            // AdminBridge.TaskEditor is called inside the event loop with a task type and three
            // null arguments, and b.Show() then prints the editor it opened.
            H5.Core.EventLoop.Run(() => _ = Mosaik.AdminBridge.TaskEditor(Mosaik.Schema.ScheduledTaskType.WebCrawler, null, null, null));
            Assert.Contains("New Web Crawler", b.Show());
            b.TypeInto("textbox: Web Crawler", "Intranet");
            b.ClickOn("button: Save");
            Assert.Contains("Task created ✔", b.Text);
            // The new crawler counts as a configured source on its tile after a reload.
            Assert.Contains("Crawl web pages starting from a list of addresses. 1 source configured", b.Go("#/admin/tasks") + b.Go("#/admin/workspace-integrations"));
        }

        [Fact]
        public void DataSources_LimitReachedShowsTheLicenceLimitInsteadOfTheEditor()
        {
            using var b = Browser.Start("#/admin/workspace-integrations");
            // The licence limit is set to one data source before the first source is created, so
            // asking for a second shows the limit message and no editor.
            b.Server.State.Change(s => s.License.LimitDataSources = 1);
            NewFolderSource(b, "Shared docs");
            b.ClickOn("button: Configure New Source");
            Assert.Contains("Data sources limit reached", b.Text);
            Assert.DoesNotContain("New Folder Sync", b.Text);
        }
    }
}
