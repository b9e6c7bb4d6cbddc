/*
 * Client calls for indexes: listing them by type, reading default and current settings, creating,
 * deleting, clearing, trimming, recreating and training them, reading status, and pausing or
 * resuming indexing. Calls about one index put its UID64 as text in the path and send the node
 * type as a nodeType parameter, with null sent as empty text. TrainIndex is the only method with
 * more than one step: it posts the training request, then replays the report's messages and
 * history through the callbacks in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;
using static H5.Core.dom;

namespace Mosaik.API
{
    public static class Indexes
    {
        /// <summary>An index that can serve similarity queries for a node type.</summary>
        public sealed class SimilarityIndexDescription
        {
            /// <summary>
            /// UID64, unlike the UID128 used elsewhere, matching the indexUID arguments below.
            /// </summary>
            public UID64 UID { get; set; }
            public string Description { get; set; }
        }

        /// <summary>What a training run reported: its status lines and the loss history.</summary>
        public sealed class TrainingReport
        {
            public string[] Messages { get; set; }
            public TrainingHistory[] History { get; set; }
        }

        public static async Task<ReadOnlyArray<IndexInfo>> OfType(IndexTypes type)
        {
            // The type enum goes in the path by its ToString name; a null answer becomes an empty
            // ReadOnlyArray.
            var indexes = await REQ.New("indexes", "of-type", type.ToString()).GetAsync<IndexInfo[]>();
            return new ReadOnlyArray<IndexInfo>(indexes ?? new IndexInfo[0]);
        }

        public static Task<SettingsHolder> DefaultSettingsForType(IndexTypes type)
        {
            return REQ.New("indexes", "default-settings", type.ToString()).GetAsync<SettingsHolder>();
        }

        public static Task CreateIndex(IndexTypes type, string nodeType, SettingsHolder settings)
        {
            // The settings go in the body and the node type as a parameter, so type, target and
            // settings travel separately.
            return REQ.New("indexes", "create", type.ToString()).WithParameter("nodeType", nodeType ?? "").WithBody(settings).PostAsync();
        }

        public static Task<SettingsHolder> GetSettings(string nodeType, UID64 indexUID)
        {
            return REQ.New("indexes", "settings", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").GetAsync<SettingsHolder>();
        }

        public static Task SetSettings(string nodeType, UID64 indexUID, SettingsHolder settings)
        {
            return REQ.New("indexes", "settings", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").WithBody(settings).PostAsync();
        }

        public static Task DeleteIndex(string nodeType, UID64 indexUID)
        {
            // Delete uses the bare index path with DELETE, not a verb segment like clear or trim.
            return REQ.New("indexes", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").DeleteAsync();
        }

        public static Task ClearIndex(string nodeType, UID64 indexUID)
        {
            return REQ.New("indexes", "clear", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").PostAsync();
        }

        public static Task TrimIndex(string nodeType, UID64 indexUID)
        {
            return REQ.New("indexes", "trim", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").PostAsync();
        }

        public static Task RecreateIndex(string nodeType, UID64 indexUID)
        {
            return REQ.New("indexes", "recreate", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").PostAsync();
        }

        /// <summary>Trains the index and waits until training ends; the status lines and loss history it reports are handed on.</summary>
        public static async Task TrainIndex(UID64 indexUID, HTMLElement progressElement, Action<TrainingHistory> onHistory, Action<string> statusFunc)
        {
            // Reported before the request is sent, so this first status shows while training runs.
            statusFunc?.Invoke("Training started");
            var report = await REQ.New("indexes", "train", indexUID.ToString())
                                  .WithoutProgressBar()
                                  .PostAsync<TrainingReport>();

            // All messages are handed on before any history entry, and both only after the POST
            // completes; a null report or a null array hands on nothing.
            foreach (var message in report?.Messages ?? new string[0])
            {
                statusFunc?.Invoke(message);
            }

            foreach (var history in report?.History ?? new TrainingHistory[0])
            {
                onHistory?.Invoke(history);
            }
        }

        public static Task<IndexesStatus> GetStatusAsync()
        {
            // The three status overloads all skip the progress bar; they differ only in path and
            // result type.
            return REQ.New("indexes", "status").WithoutProgressBar().GetAsync<IndexesStatus>();
        }

        public static Task<IndexesStatus> GetStatusAsync(IndexTypes type)
        {
            return REQ.New("indexes", "status", "of-type", type.ToString()).WithoutProgressBar().GetAsync<IndexesStatus>();
        }

        public static Task<IndexStatus> GetStatusAsync(string nodeType, UID64 indexUID)
        {
            return REQ.New("indexes", "status", indexUID.ToString()).WithParameter("nodeType", nodeType ?? "").WithoutProgressBar().GetAsync<IndexStatus>();
        }

        public static Task PauseIndexing()
        {
            // Pause and resume act on all indexing, with no index or type named.
            return REQ.New("indexes", "pause").PostAsync();
        }

        public static Task ResumeIndexing()
        {
            return REQ.New("indexes", "resume").PostAsync();
        }

        public static async Task<IEnumerable<SimilarityIndexDescription>> AvailableSimilarityIndicesFor(string nodeType)
        {
            var indexes = await REQ.New("indexes", "similarity", nodeType).GetAsync<SimilarityIndexDescription[]>();
            // A null answer becomes an empty array, returned as IEnumerable.
            return indexes ?? new SimilarityIndexDescription[0];
        }
    }
}
