/*
 * Client calls for the audit log: reading and setting how long entries are kept, choosing which
 * audit types and node types are recorded, and querying or downloading matching entries. Every
 * method builds one request with REQ.New and returns its task, so callers decide when to await,
 * and no state is shared between calls. List and Download both pack their filter into an
 * AuditQuery and replace null arrays with empty ones, so the body always carries arrays.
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
    public static class Audit
    {
        /// <summary>The filter of an audit log query; empty arrays and null dates mean no filter.</summary>
        public sealed class AuditQuery
        {
            /// <summary>
            /// List and Download never leave these array filters null, even when their callers pass
            /// null.
            /// </summary>
            public UID128[] Users { get; set; }
            public UID128[] Nodes { get; set; }
            public AuditType[] Types { get; set; }
            public DateTimeOffset? From { get; set; }
            public DateTimeOffset? To { get; set; }
            /// <summary>
            /// Skip and Take page the result; Download sets them to 0 and int.MaxValue so that
            /// every matching entry is fetched.
            /// </summary>
            public int Skip { get; set; }
            public int Take { get; set; }
        }

        public static Task<AuditLogRetentionResponse> GetRetentionPeriod()
        {
            return REQ.New("audit", "retention").GetAsync<AuditLogRetentionResponse>();
        }

        public static Task SetRetentionPeriod(AuditLogRetention retention)
        {
            // The retention value travels as its ToString text in the last segment, not in a body.
            return REQ.New("audit", "retention", retention.ToString()).PostAsync();
        }

        public static async Task<Dictionary<AuditType, bool>> GetAuditTypes()
        {
            // A null answer becomes an empty dictionary, so callers can read it without a null
            // check.
            return await REQ.New("audit", "types").GetAsync<Dictionary<AuditType, bool>>() ?? new Dictionary<AuditType, bool>();
        }

        public static Task SetAuditType(AuditType type, bool enabled)
        {
            return REQ.New("audit", "types", type.ToString()).WithParameter("enabled", enabled.ToString()).PostAsync();
        }

        public static async Task<ReadOnlyArray<string>> GetAuditNodeTypes()
        {
            var nodeTypes = await REQ.New("audit", "node-types").GetAsync<string[]>();
            return new ReadOnlyArray<string>(nodeTypes ?? new string[0]);
        }

        public static Task SetAuditNodeType(string nodeType, bool enabled)
        {
            return REQ.New("audit", "node-types", nodeType).WithParameter("enabled", enabled.ToString()).PostAsync();
        }

        public static async Task<AuditActivity[]> List(UID128[] users, UID128[] nodes, AuditType[] types, DateTimeOffset? from, DateTimeOffset? to, int skip, int take)
        {
            var query = new AuditQuery { Users = users ?? new UID128[0], Nodes = nodes ?? new UID128[0], Types = types ?? new AuditType[0], From = from, To = to, Skip = skip, Take = take };
            // A null answer becomes an empty array.
            return await REQ.New("audit", "list").WithBody(query).PostAsync<AuditActivity[]>() ?? new AuditActivity[0];
        }

        /// <summary>Downloads the audit log entries that match the filter as a file; throws if the download failed.</summary>
        public static async Task Download(UID128[] users, UID128[] nodes, AuditType[] types, DateTimeOffset? from, DateTimeOffset? to)
        {
            var query = new AuditQuery { Users = users ?? new UID128[0], Nodes = nodes ?? new UID128[0], Types = types ?? new AuditType[0], From = from, To = to, Skip = 0, Take = int.MaxValue };
            // TryToDownloadViaPostAsync reports failure by returning false; that is turned into an
            // exception here so that callers awaiting Download see the failure.
            if (!await REQ.New("audit", "download").WithBody(query).TryToDownloadViaPostAsync("audit-log.csv"))
            {
                throw new Exception("The audit log could not be downloaded");
            }
        }
    }
}
