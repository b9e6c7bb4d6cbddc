using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Schema;
using Tesserae;
using static Tesserae.UI;

namespace Mosaik.Components
{
    /// <summary>
    /// A command shown as a button on a card: its text, keyboard shortcut, icon and action.
    /// </summary>
    public class CommandDefinition
    {
        public CommandDefinition(string text, string shortcut, UIcons icon, Action onClick)
        {
            Text = text;
            Shortcut = shortcut;
            Icon = icon;
            OnClick = onClick;
        }

        public string Text { get; }
        public string Shortcut { get; }
        public UIcons Icon { get; }
        public Action OnClick { get; }
    }

    /// <summary>Builds the title line of node cards.</summary>
    public static class Header
    {
        /// <summary>The node's label (from the style's label field, else its UID).</summary>
        public static IComponent CreateDefaultNodeTitle(INodeStyle style, Node node)
        {
            var label = NodeLabels.Of(node, style);

            return HStack().AlignItemsCenter().Children(
                TextBlock(label).SemiBold(),
                TextBlock(style?.DisplayName ?? node?.Type ?? "").Secondary().PL(8));
        }
    }

    /// <summary>The text shown for a node.</summary>
    internal static class NodeLabels
    {
        /// <summary>The first non-empty of: the style's label fields, the schema key, Name/Title/Email/Label, the UID.</summary>
        public static string Of(Node node, INodeStyle style = null)
        {
            if (node == null) return "";
            style ??= NodeRenderer.GetStyle(node.Type);

            var candidates = (style?.LabelField ?? "").Split('|').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            if (SchemaManager.TryGetNodeSchema(node.Type, out var schema) && !string.IsNullOrEmpty(schema.Key)) candidates.Add(schema.Key);
            candidates.AddRange(new[] { "Name", "Title", "Email", "Label", "Key" });

            foreach (var field in candidates)
            {
                string value = null;
                try
                {
                    value = node.GetString(field);
                }
                catch
                {
                    value = null;
                }
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            return node.UID?.ToString() ?? "";
        }
    }

    /// <summary>Builds route addresses.</summary>
    public static class DefaultRoutes
    {
        /// <summary>"#/admin/shell" with {tab: query} becomes "#/admin/shell?tab=query" (values URL-encoded).</summary>
        public static string WithQueryParams(string route, Dictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0) return route;
            var query = string.Join("&", parameters.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            return route + (route.Contains("?") ? "&" : "?") + query;
        }
    }

    /// <summary>Graph drawing helpers of the code view (nothing of it is used by the admin pages).</summary>
    public static class GraphCircles
    {
    }

    /// <summary>Query editing helpers of the code view (nothing of it is used by the admin pages).</summary>
    public static class QueryControl
    {
    }

    /// <summary>The language of a code editor.</summary>
    public enum CodeLanguage
    {
        CSharp,
        Json
    }

    /// <summary>When a review action is offered in an actionable search area.</summary>
    public enum ShowActionOn
    {
        Always,
        SingleSelect,
        MultiSelect,
        SingleSelectDescendant,
        MultiSelectDescendant
    }
}
