/*
 * Produces the compact card for a node type. A custom renderer definition cached for that type
 * wins; otherwise the card shows the style's title and up to four visible schema fields. The cache
 * is static and shared by all instances, so CacheRenderer and ClearCachedCustomRenderer affect
 * every renderer of that type and ask NodeRenderer to rebuild it. GetLabelFields turns the style's
 * label setting into an ordered list ending with the schema key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Components.NodeRendering;
using Mosaik.Schema;
using Tesserae;
using static Tesserae.UI;

namespace Mosaik.Components
{
    /// <summary>
    /// Renders nodes of one type from its style, or from the custom renderer definition cached for
    /// the type once one was saved.
    /// </summary>
    public class DefaultNodeRenderer : INodeRenderer
    {
        /// <summary>
        /// Keyed by node type and shared across instances; entries leave only through the two
        /// per-type calls below.
        /// </summary>
        private static readonly Dictionary<string, NodeRendererDefinition> _customRenderers = new Dictionary<string, NodeRendererDefinition>();

        private readonly string _nodeType;

        public DefaultNodeRenderer(string nodeType)
        {
            _nodeType = nodeType ?? "";
        }

        public string NodeType => _nodeType;

        public string LabelField => NodeRenderer.GetStyle(_nodeType).LabelField;

        /// <summary>The label fields in order of preference (the style holds them separated by '|').</summary>
        public string[] GetLabelFields()
        {
            // E.g. "Name | Title|" gives Name and Title. With a schema key Id not already listed,
            // the result is Name, Title, Id.
            var fields = (LabelField ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            if (SchemaManager.TryGetNodeSchema(_nodeType, out var schema) && !string.IsNullOrEmpty(schema.Key) && !fields.Contains(schema.Key))
                fields.Add(schema.Key);
            return fields.ToArray();
        }

        public CardContent CompactView(Node node)
        {
            if (TryGetCachedRenderer(_nodeType, out var definition))
                return new NodeRendererDefinitionPreview().CompactView(definition, node);

            var style = NodeRenderer.GetStyle(node?.Type ?? _nodeType);
            var body = VStack().WS();

            if (node != null && SchemaManager.TryGetNodeSchema(node.Type, out var schema))
            {
                // Take(4) runs before the blank-value check, so fewer than four rows show when
                // some of the first four visible fields are empty.
                foreach (var field in (schema.Fields ?? Enumerable.Empty<FieldDefinition>()).Where(f => !f.Hidden).Take(4))
                {
                    string value;
                    try
                    {
                        value = node.GetString(field.Name);
                    }
                    catch
                    {
                        value = null;
                    }
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    body.Add(HStack().Children(TextBlock(field.Name + ":").Secondary().PR(4), TextBlock(value)));
                }
            }

            return new CardContent(Header.CreateDefaultNodeTitle(style, node), body);
        }

        public static void CacheRenderer(string nodeType, NodeRendererDefinition definition)
        {
            if (nodeType == null) return;
            // Passing null removes the entry, the same as ClearCachedCustomRenderer. Either way
            // the type's renderer is recreated.
            if (definition == null) _customRenderers.Remove(nodeType);
            else _customRenderers[nodeType] = definition;
            NodeRenderer.RecreateFor(nodeType);
        }

        public static void ClearCachedCustomRenderer(string nodeType)
        {
            if (nodeType == null) return;
            _customRenderers.Remove(nodeType);
            NodeRenderer.RecreateFor(nodeType);
        }

        internal static bool TryGetCachedRenderer(string nodeType, out NodeRendererDefinition definition)
        {
            definition = null;
            return nodeType != null && _customRenderers.TryGetValue(nodeType, out definition);
        }
    }
}
