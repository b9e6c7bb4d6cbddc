using System;
using System.Linq;
using System.Threading.Tasks;
using H5;
using static H5.Core.dom;

namespace Mosaik.Helpers
{
    public static partial class JS
    {
        /// <summary>
        /// Wrappers of the force-graph library (imported with using static Mosaik.Helpers.JS.ForceGraph,
        /// since JS is a class).
        /// </summary>
        public static class ForceGraph
        {
            /// <summary>
            /// A node of a force graph. id names the node; fx, fy and fz pin its position; marker
            /// holds the object drawn for it once the graph has rendered it.
            /// </summary>
            public class INode
            {
                public int id;
                public float fx;
                public float fy;
                public float fz;
                public object marker;
            }

            /// <summary>A link of a force graph; subclasses add their own data.</summary>
            public class ILink
            {
            }

            /// <summary>The camera controls of a 3D graph.</summary>
            public enum ControlType
            {
                TRACKBALL_CONTROLS,
                ORBIT_CONTROLS,
                FLY_CONTROLS
            }

            /// <summary>
            /// Builds the drawn objects (three.js materials) for nodes. Without a 3D library loaded
            /// these are plain descriptions of what would be drawn.
            /// </summary>
            public static class RendererHelper
            {
                public static object BasicMaterial(string color, float opacity)
                {
                    return new Material { color = color, opacity = opacity, transparent = opacity < 1 };
                }

                public static object Flat(INode node, string color, float opacity)
                {
                    var material = BasicMaterial(color, opacity);
                    if (node != null) node.marker = material;
                    return material;
                }

                [ObjectLiteral]
                public sealed class Material
                {
                    public string color;
                    public float opacity;
                    public bool transparent;
                }
            }

            public static class Graph3D
            {
                /// <summary>
                /// A 3D force graph drawn into a container element. It keeps the data and the
                /// callbacks it is given; the drawing itself is done by the 3d-force-graph library
                /// when it is present.
                /// </summary>
                public class ForceGraph3D<TNode, TLink> where TNode : INode where TLink : ILink
                {
                    private Func<TNode, bool> _visibility = _ => true;

                    private ForceGraph3D(HTMLElement container, ControlType controlType)
                    {
                        Container = container;
                        ControlType = controlType;
                        Nodes = Array.Empty<TNode>();
                        Links = Array.Empty<TLink>();
                    }

                    public HTMLElement Container { get; }
                    public ControlType ControlType { get; }
                    public bool EnableNodeDrag { get; set; } = true;
                    public string BackgroundColor { get; set; }
                    public bool SimulationEnabled { get; private set; } = true;
                    public TNode[] Nodes { get; private set; }
                    public TLink[] Links { get; private set; }
                    public Func<TNode, object> Label { get; private set; }
                    public Func<TNode, object> ThreeObject { get; private set; }
                    public Action<TNode> NodeClick { get; private set; }
                    public Action<TNode, TNode> NodeHover { get; private set; }

                    public static Task<ForceGraph3D<TNode, TLink>> NewAsync(HTMLElement container, ControlType controlType)
                    {
                        return Task.FromResult(new ForceGraph3D<TNode, TLink>(container, controlType));
                    }

                    public void DisableSimulation() => SimulationEnabled = false;

                    public void NodeLabel(Func<TNode, object> label) => Label = label;

                    public void NodeThreeObject(Func<TNode, object> threeObject) => ThreeObject = threeObject;

                    public void NodeVisibility(Func<TNode, bool> visibility) => _visibility = visibility ?? (_ => true);

                    public void OnNodeClick(Action<TNode> onClick) => NodeClick = onClick;

                    public void OnNodeHover(Action<TNode, TNode> onHover) => NodeHover = onHover;

                    public bool IsVisible(TNode node) => _visibility(node);

                    public void SetData(TNode[] nodes, TLink[] links)
                    {
                        Nodes = nodes ?? Array.Empty<TNode>();
                        Links = links ?? Array.Empty<TLink>();
                        if (ThreeObject != null)
                        {
                            foreach (var node in Nodes) ThreeObject(node);
                        }
                    }
                }
            }
        }
    }
}
