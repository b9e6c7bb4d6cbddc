using Mosaik.Components;
using Mosaik.Components.NodeRendering;
using Mosaik.Schema;

namespace Mosaik
{
    /// <summary>
    /// How nodes of one type are shown: their display name, icon, colour and the field used as
    /// their label.
    /// </summary>
    public interface INodeStyle
    {
        string NodeType { get; }
        string DisplayName { get; }
        string Icon { get; }
        string Color { get; }
        string LabelField { get; }
    }

    /// <summary>A style that also lists the words that filter a search by its type.</summary>
    public interface INodeStyleWithShortcuts
    {
        string[] Shortcuts { get; }
    }

    /// <summary>A style that also lists the fields the AI chat reads from its nodes.</summary>
    public interface INodeStyleWithChat
    {
        string[] ChatFields { get; }
    }

    /// <summary>
    /// Renders the nodes of one type.
    /// </summary>
    public interface INodeRenderer
    {
        string LabelField { get; }
        string[] GetLabelFields();
        CardContent CompactView(Node node);
    }
}
