using System;
using System.Linq;
using Mosaik.Components.NodeRendering;
using Tesserae;
using UID;
using static Tesserae.UI;

namespace Mosaik.Components.Nodes
{
    /// <summary>Renders disallowed abbreviations.</summary>
    public static class _AbbreviationRenderer
    {
        /// <summary>"ETA, E.T.A. → estimated time of arrival".</summary>
        public static IComponent CreateTitle(ReadOnlyArray<string> abbreviatedAs, string description)
        {
            var abbreviations = string.Join(", ", (abbreviatedAs ?? new ReadOnlyArray<string>(Array.Empty<string>())).Where(a => !string.IsNullOrWhiteSpace(a)));
            return HStack().AlignItemsCenter().Children(
                TextBlock(abbreviations).SemiBold(),
                TextBlock("→").PL(8).PR(8),
                TextBlock(description ?? ""));
        }
    }

    /// <summary>Access groups: the fixed Public group that gives everyone access.</summary>
    public static class _AccessGroupRenderer
    {
        /// <summary>The UID of the Public access group.</summary>
        public static UID128 Public { get; } = new UID128("PublicAccessGroup00001");
    }
}

namespace Mosaik.FrontEnd.Components.Nodes
{
    /// <summary>
    /// Rules about the customised node renderers that some built-in node types carry. The admin
    /// front end ships none, so every node type can be edited freely.
    /// </summary>
    public static class CustomRendererHelper
    {
        /// <summary>The built-in definition of a node type, or null when it has none.</summary>
        public static NodeRendererDefinition GetEmpty(string nodeType) => null;

        public static bool HasCustomizedRenderer(string nodeType) => false;

        public static bool ShouldAllowEdit(string nodeType, object item, int index) => true;

        public static bool ShouldShowSettingsPivot(string nodeType) => true;

        /// <summary>Fills what a definition loaded from the server may miss, so the editor can bind to it.</summary>
        public static void Validate(string nodeType, NodeRendererDefinition definition)
        {
            if (definition == null) return;
            definition.Header ??= Array.Empty<IHeaderItem>();
            definition.Footer ??= Array.Empty<IFooterItem>();
            definition.FooterCommands ??= new FooterCommands();
            definition.FooterCommands.AdditionalCommands ??= Array.Empty<LinkContent>();
            definition.ContentCard ??= new BaseContent();
            definition.ContentView ??= new BaseContent();
        }
    }
}
