/*
 * Chooses the style-settings view for a schema from the first route segment and returns a section
 * title through the out parameter. A schema counts as having a node renderer when the lookup
 * returns anything but the default renderer. That flag is cleared again if a customized renderer
 * is registered for the schema. While the flag is set, the rendering and unknown routes show a
 * message that the renderer is overridden in code. The config route always shows the style editor.
 */
using System;
using System.Linq;
using Mosaik;
using Mosaik.API;
using Mosaik.Schema;
using Mosaik.Settings;
using Tesserae;
using TNT;

namespace Mosaik.Components.Data
{
    static class DataViewStyleSettings 
    {
        public static IComponent Show(string[] parts, SchemaDefinition schema, out string sectionName)
        {
            bool hasNodeRenderer = !(NodeRenderer.GetFor(schema.Name) is DefaultNodeRenderer);
            if (FrontEnd.Components.Nodes.CustomRendererHelper.HasCustomizedRenderer(schema.Name))
            {
                hasNodeRenderer = false;
            }

            // First() throws on an empty array, so callers must pass at least one route segment.
            switch (parts.First())
            {
                case "config":
                    sectionName = T.t("Styling");
                    return UI.CenteredCardWithBackground(
                        SchemaStyleSettings.CreateStyleEditor(hasNodeRenderer, schema, 
                            async () =>
                            {
                                // The schemas are fetched again before the current URL is
                                // navigated to, so the rebuilt page uses the updated schema
                                // definitions.
                                await SchemaManager.GetAllSchemasAsync(true);
                                Router.Navigate(H5.Core.dom.window.location.href, true);
                            }
                        ).MinWidth(50.vw())
                    );

                case "rendering":
                    sectionName = T.t("Node Render Editor");
                    return hasNodeRenderer
                        ? CreateRendereCustomizedMessage()
                        : new NodeRenderingEditor(schema);

                default:
                    sectionName = T.t("Unknown Style Route");
                    return hasNodeRenderer
                        ? CreateRendereCustomizedMessage()
                        : UI.BackgroundArea(
                                    UI.Card(
                                        UI.TextBlock(T.t($"Unknown option: {parts.First()}")).Danger()
                                    ).P(32)
                            ).S();
            }
        }

        internal static IComponent CreateRendereCustomizedMessage()
        {
            return UI.BackgroundArea(
                        UI.Card(
                            UI.TextBlock(T.t($"This node type renderer is overriden by a custom UI component. To change it, just change the code on the respective {nameof(INodeRenderer)} of your UI project.")).TextCenter()
                        ).P(32)
                    ).S();
        }
    }
}
