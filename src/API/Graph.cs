/*
 * Client calls for graph-wide settings and facts: counters, per-node-type renderer designs, extra
 * HTML and CSS, cloud service and proxy settings, backups and size estimates. Each getter and
 * setter pair shares one path, with the getter using GET and the setter using POST. Every method
 * returns the task from REQ and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components.NodeRendering;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class Graph
    {
        public static Task<GraphCounters> GetCounters()
        {
            return REQ.New("graph", "counters").GetAsync<GraphCounters>();
        }

        /// <summary>The saved design of a node type, or null when none is saved.</summary>
        public static Task<NodeRendererDefinition> GetNodeRendererDefinition(string nodeType)
        {
            // nodeType is used as the last segment exactly as given.
            return REQ.New("graph", "renderer", nodeType).GetAsync<NodeRendererDefinition>();
        }

        public static Task SetNodeRendererDefinition(string nodeType, NodeRendererDefinition definition)
        {
            return REQ.New("graph", "renderer", nodeType).WithBody(definition).PostAsync();
        }

        public static Task<string> GetExtraHTML()
        {
            return REQ.New("graph", "extra-html").GetAsync<string>();
        }

        public static Task SetExtraHTML(string html)
        {
            // A null html is sent as empty text, so a body is posted in every case; SetExtraCSS
            // does the same.
            return REQ.New("graph", "extra-html").WithStringBody(html ?? "").PostAsync();
        }

        public static Task<string> GetExtraCSS()
        {
            return REQ.New("graph", "extra-css").GetAsync<string>();
        }

        public static Task SetExtraCSS(string css)
        {
            return REQ.New("graph", "extra-css").WithStringBody(css ?? "").PostAsync();
        }

        public static Task<SettingsHolder> GetCloudServicesSettings()
        {
            return REQ.New("graph", "cloud-services").GetAsync<SettingsHolder>();
        }

        public static Task SetCloudServicesSettings(SettingsHolder settings)
        {
            // The whole SettingsHolder is posted as the body; nothing is merged here.
            return REQ.New("graph", "cloud-services").WithBody(settings).PostAsync();
        }

        public static Task<SettingsHolder> GetProxySettings()
        {
            return REQ.New("graph", "proxy").GetAsync<SettingsHolder>();
        }

        public static Task SetProxySettings(SettingsHolder settings)
        {
            return REQ.New("graph", "proxy").WithBody(settings).PostAsync();
        }

        public static async Task<BackupInfo[]> GetBackupInfo()
        {
            // A null answer becomes an empty array, so an empty backup list needs no special case.
            return await REQ.New("graph", "backups").GetAsync<BackupInfo[]>() ?? new BackupInfo[0];
        }

        public static Task RestoreToIndex(int backupIndex)
        {
            // The index travels as its decimal text in the last segment; for example, 0 becomes
            // "0".
            return REQ.New("graph", "backups", "restore", backupIndex.ToString()).PostAsync();
        }

        /// <summary>Estimated bytes per node type (or "!name" for other stores) around the given node type.</summary>
        public static async Task<Dictionary<string, float>> EstimateSizesFor(string nodeType)
        {
            // A null answer becomes an empty dictionary, so a node type with nothing to estimate
            // yields no keys.
            return await REQ.New("graph", "sizes", nodeType).GetAsync<Dictionary<string, float>>() ?? new Dictionary<string, float>();
        }
    }
}
