using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;

namespace Mosaik
{
    /// <summary>
    /// Keeps the node and edge schemas the server holds, and the styles of the node types.
    /// RefreshSchemasAsync reloads both from the server; the dictionaries are replaced whole, so
    /// readers never see a half-loaded set.
    /// </summary>
    public static class SchemaManager
    {
        /// <summary>The answer of GET schema/all: every node and edge schema.</summary>
        public sealed class AllSchemas
        {
            public SchemaDefinition[] Nodes { get; set; } = Array.Empty<SchemaDefinition>();
            public SchemaDefinition[] Edges { get; set; } = Array.Empty<SchemaDefinition>();
        }

        private static Task<AllSchemas> _loading;
        private static AllSchemas _current;

        public static Dictionary<string, SchemaDefinition> Nodes { get; private set; } = new Dictionary<string, SchemaDefinition>();
        public static Dictionary<string, SchemaDefinition> Edges { get; private set; } = new Dictionary<string, SchemaDefinition>();

        /// <summary>The styles saved on the server, by node type.</summary>
        public static Dictionary<string, SchemaStyleInfo> Styles { get; private set; } = new Dictionary<string, SchemaStyleInfo>();

        public static bool IsLoaded => _current != null;

        /// <summary>Loads the schemas and styles from the server again.</summary>
        public static async Task RefreshSchemasAsync()
        {
            await GetAllSchemasAsync(true);
        }

        /// <summary>
        /// The schemas as last loaded; the first call (or forceRefresh) loads them from the server.
        /// Concurrent callers share one request.
        /// </summary>
        public static Task<AllSchemas> GetAllSchemasAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && _current != null) return Task.FromResult(_current);
            if (!forceRefresh && _loading != null) return _loading;

            var loading = LoadAsync();
            _loading = loading;
            return loading;
        }

        private static async Task<AllSchemas> LoadAsync()
        {
            try
            {
                var all = await REQ.New("schema", "all").GetAsync<AllSchemas>() ?? new AllSchemas();
                var styles = await REQ.New("schema", "styles").GetAsync<SchemaStyleInfo[]>() ?? Array.Empty<SchemaStyleInfo>();

                all.Nodes = (all.Nodes ?? Array.Empty<SchemaDefinition>()).Where(s => s != null && !string.IsNullOrEmpty(s.Name)).ToArray();
                all.Edges = (all.Edges ?? Array.Empty<SchemaDefinition>()).Where(s => s != null && !string.IsNullOrEmpty(s.Name)).ToArray();

                Nodes = all.Nodes.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last());
                Edges = all.Edges.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last());
                Styles = styles.Where(s => s != null && !string.IsNullOrEmpty(s.Name)).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last());

                _current = all;
                NodeRenderer.ClearCache();
                return all;
            }
            finally
            {
                _loading = null;
            }
        }

        public static bool TryGetNodeSchema(string nodeType, out SchemaDefinition schema)
        {
            schema = null;
            return nodeType != null && Nodes.TryGetValue(nodeType, out schema);
        }

        /// <summary>
        /// Every (node type, field) pair whose field holds text. The key field is included unless
        /// onlyNonKey is set; internal types (names starting with "_") only when includeInternal is set.
        /// </summary>
        public static IEnumerable<(string NodeType, string FieldName)> GetNodeTypesAndStringFields(bool includeInternal, bool includeKey)
        {
            foreach (var schema in Nodes.Values.OrderBy(s => s.Name))
            {
                if (!includeInternal && (schema.IsInternal || schema.Name.StartsWith("_"))) continue;

                foreach (var field in schema.Fields ?? Enumerable.Empty<FieldDefinition>())
                {
                    if (field == null || string.IsNullOrEmpty(field.Name)) continue;
                    if (!includeKey && field.Name == schema.Key) continue;
                    if (!IsStringField(field)) continue;
                    yield return (schema.Name, field.Name);
                }
            }
        }

        private static bool IsStringField(FieldDefinition field)
        {
            var type = (field.Type ?? "").Trim();
            return type.Length == 0
                || type.Equals("string", StringComparison.OrdinalIgnoreCase)
                || type.Equals("System.String", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Saves the style of one node type on the server and keeps it locally.</summary>
        public static async Task SetNodeStylesAsync(SchemaStyleInfo style)
        {
            if (style == null) throw new ArgumentNullException(nameof(style));
            await REQ.New("schema", "styles").WithBody(style).PutAsync();

            Styles = new Dictionary<string, SchemaStyleInfo>(Styles)
            {
                [style.Name] = style
            };
            NodeRenderer.RecreateFor(style.Name);
        }
    }
}
