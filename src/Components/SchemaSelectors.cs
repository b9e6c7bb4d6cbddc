/*
 * Opens modals that let the user pick node types, or fields of node types, from the server's
 * schema and hands the picked ones to a callback; also a modal that uploads a workspace source
 * image. The public methods start the async builders without waiting, so they return before the
 * modal appears. Both builders fetch all schemas, skip internal ones, sort by display name and
 * pair each row with a Toggle. They then call ShowModal, whose Save reads the toggles when it is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using static H5.Core.dom;
using static Tesserae.UI;

namespace Mosaik.Settings
{
    /// <summary>
    /// Modals that list the server's node types (or their fields) with a toggle each, and hand the
    /// ones switched on to a callback.
    /// </summary>
    public static class SchemaSelectors
    {
        /// <summary>
        /// Lists the node types that exclude does not filter out; on Save the types switched on are
        /// passed to result.
        /// </summary>
        public static void ShowForNodes(Func<SchemaDefinition, bool> exclude, string message, string yesMessage, string noMessage, Func<SchemaDefinition[], Task> result)
        {
            // Returns at once; the schema fetch and the modal run in the background.
            ShowAsync(exclude, message, yesMessage, noMessage, result).FireAndForget();
        }

        /// <summary>
        /// Lists the fields of every node type that predicate (or findFilter) does not filter out;
        /// on Save the (type, field) pairs switched on are passed to result (or final).
        /// </summary>
        public static void ShowForNodeFields(
            Func<SchemaDefinition, FieldDefinition, bool> predicate = null,
            string message = null,
            string yesMessage = null,
            string noMessage = null,
            Func<SchemaDefinition, FieldDefinition, bool> findFilter = null,
            Func<(SchemaDefinition, FieldDefinition)[], Task> result = null,
            Func<(SchemaDefinition, FieldDefinition)[], Task> final = null)
        {
            // predicate takes precedence over findFilter, and result over final; the chosen filter
            // removes a (type, field) pair when it returns true.
            ShowFieldsAsync(predicate ?? findFilter, message, yesMessage, noMessage, result ?? final).FireAndForget();
        }

        private static async Task ShowAsync(Func<SchemaDefinition, bool> exclude, string message, string yesMessage, string noMessage, Func<SchemaDefinition[], Task> result)
        {
            var all = await SchemaManager.GetAllSchemasAsync();
            // exclude returning true hides a type; a null exclude keeps all non-internal types.
            var schemas = all.Nodes
                .Where(s => !s.IsInternal && (exclude == null || !exclude(s)))
                .OrderBy(s => NodeRenderer.GetDisplayName(s.Name))
                .ToArray();

            var toggles = new List<(SchemaDefinition Schema, Toggle Toggle)>();
            var list = VStack().WS();

            foreach (var schema in schemas)
            {
                var toggle = Toggle(yesMessage ?? "", noMessage ?? "");
                toggles.Add((schema, toggle));
                list.Add(HStack().WS().AlignItemsCenter().Children(
                    TextBlock(NodeRenderer.GetDisplayName(schema.Name)).SemiBold().Grow(1),
                    toggle));
            }

            // With no types left the modal shows a message instead of the list, and Save then
            // passes an empty array.
            ShowModal(message, list, schemas.Length == 0, async () =>
            {
                // Read only when Save is clicked, so the callback gets the toggles' states at that
                // moment, in display-name order.
                var selected = toggles.Where(t => t.Toggle.IsChecked).Select(t => t.Schema).ToArray();
                if (result != null) await result(selected);
            });
        }

        private static async Task ShowFieldsAsync(Func<SchemaDefinition, FieldDefinition, bool> exclude, string message, string yesMessage, string noMessage, Func<(SchemaDefinition, FieldDefinition)[], Task> result)
        {
            var all = await SchemaManager.GetAllSchemasAsync();
            var toggles = new List<(SchemaDefinition Schema, FieldDefinition Field, Toggle Toggle)>();
            var list = VStack().WS();

            foreach (var schema in all.Nodes.Where(s => !s.IsInternal).OrderBy(s => NodeRenderer.GetDisplayName(s.Name)))
            {
                // A null Fields collection counts as empty and null entries are skipped; fields
                // are sorted by name within each type.
                var fields = (schema.Fields ?? Enumerable.Empty<FieldDefinition>())
                    .Where(f => f != null && (exclude == null || !exclude(schema, f)))
                    .OrderBy(f => f.Name)
                    .ToArray();

                // Types with no remaining fields get no heading at all.
                if (fields.Length == 0) continue;

                list.Add(TextBlock(NodeRenderer.GetDisplayName(schema.Name)).SemiBold().PT(8));

                foreach (var field in fields)
                {
                    var toggle = Toggle(yesMessage ?? "", noMessage ?? "");
                    toggles.Add((schema, field, toggle));
                    list.Add(HStack().WS().AlignItemsCenter().Children(
                        TextBlock(field.Name).PL(16).Grow(1),
                        toggle));
                }
            }

            // Emptiness is judged by the toggle count: it is true when no field survived the
            // filter in any type.
            ShowModal(message, list, toggles.Count == 0, async () =>
            {
                var selected = toggles.Where(t => t.Toggle.IsChecked).Select(t => (t.Schema, t.Field)).ToArray();
                if (result != null) await result(selected);
            });
        }

        private static void ShowModal(string message, IComponent list, bool isEmpty, Func<Task> onSave)
        {
            // Declared before the handlers so the Save and Cancel lambdas can capture it; they
            // only run after the assignment below.
            Modal modal = null;

            var save = Button("Save").Primary();
            save.OnClickSpinWhile(async () =>
            {
                // The modal closes before the callback is awaited, so onSave runs with the modal
                // already hidden. Cancel and light dismiss close it without calling onSave.
                modal.Hide();
                await onSave();
            });

            var cancel = Button("Cancel").OnClick(() => modal.Hide());

            modal = Modal(TextBlock(message ?? "").SemiBold())
                .Content(isEmpty ? (IComponent)TextBlock("There is nothing left to configure.").Secondary() : list)
                .SetFooterCommands(cancel, save)
                .LightDismiss();

            modal.Show();
        }
    }

    /// <summary>
    /// A modal to upload the image shown for a workspace source. After the upload the callback gets
    /// the address of the stored image.
    /// </summary>
    public class UploadImageFileModalForWorkspaceSourceImage
    {
        private readonly Modal _modal;

        public UploadImageFileModalForWorkspaceSourceImage(string title, string sourceKey, Action<string> onUploaded)
        {
            var selector = FileSelector().SetAccepts("image/*");
            // Disabled until a file is picked; the selection handler enables or disables it as a
            // file is chosen or cleared.
            var upload = Button("Upload").Primary().Disabled();

            selector.OnFileSelected((_, __) => upload.IsEnabled = selector.SelectedFile != null);

            upload.OnClickSpinWhile(async () =>
            {
                var file = selector.SelectedFile;
                if (file == null) return;

                try
                {
                    // Posts the file as a blob with the source key as a parameter; a null key is
                    // sent as an empty string.
                    var url = await REQ.New("ui", "sources-display", "image")
                        .WithParameter("source", sourceKey ?? "")
                        .WithBlob(file)
                        .PostAsync();
                    // Strips whitespace and then surrounding double quotes from the response, so a
                    // body that is a quoted string yields the bare text.
                    url = url?.Trim().Trim('"');
                    _modal.Hide();
                    Toast().Success("Image uploaded");
                    onUploaded?.Invoke(url);
                }
                catch (Exception e)
                {
                    // On failure the modal stays open with an error toast so the user can try
                    // again, and onUploaded is not called.
                    Toast().Error("Upload failed: " + e.Message);
                }
            });

            _modal = Modal(TextBlock(title ?? "").SemiBold())
                .Content(VStack().WS().Children(TextBlock("Select an image file (PNG, JPG or SVG)."), selector))
                .SetFooterCommands(Button("Cancel").OnClick(() => _modal.Hide()), upload)
                .LightDismiss();
        }

        public void Show() => _modal.Show();
    }
}
