/*
 * Holds the parts of a node card and assembles them, and draws node renderer definitions as a
 * preview. CardContent keeps header, body, footer and extra commands separate, so callers can
 * change any of them before Merge stacks them into one component. NodeRendererDefinitionPreview
 * walks a definition's item tree recursively through RenderItem and turns each kind of item into a
 * simple component. Its RenderedItemTracker records which components were made for which item, so
 * they can be highlighted later. Each CompactView or ViewAsync call clears the tracker first, so
 * the records only describe the latest preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Schema;
using Tesserae;
using static Tesserae.UI;

namespace Mosaik.Components.NodeRendering
{
    /// <summary>
    /// The title line of a card: what is shown, and what a click on it does.
    /// </summary>
    public class CardHeader
    {
        public CardHeader(IComponent title = null)
        {
            Title = title;
        }

        public IComponent Title { get; set; }
        public Action OnClick { get; set; }
    }

    /// <summary>
    /// The parts of a node card before they are put together: header, body, footer and the extra
    /// command buttons. Merge builds the component.
    /// </summary>
    public class CardContent
    {
        /// <summary>
        /// The parameterless form still creates a CardHeader with a null title, so Header is never
        /// null right after construction; Merge then shows no title but still adds the extra
        /// command buttons.
        /// </summary>
        public CardContent() : this(null) { }

        public CardContent(IComponent header, IComponent body = null, IComponent footer = null)
        {
            Header = new CardHeader(header);
            Body = body;
            Footer = footer;
            // ExtraCommands starts as an empty array rather than null; Merge and WithExtraCommands
            // also treat a null assigned later as empty.
            ExtraCommands = Array.Empty<CommandDefinition>();
        }

        public CardHeader Header { get; set; }
        public IComponent Body { get; set; }
        public IComponent Footer { get; set; }
        public CommandDefinition[] ExtraCommands { get; set; }

        /// <summary>
        /// Appends rather than replaces, and returns the same instance so calls can be chained.
        /// Example: with ExtraCommands [A], WithExtraCommands(B, C) leaves [A, B, C]; a null
        /// argument adds nothing.
        /// </summary>
        public CardContent WithExtraCommands(params CommandDefinition[] commands)
        {
            ExtraCommands = (ExtraCommands ?? Array.Empty<CommandDefinition>()).Concat(commands ?? Array.Empty<CommandDefinition>()).ToArray();
            return this;
        }

        /// <summary>
        /// Builds a full-width vertical stack: first a title row with the title and one button per
        /// extra command, then Body and Footer, each only when set. Nothing is cached, so every
        /// call builds new components from the current properties.
        /// </summary>
        public IComponent Merge()
        {
            var titleRow = HStack().WS().AlignItemsCenter();

            if (Header?.Title != null)
            {
                if (Header.OnClick != null)
                {
                    // Copied into locals so the click handler keeps the delegate and title present
                    // now, even if Header is changed or replaced after Merge.
                    var onClick = Header.OnClick;
                    var title = Header.Title;
                    // The listener is attached to the title's rendered element directly, so the
                    // click works whatever kind of component the title is.
                    title.Render().addEventListener("click", _ => onClick());
                    titleRow.Add(title);
                }
                else
                {
                    titleRow.Add(Header.Title);
                }
            }

            foreach (var command in ExtraCommands ?? Array.Empty<CommandDefinition>())
            {
                // Each button's handler uses its own command; a command with a null OnClick gives
                // a button that does nothing.
                var local = command;
                titleRow.Add(Button(local.Text).SetIcon(local.Icon).OnClick(() => local.OnClick?.Invoke()));
            }

            var card = VStack().WS().Children(titleRow);
            if (Body != null) card.Add(Body);
            if (Footer != null) card.Add(Footer);
            return card;
        }
    }


    /// <summary>
    /// Renders node renderer definitions for a sample node, as the editor's preview. With tracking
    /// on, the component drawn for each block is remembered so the editor can highlight it.
    /// </summary>
    public class NodeRendererDefinitionPreview
    {
        private readonly RenderedItemTracker _tracker;

        /// <summary>
        /// The tracker is always created; with tracking off it ignores Track calls, so
        /// IfTrackingRenderedItems is never null and its Highlight calls find nothing.
        /// </summary>
        private NodeRendererDefinitionPreview(bool tracking)
        {
            _tracker = new RenderedItemTracker(tracking);
        }

        public NodeRendererDefinitionPreview() : this(false) { }

        /// <summary>
        /// The only way to get a preview that records rendered items.
        /// </summary>
        public static NodeRendererDefinitionPreview GetWithRenderedItemTracking() => new NodeRendererDefinitionPreview(true);

        /// <summary>Highlighting of the drawn blocks; does nothing when tracking is off.</summary>
        public RenderedItemTracker IfTrackingRenderedItems => _tracker;

        /// <summary>
        /// Shows the node's default title over the definition's ContentCard; a null definition or a
        /// null ContentCard gives an empty body.
        /// </summary>
        public CardContent CompactView(NodeRendererDefinition definition, Node node)
        {
            _tracker.Clear();
            var style = NodeRenderer.GetStyle(node?.Type);
            return new CardContent(Mosaik.Components.Header.CreateDefaultNodeTitle(style, node),
                RenderItem(definition?.ContentCard, node));
        }

        /// <summary>
        /// Builds a card with three rows: the default title followed by the header items, then the
        /// ContentView, then the footer items followed by the additional footer command links. All
        /// work is synchronous, and the result is wrapped in a completed Task.
        /// </summary>
        public Task<Card> ViewAsync(NodeRendererDefinition definition, Node node, Parameters parameters)
        {
            _tracker.Clear();
            var style = NodeRenderer.GetStyle(node?.Type);

            var stack = VStack().WS();
            var header = HStack().WS().AlignItemsCenter().Children(Mosaik.Components.Header.CreateDefaultNodeTitle(style, node));
            foreach (var item in definition?.Header ?? Array.Empty<IHeaderItem>())
                header.Add(RenderItem(item, node));
            stack.Add(header);
            stack.Add(RenderItem(definition?.ContentView, node));

            var footer = HStack().WS();
            foreach (var item in definition?.Footer ?? Array.Empty<IFooterItem>())
                footer.Add(RenderItem(item, node));
            foreach (var link in definition?.FooterCommands?.AdditionalCommands ?? Array.Empty<LinkContent>())
                footer.Add(RenderItem(link, node));
            stack.Add(footer);

            return Task.FromResult(Card(stack));
        }

        /// <summary>
        /// Items are rendered recursively, and every rendered item, nested ones included, is
        /// tracked after its component is made. Highlighting a container therefore marks its whole
        /// stack, while highlighting a child marks only the child. A null item yields an empty Raw
        /// and is not tracked.
        /// </summary>
        private IComponent RenderItem(INodeRendererItem item, Node node)
        {
            IComponent rendered;
            switch (item)
            {
                case null:
                    return Raw();
                case BaseContent b:
                    rendered = VStack().WS().Children((b.Content ?? Array.Empty<INodeRendererItem>()).Select(c => RenderItem(c, node)).ToArray());
                    break;
                case SplitViewContent s:
                    rendered = HStack().WS().Children(RenderItem(s.Left, node), RenderItem(s.Right, node));
                    break;
                case TabsContent t:
                    {
                        var pivot = Pivot();
                        var index = 0;
                        foreach (var tab in t.Tabs ?? Array.Empty<TabContent>())
                        {
                            var localTab = tab;
                            // Tab ids are numbered in order ("tab0", "tab1", ...). The content is
                            // passed as a function, so a tab's items are rendered and tracked only
                            // when that function is invoked, which can be after the tracker was
                            // last cleared.
                            pivot.Pivot("tab" + index++, TextBlock(localTab.Title ?? ""), () => RenderItem(localTab.Content, node));
                        }
                        rendered = pivot;
                        break;
                    }
                case FieldContent f:
                    {
                        var value = FieldText(node, f.FieldName);
                        // The suffix follows the value after one space: value "12" with suffix
                        // "kg" shows "12 kg".
                        rendered = TextBlock(string.IsNullOrEmpty(f.Suffix) ? value : $"{value} {f.Suffix}");
                        break;
                    }
                case PlainTextContent p:
                    rendered = p.IsSeparator ? (IComponent)HorizontalSeparator(TextBlock(p.Text ?? "")) : TextBlock(p.Text ?? "");
                    break;
                case LabelAndContent l:
                    rendered = Label(l.Text ?? "").SetContent(RenderItem(l.Content, node));
                    break;
                case LinkContent link:
                    // An explicit title wins; without one the link shows the node's value for its
                    // field.
                    rendered = TextBlock(string.IsNullOrEmpty(link.Title) ? FieldText(node, link.FieldName) : link.Title);
                    break;
                case NeighborsLinks n:
                    rendered = TextBlock($"{NodeRenderer.GetDisplayName(n.NeighborType)} ({n.EdgeType})");
                    break;
                case SingleNeighborContent sn:
                    rendered = TextBlock($"{NodeRenderer.GetDisplayName(sn.NeighborType)} ({sn.EdgeType})");
                    break;
                case NeighborsSearchContent ns:
                    rendered = TextBlock($"Search on {ns.NeighborType} ({ns.EdgeType})");
                    break;
                case SimilarSearchContent _:
                    rendered = TextBlock("Similar");
                    break;
                case EndpointContent e:
                    rendered = TextBlock($"{e.Name}: {e.Endpoint}");
                    break;
                case GraphViewContent _:
                    rendered = TextBlock("Graph");
                    break;
                default:
                    // Unknown item kinds show their type name, so they still appear in the
                    // preview.
                    rendered = TextBlock(item.GetType().Name);
                    break;
            }

            _tracker.Track(item, rendered);
            return rendered;
        }

        /// <summary>
        /// Returns an empty string for a null node, an empty field name or a null value, or when
        /// reading the field throws, so rendering never fails on a missing field.
        /// </summary>
        private static string FieldText(Node node, string fieldName)
        {
            if (node == null || string.IsNullOrEmpty(fieldName)) return "";
            try
            {
                return node.GetString(fieldName) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Remembers which component was drawn for which block, and marks it on request.</summary>
        public sealed class RenderedItemTracker
        {
            private readonly bool _enabled;
            /// <summary>
            /// A list per item because the same item object can be rendered more than once in one
            /// preview; lookup uses the item's own equality.
            /// </summary>
            private readonly Dictionary<INodeRendererItem, List<IComponent>> _rendered = new Dictionary<INodeRendererItem, List<IComponent>>();

            internal RenderedItemTracker(bool enabled)
            {
                _enabled = enabled;
            }

            internal void Clear() => _rendered.Clear();

            internal void Track(INodeRendererItem item, IComponent component)
            {
                if (!_enabled || item == null || component == null) return;
                if (!_rendered.TryGetValue(item, out var list)) _rendered[item] = list = new List<IComponent>();
                list.Add(component);
            }

            public void Highlight(INodeRendererItem item)
            {
                if (item == null || !_rendered.TryGetValue(item, out var list)) return;
                // Marks every component recorded for the item by adding a CSS class to its
                // element; RemoveHighlight removes the same class.
                foreach (var c in list) c.Render().classList.add("node-renderer-highlight");
            }

            public void RemoveHighlight(INodeRendererItem item)
            {
                if (item == null || !_rendered.TryGetValue(item, out var list)) return;
                foreach (var c in list) c.Render().classList.remove("node-renderer-highlight");
            }
        }
    }
}
