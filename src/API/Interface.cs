/*
 * Small client wrappers grouped by server area: UI options, usage statistics, active users,
 * licence, maintenance counters, notifications, node labels, OAuth addresses and API tokens. Each
 * static class builds requests with REQ.New and keeps no state, and read calls replace null
 * answers with empty collections. The label helpers build on one another: GetNodeLabel runs
 * GetNodeLabelAsync in the background, which calls GetMultipleNodeLabelsAsync with a single UID
 * and falls back to the UID's text. NewGroupNotification likewise reduces to NewNotification with
 * a one-element group set.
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
    public static class UI
    {
        /// <summary>Saves how every workspace source is shown (the whole dictionary each time).</summary>
        public static Task SetWorkspaceSourcesDisplaySettings(Dictionary<string, SourceDisplaySetting> all)
        {
            // A null dictionary is posted as an empty one, so a body is always sent.
            return REQ.New("ui", "sources-display").WithBody(all ?? new Dictionary<string, SourceDisplaySetting>()).PostAsync();
        }

        public static Task<SettingsHolder> GetOptions()
        {
            return REQ.New("ui", "options").GetAsync<SettingsHolder>();
        }

        public static Task SaveOptions(SettingsHolder settings)
        {
            return REQ.New("ui", "options").WithBody(settings).PostAsync();
        }
    }

    public static class Usage
    {
        /// <summary>
        /// Today's totals; LoggedUsers starts empty, and GetTodayStats also replaces a null array.
        /// </summary>
        public sealed class TodayStats
        {
            public int QueryCount { get; set; }
            public UID128[] LoggedUsers { get; set; } = new UID128[0];
            public int QueryClicks { get; set; }
        }

        public static async Task<TodayStats> GetTodayStats()
        {
            // Usage reads skip the progress bar; a null answer becomes a default TodayStats with
            // zero counts.
            var stats = await REQ.New("usage", "today").WithoutProgressBar().GetAsync<TodayStats>() ?? new TodayStats();
            stats.LoggedUsers = stats.LoggedUsers ?? new UID128[0];
            return stats;
        }

        public static async Task<Dictionary<string, int>> GetQueriesByWeek()
        {
            // A null answer becomes an empty dictionary; the other by-week reads below do the
            // same.
            return await REQ.New("usage", "queries-by-week").WithoutProgressBar().GetAsync<Dictionary<string, int>>() ?? new Dictionary<string, int>();
        }

        public static async Task<Dictionary<string, int>> GetClicksByWeek()
        {
            return await REQ.New("usage", "clicks-by-week").WithoutProgressBar().GetAsync<Dictionary<string, int>>() ?? new Dictionary<string, int>();
        }

        public static async Task<Dictionary<string, int>> GetUserSearchesByWeek()
        {
            return await REQ.New("usage", "user-searches-by-week").WithoutProgressBar().GetAsync<Dictionary<string, int>>() ?? new Dictionary<string, int>();
        }

        public static async Task<Dictionary<string, Dictionary<string, int>>> GetOpenedResultsByTypeByWeek()
        {
            // Nested dictionary whose outer and inner string keys are kept as sent; only a null
            // outer answer is replaced.
            return await REQ.New("usage", "opened-results-by-type-by-week").WithoutProgressBar().GetAsync<Dictionary<string, Dictionary<string, int>>>() ?? new Dictionary<string, Dictionary<string, int>>();
        }
    }

    public static class UserManagement
    {
        public static async Task<UID128[]> GetActiveUsers()
        {
            // A null answer becomes an empty array.
            return await REQ.New("users", "active").WithoutProgressBar().GetAsync<UID128[]>() ?? new UID128[0];
        }
    }

    public static class License
    {
        public static Task<LicenseInfo> GetLicenseInformation()
        {
            return REQ.New("license").GetAsync<LicenseInfo>();
        }

        /// <summary>Previews the licence without applying it; faults if the licence is not valid.</summary>
        public static Task<LicenseInfo> CheckLicense(LicenseData data)
        {
            return REQ.New("license", "check").WithBody(data).PostAsync<LicenseInfo>();
        }

        /// <summary>Applies the licence; throws with the server's message if it is not valid.</summary>
        public static Task SetLicense(LicenseData data)
        {
            return REQ.New("license").WithBody(data).PostAsync();
        }

        public static Task ResetLicense()
        {
            // Resetting is a DELETE on the same path that SetLicense posts to and
            // GetLicenseInformation reads.
            return REQ.New("license").DeleteAsync();
        }
    }

    public static class Maintenance
    {
        public static async Task<string[]> EventCounterKeys()
        {
            return await REQ.New("maintenance", "event-counters").GetAsync<string[]>() ?? new string[0];
        }

        /// <summary>The values of the counter as rows [unix ms, value] from fromUnixMs to "to" (-1: now). Throws UnauthorizedAccessException if not allowed.</summary>
        public static async Task<double[][]> EventCounter(string key, long fromUnixMs, long to = -1)
        {
            // from and to go as decimal text, so 0 and -1 become "0" and "-1"; a null key is sent
            // empty, and a null answer yields zero rows.
            return await REQ.New("maintenance", "event-counter")
                            .WithParameter("key", key ?? "")
                            .WithParameter("from", fromUnixMs.ToString())
                            .WithParameter("to", to.ToString())
                            .WithoutProgressBar()
                            .GetAsync<double[][]>() ?? new double[0][];
        }
    }

    public static class Notifications
    {
        /// <summary>What is sent to create a notification.</summary>
        public sealed class NewNotificationRequest
        {
            public string Title { get; set; }
            public string HtmlContent { get; set; }
            public string JsonContent { get; set; }
            public NotificationAccess Access { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            /// <summary>
            /// Restriction arrays start empty, so the body always carries arrays.
            /// </summary>
            public UID128[] UsersToRestrictTo { get; set; } = new UID128[0];
            public UID128[] GroupsToRestrictTo { get; set; } = new UID128[0];
        }

        public static Task NewNotification(string title, string htmlContent, string jsonContent, NotificationAccess access, DateTimeOffset? expiresAtUtc, HashSet<UID128> usersToRestrictTo, HashSet<UID128> groupsToRestrictTo)
        {
            // The HashSets are flattened to arrays, so they hold no duplicates; a null set becomes
            // an empty array.
            return REQ.New("notifications").WithBody(new NewNotificationRequest
            {
                Title = title,
                HtmlContent = htmlContent,
                JsonContent = jsonContent,
                Access = access,
                ExpiresAtUtc = expiresAtUtc,
                UsersToRestrictTo = usersToRestrictTo?.ToArray() ?? new UID128[0],
                GroupsToRestrictTo = groupsToRestrictTo?.ToArray() ?? new UID128[0],
            }).PostAsync();
        }

        public static Task NewGroupNotification(string title, string htmlContent, string jsonContent, NotificationAccess access, DateTimeOffset? expiresAtUtc, UID128 groupUID)
        {
            // No users are named; a null groupUID passes a null set, which NewNotification sends
            // as an empty group list.
            return NewNotification(title, htmlContent, jsonContent, access, expiresAtUtc, null, groupUID is null ? null : new HashSet<UID128> { groupUID });
        }
    }

    public static class Aggregated
    {
        /// <summary>What is sent to read labels: the nodes, the field, and whether it is the style's own label field.</summary>
        public sealed class LabelsRequest
        {
            public UID128[] UIDs { get; set; }
            public string LabelField { get; set; }
            public bool FieldIsStyleLabelField { get; set; }
        }

        public static async Task<Dictionary<UID128, string>> GetMultipleNodeLabelsAsync(UID128[] uids, string labelField, bool fieldIsStyleLabelField)
        {
            // One POST carries all the UIDs and skips the progress bar; the labels come back keyed
            // by UID text.
            var labels = await REQ.New("aggregated", "labels")
                                  .WithBody(new LabelsRequest { UIDs = uids ?? new UID128[0], LabelField = labelField, FieldIsStyleLabelField = fieldIsStyleLabelField })
                                  .WithoutProgressBar()
                                  .PostAsync<Dictionary<string, string>>();
            var result = new Dictionary<UID128, string>();
            // Each key is parsed back into a UID128 so the result can be looked up by the UIDs
            // passed in; a null answer gives an empty dictionary.
            foreach (var kv in labels ?? new Dictionary<string, string>())
            {
                result[new UID128(kv.Key)] = kv.Value;
            }
            return result;
        }

        public static async Task<string> GetNodeLabelAsync(UID128 uid, string labelField, bool fieldIsStyleLabelField)
        {
            var labels = await GetMultipleNodeLabelsAsync(new[] { uid }, labelField, fieldIsStyleLabelField);
            // If the answer has no label for the UID, its string form is returned instead, so the
            // caller always gets text.
            return labels.TryGetValue(uid, out var label) ? label : (string)uid;
        }

        /// <summary>Reads the label of the node and hands it to onLabel when it arrives.</summary>
        public static void GetNodeLabel(UID128 uid, string labelField, Action<string> onLabel)
        {
            async Task LoadAsync()
            {
                // GetNodeLabel always passes true for fieldIsStyleLabelField.
                var label = await GetNodeLabelAsync(uid, labelField, true);
                onLabel?.Invoke(label);
            }
            // FireAndForget lets the method return at once; onLabel runs later, and is skipped
            // when it is null.
            LoadAsync().FireAndForget();
        }
    }

    public static class OAuth
    {
        /// <summary>The address to send the browser to, to authorise a data connector of the given task type.</summary>
        public static Task<string> GetCuriosityAuthUrl(string scheduledTaskTypeName)
        {
            // The task type name is the last segment, and the answer is the address as a string.
            return REQ.New("oauth", "auth-url", scheduledTaskTypeName).GetAsync<string>();
        }
    }

    public static class Tokens
    {
        /// <summary>Creates an API token for external connectors and libraries; returns the token.</summary>
        public static Task<string> CreateForLibrary(string name)
        {
            // The name goes as a parameter, with null sent empty; the POST answer is returned as
            // the token string.
            return REQ.New("tokens", "library").WithParameter("name", name ?? "").PostAsync<string>();
        }
    }

    /// <summary>Nothing is called on it; files import it with "using static".</summary>
    public static class Pipelines
    {
    }
}
