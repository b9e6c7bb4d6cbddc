/*
 * Builds the settings screen that lists scheduled tasks, plus shared pieces other screens reuse:
 * the task editor modal, run and delete helpers, a per-type task list, and one row component per
 * task. The view loads tasks into an observable list, and deferred rendering turns that list into
 * searchable rows of SearchableTask. Each row carries edit, delete and run callbacks that call the
 * static helpers here, which then call onChange to reload. The editor fetches stored or default
 * settings, edits a copy of the task, and on save sends the changes before calling onChange. While
 * mounted, each row polls every 500 ms for progress and fills its status text and log modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GraphDB.Schema;
using H5;
using H5.Core;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Components.Data;
using Mosaik.FrontEnd.Helpers;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using UID;
using static H5.Core.dom;
using static Mosaik.API.Scheduling;

namespace Mosaik.Settings;

internal class SchedulingView : IComponent
{
    /// <summary>
    /// Passed as extra code to every settings editor built by CreateEditor, together with three tag
    /// strings; it declares the members Graph, G, Query() and Q().
    /// </summary>
    private const string _extraCode = "Mosaik.GraphDB.Safe.Graph Graph; Mosaik.GraphDB.Safe.Graph G; Mosaik.GraphDB.IQuery Query() => null; Mosaik.GraphDB.IQuery Q() => null;";
    private readonly IComponent _content;
    /// <summary>
    /// Shared source for the whole screen: LoadTasksAsync refills it, and the deferred view in
    /// CreateView renders from it.
    /// </summary>
    private readonly ObservableList<ScheduledTask> _tasks;
    
    public SchedulingView()
    {
        _tasks = new ObservableList<ScheduledTask>();
        // The hub page gets a title, its own route and a back route, and holds the single section
        // produced by CreateView.
        _content = Mosaik.UI.HubStack(T.t("Tasks"), "#/admin/tasks", "#/admin/home")
            .Section(CreateView());
    }
    
    private IComponent CreateView()
    {
        // The load is started without awaiting, so the deferred view renders first and updates
        // once the list is filled.
        LoadTasksAsync().FireAndForget();
        return UI.Defer(_tasks, async tasks => tasks is null
            ? Mosaik.UI.CenteredCardWithBackground(UI.TextBlock(T.t("Loading...")))
            : RenderTasks(tasks));
    }
    
    private async Task LoadTasksAsync()
    {
        var tasks = await Scheduling.GetExisting();
        // The list is cleared before the refill, so a reload after an edit, create or delete
        // replaces the rows instead of adding duplicates.
        _tasks.Clear();
        // Only tasks whose TaskType parses as ScheduledTaskType are kept. This lets the edit
        // callbacks in RenderTasks call Enum.Parse on TaskType without handling a failed parse.
        _tasks.AddRange(tasks.Where(t => Enum.TryParse(t.TaskType, out ScheduledTaskType _)));
    }
    
    private IComponent RenderTasks(IReadOnlyList<ScheduledTask> tasks)
    {
        // Starts as false, so the first render shows only CustomCodeScheduledTask tasks; the eye
        // button flips it to show every type.
        SettableObservable<bool> showNonCode = new(false);
        
       // Both buttons are created once, outside RenderListAsync, so the same instances are placed
       // after the search box each time the list re-renders on a toggle.
       Button btnShowAll = UI.Button().LessPadding();
        
       var newTask =  UI.Button()
           .SetIcon(UIcons.Add)
            .Tooltip(T.t("New Task"))
            .Primary()
            .LessPadding()
            .OnClickSpinWhile(async () => await AddTask());
        
        // Must run before the Defer below so the button has its click handler and tooltip in place
        // for the first render.
        AddShowNonCodeToggle();
        
        // Re-renders the whole list each time showNonCode changes.
        return UI.Defer(showNonCode, async snc => await RenderListAsync(snc));

        async Task<IComponent> RenderListAsync(bool snc)
        {
            IEnumerable<ScheduledTask> filteredTasks = tasks;

            // With internal types hidden, the list is narrowed to custom code tasks only.
            if(snc is false)
                filteredTasks = tasks.Where(t => t.TaskType == nameof(ScheduledTaskType.CustomCodeScheduledTask));
            
            // Each row's edit reopens the editor for its parsed type, and delete and run use the
            // static helpers. LoadTasksAsync is passed as onChange so that any change refills
            // _tasks.
            var tasksToShow = filteredTasks.Select(task => new SearchableTask(task, null,
                () => TaskEditor((ScheduledTaskType)Enum.Parse(typeof(ScheduledTaskType), task.TaskType), LoadTasksAsync, task).FireAndForget(),
                () => DeleteTaskAsync(task, LoadTasksAsync),
                () => RunTaskAsync(task)
                )).ToArray();

            // When all types are shown, rows are grouped under a small separator per
            // SearchableTask.Group; otherwise a flat list is used.
            if (snc)
            {
                return UI.SearchableGroupedList(tasksToShow,
                        group => UI.HorizontalSeparator(
                            UI.TextBlock(group).XSmall().Secondary().SemiBold())
                                .Left()).AfterSearchBox(btnShowAll, newTask);
            }

            return UI.SearchableList(tasksToShow)
                .AfterSearchBox(btnShowAll, newTask);
        }

        async Task AddTask()
        {
            // A quota check runs before the editor opens; when there is no room, the limit modal
            // is shown instead.
            var hasRoom = await Scheduling.CanCreateNewTask(ScheduledTaskType.CustomCodeScheduledTask);

            if (hasRoom)
            {
                await TaskEditor(ScheduledTaskType.CustomCodeScheduledTask, LoadTasksAsync);
            }
            else
            {
                LicenseFeatureLimitCheckModal.ShowDataSourcesLimitReached();
            }
        }

        void AddShowNonCodeToggle()
        {
            // Swaps the button's tooltip and icon to match the current state: a crossed eye while
            // internal types are visible, a plain eye while they are hidden.
            showNonCode.Observe(v =>
            {
                if (v)
                {
                    btnShowAll.Tooltip(T.t("Hide internal task types"))
                        .SetIcon(UIcons.Eye_crossed);
                }
                else
                {
                    btnShowAll.Tooltip(T.t("Show internal task types"))
                        .SetIcon(UIcons.Eye);
                }
            });
            // Each click inverts the observable, which fires the Observe above and the Defer in
            // RenderTasks.
            btnShowAll.OnClick(() => showNonCode.Value = !showNonCode.Value);
        }
    }
    
    private static bool ShouldShowOnSettingsPage(ScheduledTaskType type)
    {
        if (type == ScheduledTaskType.CustomCodeTask)
            return false;

        if (DataSourcesMeta.IsDataSourcesScheduledTask(type))
            return false;

        return true;
    }

    /// <summary>
    /// Asks the server for a single run by UID, then shows a toast saying the run was scheduled.
    /// </summary>
    internal static async Task RunTaskAsync(ScheduledTask task)
    {
        await Scheduling.RunTaskOnce(task.UID);
        
        UI.Toast().Success(T.t("Task was scheduled to run"));
    }

    /// <summary>
    /// Builds the editor through CreateTaskEditor and shows it at 90% of the viewport width and
    /// height.
    /// </summary>
    internal static async Task TaskEditor(ScheduledTaskType type, Func<Task> onChange, ScheduledTask existing = null, SettingsHolder settings = null)
    {
        var modal = await CreateTaskEditor(type, onChange, existing, settings);

        modal.W(90.vw()).H(90.vh()).Show();
    }
    
    internal static async Task<Modal> CreateTaskEditor(ScheduledTaskType type, Func<Task> onChange, ScheduledTask existing = null, SettingsHolder settings = null)
    {
        // The stored settings of an existing task, or the defaults for the type, replace whatever
        // settings value was passed in.
        if (existing is not null)
        {
            settings = await Scheduling.GetSettings(existing.UID);
        }
        else
        {
            settings = await Scheduling.GetDefaultOptions(type);
        }

        var modal = UI.Modal().ShowCloseButton();
        var titleStack = UI.HStack().AlignItemsCenter().WS();
        modal.SetHeader(titleStack);

        // An existing task's modal closes on a click outside it and is titled with its name and
        // type. A new task's modal ignores outside clicks.
        if (existing is not null)
        {
            modal.LightDismiss();
            titleStack.Add(UI.TextBlock(T.t($"{existing.Name} [{type.ToString().InsertSpaceBeforeUpperCase()}]"))
                .SemiBold().W(10).Grow());
        }
        else
        {
            modal.NoLightDismiss();
            titleStack.Add(UI.TextBlock(T.t($"New {type.ToString().InsertSpaceBeforeUpperCase()}"))
                .SemiBold().W(10).Grow());
        }
        
        // A new task gets enabled defaults with a cron schedule and a name derived from the type.
        // An existing task is copied through a JSON round trip, so editor input changes the copy
        // and the original stays unchanged until a save succeeds.
        var replacement = existing is null 
            ? new ScheduledTask
            {
                TaskType = type.ToString(),
                IsEnabled = true,
                Schedule = "0 1 * * *",
                Name = type.ToString().InsertSpaceBeforeUpperCase()
            } 
            : es5.JSON.parse(es5.JSON.stringify(existing)).As<ScheduledTask>();
        
        var validator = UI.Validator();
        
        var btnSave = UI.Button(T.t("Save"))
            .SetIcon(UIcons.Disk)
            .Primary();
        
        titleStack.Add(btnSave);
        
        // Save stays disabled while any registered validation is invalid, such as an empty name or
        // schedule.
        validator.OnValidation(validity => 
                btnSave.Disabled(validity == ValidationState.Invalid));
        modal.Content(CreateEditor(validator, replacement, settings));
        
        // Runs once after the content is built so Save starts in the right state, for example
        // disabled when a field begins empty.
        validator.Revalidate();
        
        btnSave.OnClickSpinWhile(async () =>
        {
            // Checked again on click, so a click can never send invalid input.
            if (validator.IsValid)
            {
                if (existing is not null)
                {
                    try
                    {
                        // Name, schedule with enabled flag, and settings are sent as three
                        // separate calls in that order. If any of them throws, the error toast is
                        // shown, onChange is skipped and the modal stays open.
                        await Scheduling.UpdateName(existing.UID, replacement.Name);
                        await Scheduling.UpdateSchedule(existing.UID, replacement.Schedule, replacement.IsEnabled);
                        await Scheduling.UpdateSettings(existing.UID, settings);
                    }
                    catch
                    {
                        UI.Toast().Error(T.t("The update failed - are you sure that every mandatory field was correctly populated?"));
                        return;
                    }
                    
                    if (onChange is not null)
                        await onChange();
                    
                    UI.Toast().Success(T.t("Task updated ✔"));
                }
                else
                {
                    try
                    {
                        // Creates the task in one call from the edited copy and the settings
                        // object that the editor changed.
                        await Scheduling.NewTask(type, replacement.Schedule, replacement.IsEnabled, replacement.Name, settings);
                    }
                    catch
                    {
                        UI.Toast().Error(T.t("The update failed - are you sure that every mandatory field was correctly populated?"));
                        return;
                    }

                    UI.Toast().Success(T.t("Task created ✔"));
                    
                    if (onChange is not null)
                        await onChange();
                }
                
                // Reached only after a successful save; every failure path returns earlier and
                // leaves the modal open.
                modal.Hide();
            }
        });
        
        return modal;

        IComponent CreateEditor(Validator validator, ScheduledTask task, SettingsHolder settings)
        {
            // Holds the schedule text so the cron description below can re-render on each
            // keystroke.
            SettableObservable<string> schedule = new(task.Schedule);

            // Writes every later schedule edit back to the task copy that Save reads from.
            schedule.ObserveFutureChanges(v => task.Schedule = v);
            
            // The fields added in this callback sit above the settings editor, and all share the
            // same validator, so Save considers them together.
            return SettingsHolderEditor.Create(validator, settings, _extraCode, new []{ "scheduling", "codetask", "geterrors" },
                stack =>
                {
                    // The name is trimmed as it is typed and must not be empty.
                    stack.Add(UI.Label(T.t("Task Name:")).Inline().AutoWidth()
                        .SetContent(UI.TextBox().SetText(task.Name)
                            .OnInput((t, _) => task.Name = t.Text.Trim())
                            .Validation(Validation.NotEmpty, validator)));
                    
                    // Holds the enabled toggle, the cron text box and a live description of the
                    // cron text that updates as it changes.
                    stack.Add(UI.Label("Schedule:").Inline().AutoWidth().SetContent(
                        UI.HStack().WS().AlignItemsCenter().Children(UI.Toggle().Checked(task.IsEnabled)
                            .OnChange((t, _) => task.IsEnabled = t.IsChecked),
                            UI.TextBox().SetText(task.Schedule).W(200.px())
                                .OnInput((t, _) => schedule.Value = t.Text.Trim())
                                .Validation(Validation.NotEmpty, validator),
                            UI.Defer(schedule, async cron => GetScheduleDescription(cron)))));
                });
        }
    }

    /// <summary>
    /// Deletes the task by UID. The toast and reload happen only when an onChange callback was
    /// supplied.
    /// </summary>
    internal static async Task DeleteTaskAsync(ScheduledTask task, Func<Task> onChange)
    {
        await Scheduling.DeleteTask(task.UID);
        
        if (onChange is not null)
        {
            UI.Toast().Success(T.t("Task deleted"));
            
            await onChange();
        }
    }
    
    /// <summary>
    /// An unparsable expression gives a red "Invalid cron expression" text instead of an exception,
    /// so rows and the editor still render.
    /// </summary>
    private static TextBlock GetScheduleDescription(string cronExpression)
    {
        try
        {
            return UI.TextBlock(new CronExpression(cronExpression, true).ToDescription()).Secondary();
        }
        catch
        {
            return UI.TextBlock(T.t("Invalid cron expression")).Danger();
        }
    }

    /// <summary>
    /// Used to display tasks for a specific type of scheduled task.
    /// Example: Data Sources configuration page.
    /// </summary>
    public static Task<IComponent> RenderTasksList(string name, IReadOnlyList<ScheduledTask> tasks, UID128 taskToOpenInitially, ScheduledTaskType? responsibleForScheduledTaskType, Func<Task> onChange)
    {
        // Stays null unless the type supports OAuth; the layouts below test for null to choose one
        // button or two.
        Button? btnConnectNow = null;
        Button btnConfigure;
        // Sources that have OAuth support get a "Connect Now" button that leaves the page for the
        // sign-in URL, plus a manual setup button. In that branch the btnConnectNow variable holds
        // "Connect Now" and btnConfigure holds "Manual Configuration".
        if (responsibleForScheduledTaskType.HasValue && DataSourcesMeta.HasCuriosityOAuth(responsibleForScheduledTaskType.Value))
        {
            btnConfigure = UI.Button("Manual Configuration").H(48).Tooltip(T.t("Use your own app credentials"))
                .OnClick((b, e) => Task.Run(async () =>
                { 
                    await TaskEditor(responsibleForScheduledTaskType.Value, onChange);
                }).FireAndForget());

            // Sends the browser to the sign-in URL fetched for the type; a failure there shows an
            // error toast.
            btnConnectNow = UI.Button("Connect Now").H(48).SetIcon(UIcons.Add_user).OnClickSpinWhile(async () =>
            {
                var authUrl = await OAuth.GetCuriosityAuthUrl(responsibleForScheduledTaskType.Value.ToString());
                window.location.href = authUrl;
            }, onError: (b, e) => UI.Toast().Error("Failed to start authentication process."));
        }
        else
        {
            // For other types, the quota is checked before the editor opens, as in AddTask.
            btnConfigure = UI.Button(T.t("Configure New Source")).Primary().H(48).OnClick(async (b, e) => 
            {
                var hasRoom = await Scheduling.CanCreateNewTask(responsibleForScheduledTaskType.Value);

                if (hasRoom)
                {
                    await TaskEditor(responsibleForScheduledTaskType.Value, onChange);
                }
                else
                {
                    LicenseFeatureLimitCheckModal.ShowDataSourcesLimitReached();
                }
            });
        }

        // A non-empty list shows searchable rows with the action buttons after the search box. An
        // empty list shows the buttons centered on a background instead.
        if (tasks.Any())
        {
            // Rows get no card-click callback, so clicking a row's name always goes to the edit
            // callback.
            var tasksToShow = tasks
                .Select(task =>  new SearchableTask(task, null!, 
                () => TaskEditor((ScheduledTaskType)Enum.Parse(typeof(ScheduledTaskType), task.TaskType), onChange, task).FireAndForget(),
                () => DeleteTaskAsync(task, onChange),
                () => RunTaskAsync(task)))
                .ToArray();

            // A task given by UID is opened on first render, through its edit callback.
            if (!UID128.IsNull(taskToOpenInitially))
            {
                // If no row has the requested UID, nothing is opened.
                var task = tasksToShow
                    .Where(t => t.UID == taskToOpenInitially)
                    .FirstOrDefault();
                task?.Click();
            }

            // With OAuth, Connect Now becomes the primary button and both sit in a row. Otherwise
            // only the configure button appears.
            IComponent actions = btnConnectNow is null ? btnConfigure : UI.HStack().Children(btnConnectNow.Primary(), btnConfigure);
            IComponent list = UI.SearchableList(tasksToShow).AfterSearchBox(actions);
            return list.AsTask();
        }

        // When the list is empty, the same buttons are stacked vertically instead.
        IComponent buttons = btnConnectNow is null ? btnConfigure : UI.VStack().Children(btnConnectNow.Primary(), btnConfigure);
		var content = UI.VStack().AlignItemsCenter().Children(buttons);

        // Both paths return completed tasks, since no awaiting happens inside this method.
        IComponent centered = Mosaik.UI.CenteredWithBackground(content.P(32)).Background("var(--tss-default-background-color)");
        return centered.AsTask();
    }

    /// <summary>
    /// Returns the hub page that the constructor built.
    /// </summary>
    public HTMLElement Render()
    {
        return _content.Render();
    }

    /// <summary>
    /// One row in a task list: name button, schedule description, live status, logs button, and
    /// optional Run and Delete buttons. It also supplies the search matching and grouping.
    /// </summary>
    internal class SearchableTask : ISearchableGroupedItem, IComponent
    {
        private readonly ScheduledTask _scheduledTask;
        private readonly Action<SearchableTask> _onCardClick;
        private readonly Action _edit;
        /// <summary>
        /// The row is built once in the constructor; both Render methods return this same
        /// component.
        /// </summary>
        private readonly IComponent _rendered;

        public UID128 UID => _scheduledTask.UID;
        
        public void Click()
        {
            // Edit wins over the card-click callback, as on a click of the card itself.
            if (_edit is not null)
            {
                _edit();
            }
            else
            {
                _onCardClick?.Invoke(this);
            }
        }

        /// <summary>
        /// Any of the callbacks may be null. A null run or delete hides that button, and with both
        /// edit and onCardClick null the name button gets no hover effect.
        /// </summary>
        public SearchableTask(
            ScheduledTask task,
            Action<SearchableTask> onCardClick,
            Action edit,
            Func<Task> delete,
            Func<Task> run
        )
        {
            _scheduledTask = task;

            var mostRecentLogsTextArea = UI.TextArea();
            var mostRecentLogsModal = UI.Modal(UI.TextBlock(T.t($"Messages from {_scheduledTask.Name}"))
                    .SemiBold())
                .W(50.vw()).H(50.vh())
                .Content(mostRecentLogsTextArea.W(100.percent()).H(95.percent()))
                .LightDismiss()
                .ShowCloseButton();

            var cardButton = UI.Button(_scheduledTask.Name);
            // A tooltip inviting a click appears only when a click actually does something.
            if (edit is not null || onCardClick is not null)
            {
                cardButton.Tooltip(T.t("Click to Edit"));
            }
            else
            {
                cardButton.NoHover();
            }
            
            var currentTaskStatusTextBlock = UI.TextBlock()
                .Tiny()
                .Ellipsis()
                .Secondary();
            
            _rendered = UI.HStack()
                .WS()
                .PL(8)
                .AlignItemsCenter()
                .Children(
                    cardButton.SetIcon(UIcons.Code)
                        .MinWidth(200.px()).W(10.px())
                        .Grow()
                        .Ellipsis()
                        .TextLeft()
                        .OnClick(() =>
                        {
                            // The handler captures the parameters, not the fields, so it works
                            // even though the fields are set only after the row is built.
                            if (edit is not null)
                            {
                                edit();
                            }
                            else if (onCardClick is not null)
                            {
                                onCardClick(this);
                            }
                        }),
                    GetScheduleDescription(_scheduledTask.Schedule).Tiny().Ellipsis(),
                    currentTaskStatusTextBlock.PL(8),
                    UI.Button().Tooltip(T.t("See logs from the last run")).LessPadding().SetIcon(UIcons.Notebook_scroll).OnClick(() =>
                    {
                        mostRecentLogsModal.Show();
                    }),
                    UI.If(run is not null, UI.Button(T.t("Run"))
                        .Tooltip(T.t("Run this task now")).SetIcon(UIcons.Rocket).LessPadding()
                        .OnClickSpinWhile(() => run())),
                    UI.If(delete is not null, UI.Button()
                        .Tooltip(T.t("Delete this task"))
                        .SetIcon(UIcons.Trash, "var(--tss-danger-background-color)")
                        .LessPadding()
                        .OnClickSpinWhile(() => AskIfShouldDelete(delete))));

            _onCardClick = onCardClick;
            _edit = edit;
            
            // Set when the row mounts and shared by the polling callback and the removal handler,
            // so either of them can stop the same timer.
            double statusUpdateIntervalID = -1;
            _rendered.WhenMounted(() =>
            {
                // While mounted, polls the task's progress every 500 ms.
                statusUpdateIntervalID = setInterval(_ =>
                {
                    Task.Run(async () => 
                    {
                        ScheduledTaskRunningProgress status;
                        try
                        {
                            status = await Scheduling.GetCurrentProgressState(_scheduledTask.UID);
                        }
                        catch
                        { 
                            // Polling stops after the first failed status read, and the status
                            // text shows the failure until the row is rebuilt.
                            currentTaskStatusTextBlock.Text = T.t("Failed to read status");
                            clearInterval(statusUpdateIntervalID);
                            return;
                        }
       
                        var (sidebarStatusText, tooltipText) = SearchableTask.GetTaskStatusString(status.IsRunning, status.IsEnabled, status.IsSkipped, status.LastStartTimeUtc, status.LastFinishTimeUtc, status.LastErrorMessage);
            
                        currentTaskStatusTextBlock.Text = sidebarStatusText;
                        currentTaskStatusTextBlock.Tooltip(tooltipText);
                        
                        // The logs modal shows the progress message with its lines in reverse
                        // order. If that is empty or whitespace it falls back to the last error
                        // message, and if both are blank it shows "No messages".
                        var content = new[] { SearchableTask.GetMessageContentForMostRecentLogsModal(status.ProgressMessage), status.LastErrorMessage }.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message));
                        mostRecentLogsTextArea.Text = content ?? "No messages";
                        
                    }).FireAndForget();
            
                }, 500);
            
                // Registered inside the mount handler, so the timer it clears is the one started
                // above.
                _rendered.WhenRemoved(() => clearInterval(statusUpdateIntervalID));
            });
        }
        
        /// <summary>
        /// The checks run in order: a running task reports Running, then a disabled task reports
        /// Disabled. Otherwise the sidebar shows Failed or Idle depending only on errorMessage, and
        /// the tooltip describes the last run.
        /// </summary>
        internal static (string Status, string ExtraDetails) GetTaskStatusString(bool isRunning, bool isEnabled, bool wasSkippedOnLastRun, DateTimeOffset? lastStartTimeUtc, DateTimeOffset? lastFinishTimeUtc, string errorMessage)
        {
            if (isRunning)
                return (T.t("Running"), T.t($"Started running at {lastStartTimeUtc}"));
            
            if (!isEnabled)
                return (T.t("Disabled"), T.t("This task is disabled"));
            
            string lastRunDetails;
            // A missing start or finish time means "Never". For a skipped run, only the finish
            // time is given.
            if (!lastStartTimeUtc.HasValue || !lastFinishTimeUtc.HasValue)
            {
                lastRunDetails = T.t("Never");
            }
            else if(wasSkippedOnLastRun)
            {
                lastRunDetails = T.t($"Skipped last time at {lastFinishTimeUtc}");
            }
            else
            {
                var duration = lastFinishTimeUtc.Value - lastStartTimeUtc.Value;
                // Minutes are shown only above one minute. A 150-second run has TotalMinutes 2.5
                // and shows "2.5 minutes", a 45-second run shows "45 seconds", and exactly 60
                // seconds shows "60 seconds".
                var durationFormatted = duration.TotalMinutes > 1 ? T.t($"{duration.TotalMinutes:n1} minutes") : T.t($"{duration.TotalSeconds:n0} seconds");
                
                lastRunDetails =T.t($"{lastStartTimeUtc} to {lastFinishTimeUtc} in {durationFormatted} - {(string.IsNullOrWhiteSpace(errorMessage) ? T.t("Success") : T.t("Failure"))}");
            }
            
            // A skipped or never-run task with no error still reads Idle.
            var sidebarText = !string.IsNullOrWhiteSpace(errorMessage) ? T.t("Failed") : T.t("Idle");
            var tooltipText = T.t($"Last run: {lastRunDetails}");

            return (sidebarText, tooltipText);
        }
        
        /// <summary>
        /// Normalises line endings and reverses the line order, so the last line comes first. For
        /// example "a\r\nb\rc" becomes "c\nb\na". Null, empty or whitespace input is returned as it
        /// is.
        /// </summary>
        internal static string GetMessageContentForMostRecentLogsModal(string content)
        {
            if(string.IsNullOrWhiteSpace(content))
                return content;
            
            // Split by newline while making sure to use unix style newlines
            var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            Array.Reverse(lines);

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Asks for confirmation in a dialog; delete runs only when the user answers Ok, and a
        /// Cancel leaves the task alone.
        /// </summary>
        private async Task AskIfShouldDelete(Func<Task> delete)
        {
            var title = UI.TextBlock(T.t("Delete Task")).Danger().SemiBold();
            var response = await UI.Dialog(
                    UI.TextBlock(T.t($"Are you sure you want to delete the task {_scheduledTask.Name}?\n\nThis cannot be undone.")),
                    title)
                .OkCancelAsync(b => b.SetText(T.t("Delete")).SetIcon(UIcons.Trash).Danger());

            if (response is Dialog.Response.Ok)
            {
                await delete();
            }
        }

        /// <summary>
        /// Grouping key used by the grouped list in RenderTasks, derived from the task type text.
        /// </summary>
        public string Group => _scheduledTask.TaskType.InsertSpaceBeforeUpperCase();

        /// <summary>
        /// Case-insensitive substring match on the task name or type. An empty search term matches
        /// every row, since Contains("") is true.
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            return _scheduledTask.Name.ToLower().Contains(searchTerm.ToLower()) || _scheduledTask.TaskType.ToLower().Contains(searchTerm.ToLower());
        }
        
        public IComponent Render() => _rendered;

        /// <summary>
        /// Explicit implementation of the interface Render, returning the element of the same row
        /// that the public Render returns.
        /// </summary>
        HTMLElement IComponent.Render()
        {
            return _rendered.Render();
        }
    }
}
