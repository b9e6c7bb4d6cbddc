using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components;
using Mosaik.Schema;
using UID;

namespace Mosaik
{
    /// <summary>
    /// Gives the style and the renderer of each node type. Styles come from the schemas and styles
    /// that SchemaManager loaded; a type without a saved style gets one made from its name and key.
    /// </summary>
    public static class NodeRenderer
    {
        private static readonly Dictionary<string, INodeStyle> _styles = new Dictionary<string, INodeStyle>();
        private static readonly Dictionary<string, INodeRenderer> _renderers = new Dictionary<string, INodeRenderer>();

        /// <summary>The style of a node type as saved on the server.</summary>
        public sealed class NodeStyle : INodeStyle, INodeStyleWithShortcuts, INodeStyleWithChat
        {
            public string NodeType { get; set; }
            public string DisplayName { get; set; }
            public string Icon { get; set; }
            public string Color { get; set; }
            public string LabelField { get; set; }
            public string[] Shortcuts { get; set; } = Array.Empty<string>();
            public string[] ChatFields { get; set; } = Array.Empty<string>();
        }

        public static INodeStyle GetStyle(string nodeType)
        {
            nodeType ??= "";
            if (_styles.TryGetValue(nodeType, out var style)) return style;

            style = CreateStyle(nodeType);
            // Styles made before the schemas arrived are not kept, so they are made again with the
            // saved values once loading is done.
            if (SchemaManager.IsLoaded) _styles[nodeType] = style;
            return style;
        }

        public static string GetDisplayName(string nodeType) => GetStyle(nodeType).DisplayName;

        public static INodeRenderer GetFor(string nodeType)
        {
            nodeType ??= "";
            if (!_renderers.TryGetValue(nodeType, out var renderer))
            {
                renderer = new DefaultNodeRenderer(nodeType);
                _renderers[nodeType] = renderer;
            }
            return renderer;
        }

        /// <summary>Calls back with the style of the node's type once the node has been read.</summary>
        public static void GetNodeStyle(UID128 uid, Action<INodeStyle> onStyle)
        {
            async Task Run()
            {
                var style = await GetNodeStyleAsync(uid);
                onStyle(style);
            }
            Run().FireAndForget();
        }

        public static async Task<INodeStyle> GetNodeStyleAsync(UID128 uid)
        {
            await SchemaManager.GetAllSchemasAsync();
            var node = await API.Nodes.GetAsync(uid);
            return GetStyle(node?.Type);
        }

        /// <summary>Drops the cached style and renderer of a type, so the next use reads the saved style.</summary>
        public static void RecreateFor(string nodeType)
        {
            if (nodeType == null) return;
            _styles.Remove(nodeType);
            _renderers.Remove(nodeType);
        }

        internal static void ClearCache()
        {
            _styles.Clear();
            _renderers.Clear();
        }

        private static INodeStyle CreateStyle(string nodeType)
        {
            SchemaManager.Styles.TryGetValue(nodeType, out var saved);
            SchemaManager.TryGetNodeSchema(nodeType, out var schema);

            return new NodeStyle
            {
                NodeType = nodeType,
                DisplayName = !string.IsNullOrWhiteSpace(saved?.DisplayName) ? saved.DisplayName : DefaultDisplayName(nodeType),
                Icon = !string.IsNullOrWhiteSpace(saved?.Icon) ? saved.Icon : "circle",
                Color = !string.IsNullOrWhiteSpace(saved?.Color) ? saved.Color : "#5b6b7b",
                LabelField = !string.IsNullOrWhiteSpace(saved?.LabelField) ? saved.LabelField : schema?.Key,
                Shortcuts = saved?.Shortcuts ?? Array.Empty<string>(),
                ChatFields = saved?.ChatFields ?? Array.Empty<string>()
            };
        }

        /// <summary>"_AccessGroup" becomes "Access Group", "PersonName" becomes "Person Name".</summary>
        private static string DefaultDisplayName(string nodeType)
        {
            var name = nodeType.TrimStart('_');
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.Length == 0 ? nodeType : sb.ToString();
        }
    }
}
