using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mosaik.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tesserae;

namespace Mosaik.Components.NodeRendering
{
    /// <summary>Where a display block is shown.</summary>
    public enum RenderingLocationOption
    {
        CompactView,
        SummeryView,
        FullView,
        Header,
        Footer
    }

    /// <summary>
    /// A display block of a node renderer definition. Blocks are stored on the server inside the
    /// definition; NodeRendererItemConverter keeps their concrete type in the JSON.
    /// </summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface INodeRendererItem
    {
        /// <summary>The editing panel of this block (the editors live in ContentEditors).</summary>
        IComponent RenderEditor(SchemaDefinition schema, RenderingLocationOption renderingOn, Action onChange, Action<INodeRendererItem, IComponent> onCustomise)
            => ContentEditors.RenderEditor(this, schema, renderingOn, onChange, onCustomise);

        /// <summary>Whether a block of the given type may be placed inside this one.</summary>
        bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn);

        /// <summary>The blocks this one can be wrapped in, each with a factory that wraps it.</summary>
        IEnumerable<(Type, Func<INodeRendererItem>)> GetWrapperOptions();
    }

    /// <summary>A block that may be shown in the compact (card) view.</summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface ICompactViewItem : INodeRendererItem { }

    /// <summary>A block that may be shown in the header.</summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface IHeaderItem : INodeRendererItem { }

    /// <summary>A block that may be shown in the footer.</summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface IFooterItem : INodeRendererItem { }

    /// <summary>A block that may be the content of a label.</summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface ILabelItem : INodeRendererItem { }

    /// <summary>A block that may be the content of a label in the full view's header area.</summary>
    [JsonConverter(typeof(NodeRendererItemConverter))]
    public interface IHeaderLabelItem : ILabelItem { }

    /// <summary>Common behaviour of the display blocks: which blocks they can hold and be wrapped in.</summary>
    public abstract class NodeRendererItem : INodeRendererItem
    {
        public virtual bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn) => false;

        public virtual IEnumerable<(Type, Func<INodeRendererItem>)> GetWrapperOptions()
        {
            yield return (typeof(BaseContent), () => new BaseContent(this));
            yield return (typeof(LabelAndContent), () => new LabelAndContent { Text = "", Content = this });
            yield return (typeof(SplitViewContent), () => new SplitViewContent { Left = this });
            yield return (typeof(TabsContent), () => new TabsContent { Tabs = new[] { new TabContent { Title = "Tab", Content = this } } });
        }
    }

    /// <summary>A vertical list of blocks.</summary>
    public class BaseContent : NodeRendererItem, ICompactViewItem
    {
        public BaseContent()
        {
            Content = Array.Empty<INodeRendererItem>();
        }

        public BaseContent(INodeRendererItem content)
        {
            Content = content == null ? Array.Empty<INodeRendererItem>() : new[] { content };
        }

        public string Name { get; set; } = "Content";
        public INodeRendererItem[] Content { get; set; }

        public override bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn)
            => renderingOn != RenderingLocationOption.CompactView || typeof(ICompactViewItem).IsAssignableFrom(itemType);
    }

    /// <summary>Two blocks side by side.</summary>
    public class SplitViewContent : NodeRendererItem
    {
        public INodeRendererItem Left { get; set; }
        public INodeRendererItem Right { get; set; }

        public override bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn) => true;
    }

    /// <summary>The rendering of the one neighbour of a given type over a given edge.</summary>
    public class SingleNeighborContent : NodeRendererItem
    {
        public string NeighborType { get; set; } = "";
        public string EdgeType { get; set; } = "";
        public bool KeepHeader { get; set; }
        public bool KeepFooter { get; set; }
    }

    /// <summary>A search over the neighbours of the node.</summary>
    public class NeighborsSearchContent : NodeRendererItem
    {
        public string NeighborType { get; set; } = "";
        public string EdgeType { get; set; } = "";
        public string[] NeighborTypes { get; set; } = Array.Empty<string>();
        public string[] EdgeTypes { get; set; } = Array.Empty<string>();
        public bool ShowFacets { get; set; } = true;
        public bool ShowSearchBox { get; set; } = true;
        public bool SortAlphabetically { get; set; }
    }

    /// <summary>A search for nodes similar to this one.</summary>
    public class SimilarSearchContent : NodeRendererItem
    {
    }

    /// <summary>One tab of a TabsContent.</summary>
    public class TabContent
    {
        public string Title { get; set; } = "";
        public string Icon { get; set; }
        public INodeRendererItem Content { get; set; }
    }

    /// <summary>Blocks shown as tabs.</summary>
    public class TabsContent : NodeRendererItem
    {
        public TabContent[] Tabs { get; set; } = Array.Empty<TabContent>();

        public override bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn) => true;
    }

    /// <summary>The answer of a custom endpoint called with the node.</summary>
    public class EndpointContent : NodeRendererItem
    {
        public enum EndpointReturnType
        {
            Html,
            Text,
            Json,
            GraphView
        }

        public string Name { get; set; } = "Endpoint";
        public string Endpoint { get; set; }
        public EndpointReturnType Type { get; set; }
        public string EndpointTypeViewArguments { get; set; }
    }

    /// <summary>The value of one field of the node.</summary>
    public class FieldContent : NodeRendererItem, ICompactViewItem, IHeaderItem, IFooterItem, IHeaderLabelItem
    {
        public enum DefinitionType
        {
            None,
            String,
            Number,
            Time,
            Bool
        }

        public string FieldName { get; set; }
        public DefinitionType FieldDefinitionType { get; set; }
        public string StringFormat { get; set; } = "";
        public string Suffix { get; set; }
    }

    /// <summary>A graph of the node and its neighbours.</summary>
    public class GraphViewContent : NodeRendererItem
    {
        public bool EnableInteraction { get; set; } = true;
        public int LimitShownNodes { get; set; } = 50;
        public string[] NeighborTypes { get; set; } = Array.Empty<string>();
        public string[] EdgeTypes { get; set; } = Array.Empty<string>();
    }

    /// <summary>A label with a block as its value.</summary>
    public class LabelAndContent : NodeRendererItem, ICompactViewItem, IHeaderItem, IFooterItem
    {
        public string Text { get; set; } = "";
        public INodeRendererItem Content { get; set; }
        public bool IsInline { get; set; } = true;
        public bool IsAlignRight { get; set; }

        public override bool CanContainChildContent(Type itemType, RenderingLocationOption renderingOn)
            => renderingOn == RenderingLocationOption.FullView
                ? typeof(IHeaderLabelItem).IsAssignableFrom(itemType)
                : typeof(ILabelItem).IsAssignableFrom(itemType);
    }

    /// <summary>A link whose address is taken from a field of the node.</summary>
    public class LinkContent : NodeRendererItem, ICompactViewItem, IHeaderItem, IFooterItem, IHeaderLabelItem
    {
        public string Title { get; set; } = "";
        public string FieldName { get; set; }
    }

    /// <summary>Links to the neighbours of a given type over a given edge.</summary>
    public class NeighborsLinks : NodeRendererItem, ICompactViewItem, IFooterItem, ILabelItem
    {
        public string NeighborType { get; set; } = "";
        public string EdgeType { get; set; } = "";
    }

    /// <summary>Fixed text, or a separator line.</summary>
    public class PlainTextContent : NodeRendererItem, ICompactViewItem, IHeaderItem, IFooterItem, IHeaderLabelItem
    {
        public string Text { get; set; } = "";
        public bool IsSeparator { get; set; }
    }

    /// <summary>The extra command links of a node's footer.</summary>
    public class FooterCommands
    {
        public LinkContent[] AdditionalCommands { get; set; } = Array.Empty<LinkContent>();
    }

    /// <summary>Options of the rendering of a node type.</summary>
    public class NodeRendererSettings
    {
        public NodeRendererSettings(bool isLargePreview, string[] userSuggestionsForFields, bool userSuggestionsForAliases)
        {
            IsLargePreview = isLargePreview;
            UserSuggestionsForFields = userSuggestionsForFields ?? Array.Empty<string>();
            UserSuggestionsForAliases = userSuggestionsForAliases;
        }

        public bool IsLargePreview { get; set; }
        public string[] UserSuggestionsForFields { get; set; }
        public bool UserSuggestionsForAliases { get; set; }
    }

    /// <summary>
    /// How the nodes of one type are drawn: the compact card, the full view, its header and footer.
    /// </summary>
    public class NodeRendererDefinition
    {
        public INodeRendererItem ContentCard { get; set; }
        public INodeRendererItem ContentView { get; set; }
        public IHeaderItem[] Header { get; set; } = Array.Empty<IHeaderItem>();
        public IFooterItem[] Footer { get; set; } = Array.Empty<IFooterItem>();
        public FooterCommands FooterCommands { get; set; } = new FooterCommands();
        public NodeRendererSettings NodeRendererSettings { get; set; }

        public static NodeRendererDefinition GetEmpty()
        {
            return new NodeRendererDefinition
            {
                ContentCard = new BaseContent(),
                ContentView = new BaseContent(),
                Header = Array.Empty<IHeaderItem>(),
                Footer = Array.Empty<IFooterItem>(),
                FooterCommands = new FooterCommands(),
                NodeRendererSettings = new NodeRendererSettings(false, Array.Empty<string>(), false)
            };
        }
    }

    /// <summary>The graph explorer reached from an endpoint block.</summary>
    public class GraphExplorerView
    {
        /// <summary>Options of the graph explorer, stored as JSON in EndpointContent.EndpointTypeViewArguments.</summary>
        public class GraphExplorerViewArguments
        {
            public bool EnableInteraction { get; set; } = true;
        }
    }

    /// <summary>
    /// The block types that can be added in the editor, with the title of their add entry and a
    /// factory for a new block.
    /// </summary>
    public static class NodeRendererItemOptions
    {
        public static readonly Dictionary<Type, (string AddEditorTitle, Func<INodeRendererItem> GetAddEditor)> AllItemOptions =
            new Dictionary<Type, (string AddEditorTitle, Func<INodeRendererItem> GetAddEditor)>
            {
                [typeof(BaseContent)] = ("Content list", () => new BaseContent()),
                [typeof(SplitViewContent)] = ("Split view", () => new SplitViewContent()),
                [typeof(SingleNeighborContent)] = ("Single neighbor", () => new SingleNeighborContent()),
                [typeof(NeighborsSearchContent)] = ("Search on neighbors", () => new NeighborsSearchContent()),
                [typeof(SimilarSearchContent)] = ("Similar", () => new SimilarSearchContent()),
                [typeof(TabsContent)] = ("Tabs", () => new TabsContent { Tabs = new[] { new TabContent { Title = "Tab 1" } } }),
                [typeof(EndpointContent)] = ("Endpoint", () => new EndpointContent()),
                [typeof(FieldContent)] = ("Field", () => new FieldContent()),
                [typeof(GraphViewContent)] = ("Graph view", () => new GraphViewContent()),
                [typeof(LabelAndContent)] = ("Label", () => new LabelAndContent()),
                [typeof(LinkContent)] = ("Link", () => new LinkContent()),
                [typeof(NeighborsLinks)] = ("Neighbor links", () => new NeighborsLinks()),
                [typeof(PlainTextContent)] = ("Text", () => new PlainTextContent()),
            };
    }

    /// <summary>
    /// Writes a block with a "$kind" property naming its class, and reads it back into that class,
    /// so definitions keep their block types through the server.
    /// </summary>
    public sealed class NodeRendererItemConverter : JsonConverter
    {
        private const string KindProperty = "$kind";

        private static readonly Dictionary<string, Type> Kinds = NodeRendererItemOptions.AllItemOptions.Keys.ToDictionary(t => t.Name);

        public override bool CanConvert(Type objectType) => typeof(INodeRendererItem).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var obj = new JObject { [KindProperty] = value.GetType().Name };
            foreach (var prop in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var propValue = prop.GetValue(value);
                obj[prop.Name] = propValue == null ? JValue.CreateNull() : JToken.FromObject(propValue, serializer);
            }
            obj.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var obj = JObject.Load(reader);
            var kind = (string)obj[KindProperty];
            Type type = null;
            if (kind != null) Kinds.TryGetValue(kind, out type);
            if (type == null && !objectType.IsAbstract && !objectType.IsInterface) type = objectType;
            if (type == null) return null;

            var item = Activator.CreateInstance(type, nonPublic: true);
            obj.Remove(KindProperty);
            using (var inner = obj.CreateReader())
            {
                serializer.Populate(inner, item);
            }
            return item;
        }
    }
}
