// Part of the server stand-in: scheduled tasks, audit log, usage statistics, monitoring counters and server logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class SchedulingArea
    {
        internal static Store Tasks(ServerState s) => s.Store("tasks");
        internal static Store TaskSettings(ServerState s) => s.Store("task-settings");
        internal static Store Progress(ServerState s) => s.Store("task-progress");

        private static readonly HashSet<string> NotDataSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CustomCodeScheduledTask", "CustomCodeTask", "BackupTask", "Backup",
        };

        internal static void Seed(ServerState s)
        {
            var connectors = s.Store("external-connectors");
            foreach (var (name, ok) in new[] { ("Local files connector", true), ("Website crawler", false) })
            {
                var start = DateTime.UtcNow.AddHours(-3);
                connectors.Put(name, new JObject
                {
                    ["Name"]         = name,
                    ["LastMessages"] = ok ? "Synchronised 12 files" : "Could not reach http://intranet.local",
                    ["LastStart"]    = start.ToString("o"),
                    ["LastFinished"] = start.AddMinutes(2).ToString("o"),
                    ["Success"]      = ok,
                });
            }
        }

        internal static JArray DefaultOptions(string type)
        {
            switch (type)
            {
                case "CustomCodeScheduledTask":
                case "CustomCodeTask":
                    return Holder.New(("TaskCode", "string", "// runs on the schedule\nreturn \"done\";"));
                case "BackupTask":
                case "Backup":
                    return Holder.New(("KeepLast", "int", "3"), ("IncludeFiles", "bool", "True"));
                case "FolderSync":
                    return Holder.New(("Path", "string", ""));
                case "WebCrawler":
                    return Holder.New(("Url", "string", ""), ("MaxDepth", "int", "2"));
                case "SqlDatabase":
                    return Holder.New(("ConnectionString", "string", ""), ("Query", "string", "SELECT * FROM Documents"));
                case "SharePoint":
                case "Confluence":
                case "Jira":
                case "Zendesk":
                    return Holder.New(("Url", "string", ""));
                default:
                    return Holder.New(("FolderId", "string", ""));
            }
        }

        private static string TaskType(string type) => type == "Backup" ? "BackupTask" : type;

        internal static JObject Task(ServerState s, string uid) => Tasks(s).Get(uid) ?? throw new ApiError("Unknown task " + uid, 404);

        internal static JObject ProgressOf(ServerState s, string uid)
        {
            var task = Task(s, uid);
            var p = Progress(s).Get(uid) ?? Progress(s).Put(uid, new JObject
            {
                ["IsRunning"]         = false,
                ["IsSkipped"]         = false,
                ["LastStartTimeUtc"]  = null,
                ["LastFinishTimeUtc"] = null,
                ["LastErrorMessage"]  = null,
                ["ProgressMessage"]   = "",
            });
            p["IsEnabled"] = task["IsEnabled"];
            return p;
        }

        internal static void Map(Routes r)
        {
            r.Api("Scheduling.GetExisting", "GET", "scheduling/tasks", c => Tasks(c.State).All.ToList());
            r.Api("Scheduling.GetExternalConnectorsInfo", "GET", "scheduling/external-connectors", c => c.State.Store("external-connectors").All.ToList());
            r.Api("Scheduling.CanCreateNewTask", "GET", "scheduling/can-create/{type}", c =>
            {
                var type = TaskType(c.Need("type"));
                if (NotDataSources.Contains(type)) return true;
                var sources = Tasks(c.State).All.Count(t => !NotDataSources.Contains((string)t["TaskType"]));
                return sources < c.State.License.LimitDataSources;
            });
            r.Api("Scheduling.GetSettings", "GET", "scheduling/tasks/{taskUID}/settings", c =>
            {
                var uid = c.Need("taskUID", "uid");
                Task(c.State, uid);
                return TaskSettings(c.State).Get(uid)?["Settings"] ?? new JArray();
            });
            r.Api("Scheduling.GetDefaultOptions", "GET", "scheduling/default-options/{type}", c => DefaultOptions(TaskType(c.Need("type"))));
            r.Api("Scheduling.NewTask", "POST", "scheduling/new-task/{type}", c =>
            {
                var uid = c.State.NewUID128();
                var type = TaskType(c.Need("type", "taskType"));
                var task = new JObject
                {
                    ["UID"]       = uid,
                    ["TaskType"]  = type,
                    ["Name"]      = c.Arg("name") ?? type,
                    ["Schedule"]  = c.Arg("cronSchedule", "schedule", "cron") ?? "0 0 * * *",
                    ["IsEnabled"] = c.Flag("isEnabled", true),
                };
                Tasks(c.State).Put(uid, task);
                TaskSettings(c.State).Put(uid, new JObject { ["Settings"] = Holder.Copy(c.Dto("settings")) });
                c.State.AddLog(2, "Created task " + task["Name"] + " (" + type + ")");
                return uid;
            });
            r.Api("Scheduling.UpdateName", "POST", "scheduling/tasks/{taskUID}/name", c =>
            {
                Task(c.State, c.Need("taskUID", "uid"))["Name"] = c.Need("name");
                return null;
            });
            r.Api("Scheduling.UpdateSchedule", "POST", "scheduling/tasks/{taskUID}/schedule", c =>
            {
                var t = Task(c.State, c.Need("taskUID", "uid"));
                t["Schedule"] = c.Arg("cron", "cronSchedule", "schedule") ?? (string)t["Schedule"];
                t["IsEnabled"] = c.Flag("isEnabled", (bool)t["IsEnabled"]);
                return null;
            });
            r.Api("Scheduling.UpdateSettings", "POST", "scheduling/tasks/{taskUID}/settings", c =>
            {
                var uid = c.Need("taskUID", "uid");
                Task(c.State, uid);
                TaskSettings(c.State).Put(uid, new JObject { ["Settings"] = Holder.Copy(c.Dto("settings")) });
                return null;
            });
            r.Api("Scheduling.RunTaskOnce", "POST", "scheduling/tasks/{taskUID}/run", c =>
            {
                var uid = c.Need("taskUID", "uid");
                var t = Task(c.State, uid);
                var p = ProgressOf(c.State, uid);
                var start = DateTimeOffset.UtcNow;
                var settings = TaskSettings(c.State).Get(uid)?["Settings"];
                string error = null;
                var code = settings == null ? null : Holder.Get(settings, "TaskCode");
                if (code != null)
                {
                    var errors = CodeArea.Errors(code);
                    if (errors.Count > 0) error = (string)errors[0]["Message"];
                }
                p["IsRunning"] = false;
                p["LastStartTimeUtc"] = start.ToString("o");
                p["LastFinishTimeUtc"] = start.AddMilliseconds(250).ToString("o");
                p["LastErrorMessage"] = error;
                var lines = new List<string> { "Started " + t["Name"] + " (" + t["TaskType"] + ")" };
                if (settings != null)
                {
                    lines.Add("Settings: " + string.Join(", ", Holder.Items(settings).Select(x => x.Str("Name")).Where(n => n != "Password")));
                }
                if ((string)t["TaskType"] == "BackupTask")
                {
                    // a backup run writes a new restore candidate and tells the pages
                    var backups = c.State.Doc<JArray>("backups", () => new JArray());
                    var index = backups.Count == 0 ? 0 : backups.Max(x => (int)x["Index"]) + 1;
                    backups.Insert(0, new JObject { ["Timestamp"] = start.ToString("o"), ["Tag"] = (string)t["Name"], ["Index"] = index });
                    AdminArea.Push(c.State, "GraphRestoreCandidateAvailable", index);
                    lines.Add("Wrote backup " + index);
                }
                lines.Add(error == null ? "Finished" : "Failed: " + error);
                p["ProgressMessage"] = string.Join("\n", lines);
                c.State.AddLog(error == null ? 2 : 4, "Task " + t["Name"] + (error == null ? " ran" : " failed: " + error));
                return null;
            });
            r.Api("Scheduling.DeleteTask", "DELETE", "scheduling/tasks/{taskUID}", c =>
            {
                var uid = c.Need("taskUID", "uid");
                Task(c.State, uid);
                Tasks(c.State).Remove(uid);
                TaskSettings(c.State).Remove(uid);
                Progress(c.State).Remove(uid);
                return null;
            });
            r.Api("Scheduling.GetCurrentProgressState", "GET", "scheduling/tasks/{taskUID}/progress", c => ProgressOf(c.State, c.Need("taskUID", "uid")));
            r.Get("scheduling/download-code-tasks/{token}", c =>
            {
                AdminArea.CheckToken(c);
                var sb = new StringBuilder("tasks:\n");
                foreach (var t in Tasks(c.State).All.Where(t => ((string)t["TaskType"]).StartsWith("CustomCode", StringComparison.Ordinal)))
                {
                    sb.Append("  - name: ").Append(t["Name"]).Append('\n').Append("    schedule: \"").Append(t["Schedule"]).Append("\"\n");
                    var code = TaskSettings(c.State).Get((string)t["UID"])?["Settings"] is JToken st ? Holder.Get(st, "TaskCode") : null;
                    sb.Append("    code: |\n");
                    foreach (var line in (code ?? "").Split('\n')) sb.Append("      ").Append(line).Append('\n');
                }
                return new FileAnswer("code-tasks.yaml", "application/x-yaml", sb.ToString());
            });

            AuditArea.Map(r);
            UsageArea.Map(r);
            MonitoringArea.Map(r);
        }
    }

    internal static class AuditArea
    {
        internal static readonly string[] Types =
        {
            "DirectlyAccessed", "SearchedAndFound", "FileOpened", "DataDownloaded", "AssociationAdded", "AssociationRemoved", "NodeEdited",
            "UserCreated", "UserChangedPassword", "GroupCreated", "GroupUpdated", "UserChangedGroup", "GroupDeleted",
        };

        internal static JObject AuditTypes(ServerState s) => s.Doc<JObject>("audit-types", () => new JObject(Types.Select(t => new JProperty(t, false))));
        internal static JArray NodeTypes(ServerState s) => s.Doc<JArray>("audit-node-types", () => new JArray());
        internal static Store Records(ServerState s) => s.Store("audit");

        internal static void Record(ServerState s, string type, string targetUID, string details)
        {
            var uid = s.NewUID128();
            Records(s).Put(uid, new JObject
            {
                ["Type"]      = type,
                ["Timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
                ["UserUID"]   = s.User.UID,
                ["Details"]   = details,
                ["TargetUID"] = targetUID,
            });
        }

        /// <summary>Records an access to a node when its type is audited and the audit type is on.</summary>
        internal static void Accessed(ServerState s, JObject node, string type = "DirectlyAccessed")
        {
            if (node == null) return;
            var audited = NodeTypes(s).Any(x => (string)x == (string)node["Type"]);
            if (audited && AuditTypes(s).Value<bool?>(type) == true)
            {
                Record(s, type, (string)node["UID"], type + " " + node["Type"] + " " + Graph.Label(s, node));
            }
        }

        private static IEnumerable<JObject> Filter(Call c)
        {
            var users = c.ArgToken("users").Strs();
            var nodes = c.ArgToken("nodes").Strs();
            var types = c.ArgToken("types").Strs();
            var from = ParseDate(c.Arg("from"));
            var to = ParseDate(c.Arg("to"));
            return Records(c.State).All
                .Where(a => users.Length == 0 || users.Contains((string)a["UserUID"]))
                .Where(a => nodes.Length == 0 || nodes.Contains((string)a["TargetUID"]))
                .Where(a => types.Length == 0 || types.Contains((string)a["Type"]))
                .Where(a => from == null || ParseDate((string)a["Timestamp"]) >= from)
                .Where(a => to == null || ParseDate((string)a["Timestamp"]) < to)
                .OrderByDescending(a => ParseDate((string)a["Timestamp"]));
        }

        internal static DateTimeOffset? ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s) || s == "null") return null;
            if (DateTimeOffset.TryParse(s.Trim('"'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return d;
            if (long.TryParse(s, out var ms)) return DateTimeOffset.FromUnixTimeMilliseconds(ms);
            return null;
        }

        internal static void Map(Routes r)
        {
            r.Api("Audit.GetRetentionPeriod", "GET", "audit/retention", c => new JObject { ["AuditLogRetention"] = (string)c.State.Doc("audit-retention", () => "Never") });
            r.Api("Audit.SetRetentionPeriod", "POST", "audit/retention/{retention}", c =>
            {
                var v = c.Arg("retention", "auditLogRetention", "r", "value") ?? (c.Body?.Type == JTokenType.String ? (string)c.Body : null);
                if (string.IsNullOrEmpty(v)) throw new ApiError("Missing the retention period");
                c.State.SetDoc("audit-retention", v);
                return null;
            });
            r.Api("Audit.GetAuditTypes", "GET", "audit/types", c => AuditTypes(c.State));
            r.Api("Audit.SetAuditType", "POST", "audit/types/{type}", c =>
            {
                var t = c.Need("type", "auditType", "t");
                if (!Types.Contains(t)) throw new ApiError("Unknown audit type " + t);
                AuditTypes(c.State)[t] = c.Flag("enabled");
                return null;
            });
            r.Api("Audit.GetAuditNodeTypes", "GET", "audit/node-types", c => NodeTypes(c.State));
            r.Api("Audit.SetAuditNodeType", "POST", "audit/node-types/{nodeType}", c =>
            {
                var nt = c.Need("nodeType");
                var set = NodeTypes(c.State);
                foreach (var x in set.Where(x => (string)x == nt).ToList()) x.Remove();
                if (c.Flag("enabled")) set.Add(nt);
                return null;
            });
            r.Api("Audit.List", "POST", "audit/list", c =>
            {
                var skip = c.Int("skip", 0);
                var take = c.Int("take", 50);
                return Filter(c).Skip(skip).Take(take).ToList();
            });
            r.Api("Audit.Download", "POST", "audit/download", c =>
            {
                var sb = new StringBuilder("Timestamp,Type,UserUID,TargetUID,Details\n");
                foreach (var a in Filter(c))
                {
                    sb.Append(a["Timestamp"]).Append(',').Append(a["Type"]).Append(',').Append(a["UserUID"]).Append(',')
                      .Append(a["TargetUID"]).Append(",\"").Append(((string)a["Details"] ?? "").Replace("\"", "\"\"")).Append("\"\n");
                }
                return new FileAnswer("audit.csv", "text/csv", sb.ToString());
            });
        }
    }

    internal static class UsageArea
    {
        internal static string Week(DateTime d)
        {
            var week = ISOWeek.GetWeekOfYear(d);
            return ISOWeek.GetYear(d) + "-W" + week.ToString("00");
        }

        private static JObject Counter(ServerState s, string name) => s.Doc<JObject>("usage-" + name, () =>
        {
            // four earlier weeks of activity, so the charts have a history
            var o = new JObject();
            for (int i = 4; i >= 1; i--) o[Week(DateTime.UtcNow.AddDays(-7 * i))] = name == "clicks" ? 7 - i : 3 * (5 - i) + 5;
            return o;
        });

        private static void Add(JObject counter, string key, int n = 1) => counter[key] = (counter.Value<int?>(key) ?? 0) + n;

        internal static void CountQuery(ServerState s, List<JObject> found)
        {
            var week = Week(DateTime.UtcNow);
            Add(Counter(s, "queries"), week);
            Add(Counter(s, "user-searches"), week);
            Add(s.Doc<JObject>("usage-today", () => new JObject()), "QueryCount");
            foreach (var n in found.Take(20)) AuditArea.Accessed(s, n, "SearchedAndFound");
        }

        internal static void CountOpened(ServerState s, JObject node)
        {
            var week = Week(DateTime.UtcNow);
            Add(Counter(s, "clicks"), week);
            Add(s.Doc<JObject>("usage-today", () => new JObject()), "QueryClicks");
            var byType = s.Doc<JObject>("usage-opened", () => new JObject());
            var w = byType[week] as JObject ?? (JObject)(byType[week] = new JObject());
            Add(w, (string)node["Type"]);
        }

        internal static void Map(Routes r)
        {
            r.Api("Usage.GetTodayStats", "GET", "usage/today", c =>
            {
                var t = c.State.Doc<JObject>("usage-today", () => new JObject());
                return new JObject
                {
                    ["QueryCount"]  = t.Value<int?>("QueryCount") ?? 0,
                    ["LoggedUsers"] = new JArray(c.State.User.UID),
                    ["QueryClicks"] = t.Value<int?>("QueryClicks") ?? 0,
                };
            });
            r.Api("Usage.GetQueriesByWeek", "GET", "usage/queries-by-week", c => Counter(c.State, "queries"));
            r.Api("Usage.GetClicksByWeek", "GET", "usage/clicks-by-week", c => Counter(c.State, "clicks"));
            r.Api("Usage.GetUserSearchesByWeek", "GET", "usage/user-searches-by-week", c => Counter(c.State, "user-searches"));
            r.Api("Usage.GetOpenedResultsByTypeByWeek", "GET", "usage/opened-results-by-type-by-week", c => c.State.Doc<JObject>("usage-opened", () => new JObject()));
            r.Api("UserManagement.GetActiveUsers", "GET", "users/active", c => new JArray(c.State.User.UID));
        }
    }

    internal static class MonitoringArea
    {
        internal static readonly string[] Keys =
        {
            "Runtime/CPU Usage", "Runtime/Allocation Rate", "Runtime/Working Set", "Runtime/GC Heap Size", "Requests/Requests per second",
        };

        internal static void Map(Routes r)
        {
            r.Api("Maintenance.EventCounterKeys", "GET", "maintenance/event-counters", c => Keys);
            r.Api("Maintenance.EventCounter", "GET", "maintenance/event-counter", c =>
            {
                var key = c.Need("key");
                if (!Keys.Contains(key)) throw new ApiError("Unknown counter " + key, 404);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000 * 1000;
                long.TryParse(c.Arg("fromUnixMs", "from"), out var from);
                long to = long.TryParse(c.Arg("to"), out var t) && t > 0 ? Math.Min(t, now) : now;
                from = Math.Max(from, to - 10 * 60 * 1000);
                var rows = new List<double[]>();
                for (long ts = (from / 1000 + 1) * 1000; ts <= to; ts += 1000)
                {
                    rows.Add(new double[] { ts, Math.Round(1 + 99 * Graph.Hash01(key + ts), 2) });
                }
                var exact = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (to == now && exact > from && (rows.Count == 0 || rows[rows.Count - 1][0] < exact))
                {
                    rows.Add(new double[] { exact, Math.Round(1 + 99 * Graph.Hash01(key + exact), 2) });
                }
                return rows;
            });

            // the server log, polled with the newest timestamp seen
            r.Get("graph/logs/{lastTimestamp}/{level}", c =>
            {
                long.TryParse(c.Arg("lastTimestamp"), out var last);
                var msgs = c.State.Logs.Where(l => l.T > last).Select(l => new JObject { ["t"] = l.T.ToString(), ["l"] = l.Level.ToString(), ["m"] = l.Message });
                return new JObject { ["Messages"] = new JArray(msgs) };
            });
        }
    }
}
