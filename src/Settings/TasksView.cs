/*
 * Shows an admin page that lists scheduled tasks and lets the user create, edit, run, delete and
 * watch them. The constructor builds the page once, and CreateView starts LoadTasksAsync, which
 * fills the shared _tasks list. The deferred view then re-renders from that list through
 * RenderTasks. Each row is a SearchableTask that polls its own run status while it is mounted. The
 * edit and create paths both go through CreateTaskEditor, which edits a copy of the task plus its
 * settings and calls an onChange callback after a successful save. Here that callback is
 * LoadTasksAsync, so the list refreshes. RenderTasksList is a static variant of the list that
 * other pages use for a single task type, with source-setup buttons added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using Tesserae;
using static H5.Core.dom;
using TNT;
using Mosaik.Schema;
using static Mosaik.API.Scheduling;
using Mosaik.Helpers;
using GraphDB.Schema;
using UID128 = UID.UID128;

using Mosaik.Components.Data;
using Mosaik.FrontEnd.Helpers;
using Mosaik.Components;

namespace Mosaik.Settings
{
    using UI = Tesserae.UI;

    class TasksView : IComponent
    {
        /// <summary>
        /// Extra C# declarations (Graph, G, Query, Q) handed to SettingsHolderEditor.Create
        /// together with each task's settings in CreateEditor.
        /// </summary>
        const string _extraCode = "Mosaik.GraphDB.Safe.Graph Graph; Mosaik.GraphDB.Safe.Graph G; Mosaik.GraphDB.IQuery Query() => null; Mosaik.GraphDB.IQuery Q() => null;";

        readonly IComponent _content;
        /// <summary>
        /// Single source of truth for the list. Clearing and refilling it in LoadTasksAsync is what
        /// makes the deferred view in CreateView rebuild.
        /// </summary>
        readonly ObservableList<ScheduledTask> _tasks;

        public TasksView()
        {
            _tasks = new ObservableList<ScheduledTask>(Array.Empty<ScheduledTask>());
            _content = Mosaik.UI.HubStack(T.t("Tasks"), "#/admin/tasks", "#/admin/home").Section(CreateView());
        }

        IComponent CreateView()
        {
            // Loading runs without awaiting, so the deferred view is returned at once and fills in
            // when _tasks changes.
            LoadTasksAsync().FireAndForget();

            return UI.Defer<IReadOnlyList<ScheduledTask>>(_tasks, tasks => UI.If(tasks == null,
                () => Mosaik.UI.CenteredCardWithBackground(UI.TextBlock(T.t("Loading..."))),
                () => RenderTasks(tasks)).AsTask()).S();
        }


        async Task LoadTasksAsync()
        {
            var tasks = await GetExisting();
            _tasks.Clear();

            // Only tasks whose TaskType string parses to a ScheduledTaskType are kept. This is
            // what lets RenderTasks call Enum.Parse on TaskType without a parse failure.
            _tasks.AddRange(tasks.Where(t => Enum.TryParse( t.TaskType, out ScheduledTaskType _)));
        }

        /// <summary>
        /// One row in the task list: the name button, the schedule description, the live status and
        /// the logs/run/delete buttons. It also takes part in searching and grouping through
        /// IsMatch and Group.
        /// </summary>
        internal class SearchableTask : ISearchableGroupedItem, IComponent
        {
            private readonly ScheduledTask _scheduledTask;

            public UID128 UID => _scheduledTask.UID;

            readonly Action<SearchableTask> _onCardClick;

            readonly Action _edit;

            readonly IComponent _rendered;

            /// <summary>
            /// Any of onCardClick, edit, delete and run may be null. A null delete or run hides
            /// that button, and a null edit falls back to onCardClick.
            /// </summary>
            public SearchableTask(ScheduledTask task, Action<SearchableTask> onCardClick, Action edit, Func<Task> delete, Func<Task> run)
            {
                this._scheduledTask = task;
                var mostRecentLogsTextArea = UI.TextArea("");
                var mostRecentLogsModal = UI.Modal(UI.TextBlock(T.t($"Messages from {_scheduledTask.Name}")).SemiBold())
                    .W(50.vw()).H(50.vh())
                    .Content(mostRecentLogsTextArea.W(100.percent()).H(95.percent()))
                    .LightDismiss().ShowCloseButton();
                var currentTaskStatusTextBlock = UI.TextBlock("").Ellipsis().Tiny().Secondary();
                var button = UI.Button(this._scheduledTask.Name);
                // The tooltip appears only when clicking actually does something, which means edit
                // or onCardClick is present.
                if (edit != null || onCardClick != null)
                    button.Tooltip(T.t("Click to Edit"));
                else
                    button.NoHover();
                _rendered = UI.HStack()
                       .WS()
                       .PL(8)
                       .AlignItemsCenter()
                       .Children(
                           button.SetIcon(UIcons.Console)
                               .MinWidth(200.px())
                               .W(10.px())
                               .Grow(1)
                               .Ellipsis()
                               .OnClick(() =>
                                {
                                    // Edit takes precedence over onCardClick, the same order that
                                    // Click uses.
                                    if (edit != null)
                                        edit();
                                    else if (onCardClick != null)
                                        onCardClick(this);
                                })
                                .TextLeft(),
                           GetScheduleDescription(this._scheduledTask.Schedule).Ellipsis().Tiny(),
                           currentTaskStatusTextBlock.PL(8),
                           UI.Button().LessPadding().SetIcon(UIcons.History)
                           .Tooltip(T.t("See logs from the last run")).OnClick(() => mostRecentLogsModal.Show()),
                           UI.If(run != null, UI.Button(T.t("Run")).LessPadding().SetIcon(UIcons.Play)
                           .Tooltip(T.t("Run this task now")).OnClickSpinWhile(() => run())),
                           UI.If(delete != null, UI.Button().LessPadding().SetIcon(UIcons.Trash, "var(--tss-danger-background-color)")
                           .Tooltip(T.t("Delete this task")).OnClickSpinWhile(() => this.AskIfShouldDelete(delete)))
                       );
                _onCardClick = onCardClick;
                _edit = edit;

                // Shared by refreshStatus and the mount/remove handlers. It stays -1 until the row
                // is mounted.
                double statusUpdateIntervalID = -1d;
                // Takes params object[] so that it can be passed straight to setInterval. Each
                // tick starts a separate fetch and does not wait for the previous one.
                void refreshStatus(params object[] a)
                {                    
                    async Task WorkAsync()
                    {
                        ScheduledTaskRunningProgress progressState;
                        try
                        {
                            progressState = await API.Scheduling.GetCurrentProgressState(_scheduledTask.UID);
                        }
                        catch
                        {
                            // After the first failed status read, polling stops for good on this
                            // row. Only remounting starts it again.
                            currentTaskStatusTextBlock.Text = T.t("Failed to read status");
                            clearInterval(statusUpdateIntervalID);
                            return;
                        }

                        var (progressText, tooltip) = GetStateText(progressState.IsRunning, progressState.IsEnabled, progressState.IsSkipped, 
                            progressState.LastStartTimeUtc, progressState.LastFinishTimeUtc, progressState.LastErrorMessage);

                        currentTaskStatusTextBlock.Text = progressText;
                        currentTaskStatusTextBlock.Tooltip(tooltip);
                        // The log modal shows the progress message (lines reversed) if it has
                        // text, otherwise the last error. If both are blank or null, it shows "No
                        // messages".
                        var prettyMessage = new[] {
                            TryToCleanMessages(progressState.ProgressMessage),
                            progressState.LastErrorMessage }  // or show the last error
                            .FirstOrDefault(message => !string.IsNullOrWhiteSpace(message));
                        mostRecentLogsTextArea.Text = prettyMessage ?? "No messages";
                    }

                    Task.Run(WorkAsync).FireAndForget();
                }

                // Polling every 500 ms exists only while the row is in the DOM. Removal clears the
                // interval, so rows that have been re-rendered away stop calling the API.
                _rendered.WhenMounted(() =>
                {
                    statusUpdateIntervalID = setInterval(refreshStatus, 500);
                    _rendered.WhenRemoved(() => clearInterval(statusUpdateIntervalID));
                });
            }

            /// <summary>
            /// Used by RenderTasksList to open a task programmatically. It follows the same
            /// edit-then-onCardClick order as the button.
            /// </summary>
            public void Click()
            {
                if (_edit != null)
                    _edit();
                else
                    _onCardClick?.Invoke(this);
            }

            /// <summary>
            /// Returns a pair of short status text and tooltip. Running wins over disabled, and
            /// disabled wins over the last-run result. Otherwise the text is "Failed" when
            /// errorMessage is non-blank and "Idle" when it is not.
            /// </summary>
            internal static (string, string) GetStateText(bool isRunning, bool isEnabled, bool wasSkippedOnLastRun, DateTimeOffset? lastStartTimeUtc, DateTimeOffset? lastFinishTimeUtc, string errorMessage)
            {
                if (isRunning)
                    return (T.t("Running"), T.t($"Started running at {lastStartTimeUtc}"));

                if(!isEnabled)
                    return (T.t("Disabled"), T.t("This task is disabled"));

                var hasErrors = !string.IsNullOrWhiteSpace(errorMessage);

                string GetDurationText()
                {
                    // A missing start or finish time yields "Never", even if the skipped flag is
                    // set.
                    if (!lastStartTimeUtc.HasValue || !lastFinishTimeUtc.HasValue)
                        return T.t("Never");

                    if (wasSkippedOnLastRun)
                        return T.t($"Skipped last time at {lastFinishTimeUtc}");

                    var runtime = lastFinishTimeUtc.Value.Subtract(lastStartTimeUtc.Value);

                    // Minutes are used only above one minute. For example, 10:00:00 to 10:02:30
                    // gives 150 s, and TotalMinutes 2.5 gives "2.5 minutes". A 60-second run has
                    // TotalMinutes of exactly 1, so it shows "60 seconds".
                    var runtimeDescription = runtime.TotalMinutes > 1
                        ? T.t($"{runtime.TotalMinutes:n1} minutes")
                        : T.t($"{runtime.TotalSeconds:n0} seconds");
                    return T.t($"{lastStartTimeUtc} to {lastFinishTimeUtc} in {runtimeDescription} - {(hasErrors ? T.t("Failure") : T.t("Success"))}");
                }

                return (hasErrors ? T.t("Failed") : T.t("Idle"), T.t($"Last run: {GetDurationText()}"));
            }

            /// <summary>
            /// Normalises CRLF and lone CR to LF, then reverses the line order so the last line
            /// comes first. For example, "a\r\nb\rc" becomes "c\nb\na". Null or whitespace input is
            /// returned unchanged.
            /// </summary>
            internal static string TryToCleanMessages(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                    return content;

                var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                Array.Reverse(lines);
                return String.Join("\n", lines);
            }

            /// <summary>
            /// The delete runs only on Ok. Cancelling or dismissing the dialog leaves the task
            /// alone, and the calling button spins until this completes.
            /// </summary>
            async Task AskIfShouldDelete(Func<Task> delete)
            {
                var header = UI.TextBlock(T.t("Delete Task")).Danger().SemiBold();
                var response = await UI.Dialog(UI.TextBlock(T.t($"Are you sure you want to delete the task {this._scheduledTask.Name}?\n\nThis cannot be undone.")),
                   header).OkCancelAsync((b) => b.SetText(T.t("Delete")).SetIcon(UIcons.Trash).Danger());
                if (response == Dialog.Response.Ok)
                {
                    await delete();
                }
            }

            public string Group => StringHelpers.InsertSpaceBeforeUpperCase(this._scheduledTask.TaskType);

            /// <summary>
            /// Case-insensitive substring match on either the task name or its raw TaskType.
            /// </summary>
            public bool IsMatch(string searchTerm)
            {
                return this._scheduledTask.Name.ToLower().Contains(searchTerm.ToLower()) || this._scheduledTask.TaskType.ToLower().Contains(searchTerm.ToLower());

            }
            public IComponent Render() => _rendered;

            /// <summary>
            /// The explicit interface implementation returns the element itself, while the public
            /// Render above hands back the row component.
            /// </summary>
            HTMLElement IComponent.Render()
            {
                return this._rendered.Render();
            }
        }

        /// <summary>
        /// Builds a task list for one source type with setup buttons. The buttons are "Connect Now"
        /// plus a manual option when the type supports OAuth, and "Configure New Source" otherwise.
        /// If taskToOpenInitially matches a listed task, that task's editor opens straight away.
        /// </summary>
        public static Task<IComponent> RenderTasksList(string name, IReadOnlyList<ScheduledTask> tasks, UID128 taskToOpenInitially, ScheduledTaskType? responsibleForScheduledTaskType, Func<Task> onChange)
        {
            Button connectButton = null;
            Button authButton = null;

            // Both button branches and the edit callbacks read
            // responsibleForScheduledTaskType.Value.
            bool hasOAuth = responsibleForScheduledTaskType.HasValue && DataSourcesMeta.HasCuriosityOAuth(responsibleForScheduledTaskType.Value);
            if (!hasOAuth)
            {
                // Before opening the editor, the server is asked whether another task may be
                // created. If not, the data-source limit modal is shown instead.
                authButton = UI.Button(T.t("Configure New Source")).Primary().H(48).OnClick((b, e) => Task.Run(async () =>
                {
                    if (await API.Scheduling.CanCreateNewTask(responsibleForScheduledTaskType.Value))
                        await TaskEditor(responsibleForScheduledTaskType.Value, onChange);
                    else
                        LicenseFeatureLimitCheckModal.ShowDataSourcesLimitReached();
                }).FireAndForget());
            }
            else
            {
                authButton = UI.Button("Manual Configuration").H(48)
                    .Tooltip(T.t("Use your own app credentials"))
                            .OnClick((b, e) =>
                            {
                                Task.Run(async () =>
                                {
                                    if (await API.Scheduling.CanCreateNewTask(responsibleForScheduledTaskType.Value))
                                        await TaskEditor(responsibleForScheduledTaskType.Value, onChange);
                                    else
                                        LicenseFeatureLimitCheckModal.ShowDataSourcesLimitReached();
                                }).FireAndForget();
                            });
                // Sends the browser to the OAuth URL returned by the server. Any failure shows an
                // error toast.
                connectButton = UI.Button("Connect Now").H(48).SetIcon(UIcons.FacebookMessenger)
                .OnClickSpinWhile(async () =>
                {
                    var url = await API.OAuth.GetCuriosityAuthUrl(responsibleForScheduledTaskType.Value.ToString());
                    H5.Core.dom.window.location.href = url;          
                }, null, (b, e) =>
                {
                    UI.Toast().Error("Failed to start authentication process.");
                });
            }

            if (tasks.Any())
            {
                // Passing null for onCardClick means clicking a row always uses edit, which opens
                // CreateTaskEditor for that task.
                var tasksToShow = tasks.Select(task =>
                    new SearchableTask(task, null,
                        edit: () => Task.Run(async () =>
                        {
                            var modal = await CreateTaskEditor(responsibleForScheduledTaskType.Value, onChange, task);
                            modal.Show();
                            taskToOpenInitially = null;
                        }).FireAndForget(),
                        delete: () => DeleteTaskAsync(task, onChange),
                        run: () => RunTaskAsync(task))).ToArray();

                // Click on the matching row runs its edit callback, so the editor modal opens
                // while the list is still being built. No match does nothing.
                if (UID128.IsNull(taskToOpenInitially) == false)
                {
                    var toOpen = tasksToShow.Where(t => t.UID == taskToOpenInitially).FirstOrDefault();
                    toOpen?.Click();                    
                }

                var list = UI.SearchableList(tasksToShow);
                // With OAuth, the connect button is placed first and styled primary, next to the
                // manual button. Without OAuth, only the configure button appears.
                return list.AfterSearchBox(connectButton == null ? (IComponent)authButton : UI.HStack().Children(connectButton.Primary(), authButton)).S().AsTask();
            }
            else
            {
                // When there are no tasks, the list is replaced by centred setup buttons. The
                // buttons are stacked vertically here and laid out horizontally in the list case.
                return Mosaik.UI.CenteredWithBackground(
                    UI.VStack().AlignItemsCenter().Children(connectButton == null ? (IComponent)authButton : UI.VStack().Children(connectButton.Primary(), authButton)
                    ).P(32)).S().Background("var(--tss-default-background-color)").AsTask();
            }
        }


        IComponent RenderTasks(IReadOnlyList<ScheduledTask> tasks)
        {
            var btnShowAll = UI.Button("").LessPadding();

            var btnDownloadCode = UI.Button("").LessPadding()
                .SetIcon(UIcons.Download)
                .Tooltip(T.t("Download tasks source-code as an YAML file"))
                .OnClickSpinWhile(async () =>
                {
                    // The download needs a token fetched first. That token becomes the last path
                    // segment of the GET request that downloads the code tasks.
                    var token = await REQ.New("endpoints", "json", "download", "token").GetAsync();
                    await REQ.New("scheduling", "download-code-tasks", token)
                         .TryToDownloadFileViaGetAsync();
                });


            var btnNewTask = UI.Button("").Tooltip(T.t("New Task")).SetIcon(UIcons.Add).Primary().LessPadding()
                .OnClickSpinWhile(async () => await TaskEditor(ScheduledTaskType.CustomCodeScheduledTask, LoadTasksAsync));

            // False shows only CustomCodeScheduledTask entries. True shows all task types grouped
            // by Group.
            var showNonCode = new SettableObservable<bool>(false);

            // Keeps the toggle's icon and tooltip describing the action the next click will
            // perform.
            showNonCode.Observe(v =>
            {
                if (v)
                    btnShowAll.Tooltip(T.t("Hide internal task types")).SetIcon(UIcons.EyeCrossed);
                else
                    btnShowAll.Tooltip(T.t("Show internal task types")).SetIcon(UIcons.Eye);
            });

            btnShowAll.OnClick(() =>
            {
                showNonCode.Value = !showNonCode.Value;
            });


            // The rows are rebuilt from the same tasks whenever the toggle changes. The tasks
            // themselves are not fetched again.
            return UI.Defer(showNonCode, async snc =>
            {
                IEnumerable<ScheduledTask> filteredTasks = tasks;
                if (snc == false)
                    filteredTasks = tasks.Where(t => t.TaskType == "CustomCodeScheduledTask");


                var tasksToShow = filteredTasks.Select(task => new SearchableTask(task, null,
                         edit: () => TaskEditor((ScheduledTaskType)Enum.Parse(typeof(ScheduledTaskType), task.TaskType), LoadTasksAsync, existing: task).FireAndForget(),
                         delete: () => DeleteTaskAsync(task, LoadTasksAsync),
                         run: () => RunTaskAsync(task)
                     )).ToArray();

                // The grouped view uses a separator headed by each Group name. Both views share
                // the same three buttons after the search box.
                if (snc)
                    return UI.SearchableGroupedList(tasksToShow, group => UI.HorizontalSeparator(UI.TextBlock(group).XSmall().Secondary().SemiBold()).Left()).AfterSearchBox(btnShowAll, btnDownloadCode, btnNewTask).S();
                else
                    return UI.SearchableList(tasksToShow).AfterSearchBox(btnShowAll, btnDownloadCode, btnNewTask).S(); ;
            }).S();
        }

        /// <summary>
        /// The success toast follows only a completed RunTaskOnce call. An exception propagates to
        /// the spinning button without a toast.
        /// </summary>
        internal static async Task RunTaskAsync(ScheduledTask task)
        {
            await API.Scheduling.RunTaskOnce(task.UID);
            UI.Toast().Success(T.t("Task was scheduled to run"));
        }


        /// <summary>
        /// Opens the editor at 90% of the viewport in both directions. The list's edit callback in
        /// RenderTasksList calls CreateTaskEditor directly and shows it without this sizing.
        /// </summary>
        internal static async Task TaskEditor(ScheduledTaskType type, Func<Task> onChange, ScheduledTask existing = null, SettingsHolder settings = null)
        {
            var modal = await CreateTaskEditor(type, onChange, existing, settings);
            modal.W(90.vw()).H(90.vh()).Show();
        }

        /// <summary>
        /// Any settings argument is overwritten: existing tasks load their stored settings, and new
        /// tasks load the defaults for the type. The returned modal is not shown yet.
        /// </summary>
        internal static async Task<Modal> CreateTaskEditor(ScheduledTaskType type, Func<Task> onChange, ScheduledTask existing = null, SettingsHolder settings = null)
        {
            if (existing != null)
            {
                settings = await API.Scheduling.GetSettings(existing.UID);
            }
            else
            {
                settings = await API.Scheduling.GetDefaultOptions(type);
            }

            var modal = UI.Modal().ShowCloseButton();
            var titleStack = UI.HStack().AlignItemsCenter().WS();
            modal.SetHeader(titleStack);
            // Existing tasks can be dismissed by clicking outside the modal. New ones cannot, so a
            // stray click does not discard unsaved input.
            if (existing != null)
            {
                modal.LightDismiss();
                titleStack.Add(
                    UI.TextBlock(T.t($"{existing.Name} [{StringHelpers.InsertSpaceBeforeUpperCase(type.ToString())}]")).SemiBold().W(10).Grow(1));
            }
            else
            {
                modal.NoLightDismiss();
                titleStack.Add(
                    UI.TextBlock(T.t($"New {StringHelpers.InsertSpaceBeforeUpperCase(type.ToString())}")).SemiBold().W(10).Grow(1));
            }

            // Edits go to a JSON round-trip copy of the existing task, so the object held by the
            // list is unchanged if the modal is closed without saving. New tasks start enabled on
            // the shown default schedule.
            var replacement = existing == null ? new ScheduledTask
            {
                TaskType = type.ToString(),
                IsEnabled = true,
                Schedule = "0 1 * * *", // runs every day at 1am
                Name = StringHelpers.InsertSpaceBeforeUpperCase(type.ToString())
            } : H5.Core.es5.JSON.parse(H5.Core.es5.JSON.stringify(existing)).As<ScheduledTask>();

            var validator = UI.Validator();

            var btnSave = UI.Button(T.t("Save")).
                SetIcon(UIcons.ShieldCheck).
                Primary();

            titleStack.Add(btnSave);

            // Save is disabled whenever validation reports Invalid, for example while the name or
            // schedule box is empty.
            validator.OnValidation(validity => btnSave.Disabled(validity == ValidationState.Invalid));

            modal.Content(CreateEditor(validator, replacement, settings).S());


            // Runs after the editor is attached so that the initial state of Save reflects the
            // prefilled fields.
            validator.Revalidate();
            btnSave.OnClickSpinWhile(async () =>
            {
                if (validator.IsValid)
                {
                    if (existing != null)
                    {
                        try
                        {
                            // The name, then the schedule with the enabled flag, then the settings
                            // are sent as three calls. If a later call fails, the earlier ones
                            // stay applied, the error toast shows, and the modal stays open.
                            await API.Scheduling.UpdateName(existing.UID, replacement.Name);
                            await API.Scheduling.UpdateSchedule(existing.UID, replacement.Schedule, replacement.IsEnabled);
                            await API.Scheduling.UpdateSettings(existing.UID, settings);
                        }
                        catch
                        {
                            UI.Toast().Error(T.t("The update failed - are you sure that every mandatory field was correctly populated?"));
                            return;
                        }

                        // For updates, the list reloads before the success toast. For new tasks,
                        // the toast comes first.
                        if (onChange != null)
                            await onChange();

                        UI.Toast().Success(T.t("Task updated ✔"));
                    }
                    else
                    {
                        try
                        {
                            var taskId = await API.Scheduling.NewTask(type, replacement.Schedule, replacement.IsEnabled, replacement.Name, settings);
                        }
                        catch
                        {
                            UI.Toast().Error(T.t("The update failed - are you sure that every mandatory field was correctly populated?"));
                            return;
                        }

                        UI.Toast().Success(T.t("Task created ✔"));

                        if (onChange != null)
                            await onChange();
                    }
                    // Reached only after a successful save, so a failure leaves the modal open
                    // with the user's input.
                    modal.Hide();
                }
            });

            return modal;
        }

        /// <summary>
        /// Edits the task copy in place through the name, enabled and schedule controls, which are
        /// placed inside the settings editor stack.
        /// </summary>
        static IComponent CreateEditor(Validator validator, ScheduledTask task, SettingsHolder settings)
        {
            var schedule = new SettableObservable<string>(task.Schedule);
            // Only later edits are written back to task.Schedule, and each edit also re-renders
            // the cron description below.
            schedule.ObserveFutureChanges(v => task.Schedule = v);

            return Mosaik.Components.SettingsHolderEditor.Create(validator, settings, _extraCode, new[] { "scheduling", "codetask", "geterrors" }, stack =>
            {
                stack.Add(UI.Label(T.t("Task Name:")).Inline().AutoWidth().SetContent(
                        UI.TextBox("").SetText(task.Name).OnInput((t, _) => task.Name = t.Text.Trim()).Validation(Validation.NotEmpty, validator)));

                stack.Add(UI.Label("Schedule:").Inline().AutoWidth().SetContent(

                        UI.HStack().WS().AlignItemsCenter().Children(
                            UI.Toggle().Checked(task.IsEnabled).OnChange((t, _) => task.IsEnabled = t.IsChecked),
                            UI.TextBox("").SetText(task.Schedule).W(200.px()).OnInput((t, _) => schedule.Value = t.Text.Trim()).Validation(Validation.NotEmpty, validator),
                            UI.Defer(schedule, async cron => GetScheduleDescription(cron))
                            )                    
                ));
            });
        }

        /// <summary>
        /// Any exception from parsing or describing the cron text gives a red "Invalid cron
        /// expression" label instead of throwing.
        /// </summary>
        static TextBlock GetScheduleDescription(string cronExpression)
        {
            try
            {
                var expression = new CronExpression(cronExpression, true);
                return UI.TextBlock(expression.ToDescription()).Secondary();
            }
            catch
            {
                return UI.TextBlock(T.t("Invalid cron expression")).Danger();
            }
        }

        /// <summary>
        /// The success toast and the refresh happen only when onChange is supplied. A failed
        /// DeleteTask throws before either.
        /// </summary>
        internal static async Task DeleteTaskAsync(ScheduledTask task, Func<Task> onChange)
        {
            await API.Scheduling.DeleteTask(task.UID);

            if (onChange != null)
            {
                UI.Toast().Success(T.t("Task deleted"));
                await onChange();
            }
        }

        public HTMLElement Render() => _content.Render();
    }

}
