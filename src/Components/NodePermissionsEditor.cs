/*
 * Opens a modal for editing who owns a node. It first fetches the node's current owners. If the
 * node type is public, it shows only an explanatory message. Otherwise it embeds the picker from
 * OwnersSelection, shows that picker's validation message beside the Save button, and writes the
 * chosen owners back through API.Nodes.SetOwners.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using UID;
using static TNT.T;

namespace Mosaik.Components
{
    public static class NodePermissionsEditor
    {
        public static async Task OpenPermissionsModal(Mosaik.Schema.Node node)
        {
            // The style gives the label field used to name the node in the modal title.
            var style = Mosaik.NodeRenderer.GetStyle(node.Type);

            var modal = UI.Modal(
                    UI.TextBlock(t($"Owner(s) for: {Helpers.Labels.Get(node, style.LabelField)}"))
                        .Primary()
                        .SemiBold()
                        .Medium()
                ).Width(80.vw())
                .ShowCloseButton();

            // The owners are awaited before any content is set, and the modal is shown only at the
            // end, so it never appears empty.
            var nodeOwnerDetails = await API.Nodes.GetOwners(node.UID);

            if (nodeOwnerDetails.IsPublicAccessNodeType)
            {
                modal.Content(
                    UI.TextBlock(t("This node type is currently configured to be public. You can change this setting in the Data Hub > Other Settings > Visible to All"))
                );
            }
            else
            {
                // The state observable tracks the toggle and the selected owners, and gives Save
                // the values it sends.
                var (rendered, state) = OwnersSelection.Render(nodeOwnerDetails.Owners);

                var validationMessage = UI.TextBlock("")
                    .Danger();

                // Each state change rewrites the footer message, which becomes empty or null again
                // once the selection is valid.
                state.Observe((newState) => validationMessage.Text = newState.GetMessageIfInvalid());

                modal.Content(rendered).SetFooter(
                    UI.HStack().Children(
                        UI.Button("Save").SetIcon(UIcons.Save).Primary().OnClickSpinWhile(async () =>
                        {
                            // When the state is invalid, Save does nothing and the modal stays
                            // open with the message showing.
                            if (string.IsNullOrWhiteSpace(state.Value.GetMessageIfInvalid()))
                            {
                                // The public flag goes as its own argument, and the owner array
                                // never contains the Public group UID, because OwnersSelection
                                // strips it out.
                                await API.Nodes.SetOwners(node.UID, state.Value.IsPublic, state.Value.Owners.ToArray());

                                modal.Hide();
                            }
                        }),
                        validationMessage.P(8)
                    )
                ).Height(80.vh());
            }

            modal.Show();
        }
    }
}
