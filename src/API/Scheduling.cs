/*
 * Wraps the server's scheduled-task endpoints: listing tasks and external connectors, reading
 * default or saved settings, and creating a task. A created task can then have its name, schedule
 * or settings changed, be run once or deleted, and have its progress read. Every call goes through
 * REQ.New with path segments. The two list reads turn a null reply into an empty ReadOnlyArray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class Scheduling
    {
        public static async Task<ReadOnlyArray<ScheduledTask>> GetExisting()
        {
            // A null reply becomes an empty list, so callers can iterate without checks.
            var tasks = await REQ.New("scheduling", "tasks").GetAsync<ScheduledTask[]>();
            return new ReadOnlyArray<ScheduledTask>(tasks ?? new ScheduledTask[0]);
        }

        public static async Task<ReadOnlyArray<ExternalConnectorInfo>> GetExternalConnectorsInfo()
        {
            var connectors = await REQ.New("scheduling", "external-connectors").GetAsync<ExternalConnectorInfo[]>();
            return new ReadOnlyArray<ExternalConnectorInfo>(connectors ?? new ExternalConnectorInfo[0]);
        }

        public static Task<bool> CanCreateNewTask(ScheduledTaskType type)
        {
            // The task type goes in the path as its enum name, as in the other type-specific calls
            // below.
            return REQ.New("scheduling", "can-create", type.ToString()).GetAsync<bool>();
        }

        public static Task<SettingsHolder> GetSettings(UID128 taskUID)
        {
            return REQ.New("scheduling", "tasks", taskUID, "settings").GetAsync<SettingsHolder>();
        }

        public static Task<SettingsHolder> GetDefaultOptions(ScheduledTaskType type)
        {
            return REQ.New("scheduling", "default-options", type.ToString()).GetAsync<SettingsHolder>();
        }

        public static Task<UID128> NewTask(ScheduledTaskType type, string cronSchedule, bool isEnabled, string name, SettingsHolder settings)
        {
            // Schedule, enabled flag and name go as parameters, with null text sent as empty, and
            // the settings go as the body. The reply is the UID of the new task, which the
            // per-task calls take.
            return REQ.New("scheduling", "new-task", type.ToString())
                      .WithParameter("schedule", cronSchedule ?? "")
                      .WithParameter("isEnabled", isEnabled.ToString())
                      .WithParameter("name", name ?? "")
                      .WithBody(settings)
                      .PostAsync<UID128>();
        }

        public static Task UpdateName(UID128 taskUID, string name)
        {
            return REQ.New("scheduling", "tasks", taskUID, "name").WithParameter("name", name ?? "").PostAsync();
        }

        public static Task UpdateSchedule(UID128 taskUID, string cron, bool isEnabled)
        {
            // Schedule and enabled flag are always sent together, so turning a task off also
            // resends its cron text.
            return REQ.New("scheduling", "tasks", taskUID, "schedule").WithParameter("schedule", cron ?? "").WithParameter("isEnabled", isEnabled.ToString()).PostAsync();
        }

        public static Task UpdateSettings(UID128 taskUID, SettingsHolder settings)
        {
            return REQ.New("scheduling", "tasks", taskUID, "settings").WithBody(settings).PostAsync();
        }

        public static Task RunTaskOnce(UID128 taskUID)
        {
            return REQ.New("scheduling", "tasks", taskUID, "run").PostAsync();
        }

        public static Task DeleteTask(UID128 taskUID)
        {
            return REQ.New("scheduling", "tasks", taskUID).DeleteAsync();
        }

        public static Task<ScheduledTaskRunningProgress> GetCurrentProgressState(UID128 taskUID)
        {
            // Built with WithoutProgressBar, unlike the other calls here.
            return REQ.New("scheduling", "tasks", taskUID, "progress").WithoutProgressBar().GetAsync<ScheduledTaskRunningProgress>();
        }
    }
}
