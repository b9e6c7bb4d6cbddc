/*
 * Builds a form for editing how one schema type is displayed (name, color, icon, label field,
 * search shortcuts and chat fields), prefilled from the style NodeRenderer currently holds for
 * that schema. A local function keeps the icon preview button in step with the icon text and
 * color, and it runs on typing, after a pick in the icon modal and once at build time. A shared
 * validator decides whether Save is enabled: the form must not be invalid and at least one value
 * must differ from the loaded style. Saving stores a new SchemaStyleInfo, reloads the schemas,
 * recreates the renderer for the type, awaits the caller's callback and then shows a message that
 * depends on whether the label field changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using static H5.Core.dom;
using Tesserae;
using Mosaik.Components;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using static TNT.T;
using static Tesserae.Validation;

namespace Mosaik.Settings
{
    internal sealed class SchemaStyleSettings
    {
        /// <summary>
        /// Returns the finished editor as one stack; onSave is awaited only after the new style has
        /// been stored and the renderer for this schema recreated.
        /// </summary>
        public static IComponent CreateStyleEditor(
            bool hasCustomCodeRenderer,
            SchemaDefinition schema,
            Func<Task> onSave
        )
        {
            // This style is read once and acts as the baseline both for prefilling the inputs and
            // for every change comparison in the validation handler and the save handler.
            var currentStyle = NodeRenderer.GetStyle(schema.Name);
            var validator = UI.Validator();

            // A null display name becomes an empty box, and NotEmpty is attached to the shared
            // validator, so a blank name makes the state Invalid and disables Save.
            var displayName = UI.TextBox(currentStyle.DisplayName ?? "")
                .SetPlaceholder(t("Display Name"))
                .Required()
                .Validation(NotEmpty, validator);

            var icon = UI.TextBox(currentStyle.Icon ?? "");
            // The label field is kept as one string that the editor splits on '|'; its Value is
            // compared against the stored LabelField both to enable Save and to choose the message
            // after saving. Whitespace-only text fails validation.
            var labelsField = new StringArrayEditor(
                    currentStyle.LabelField ?? "",
                    '|'
                )
                .SetPlaceholder(t("Field to use as label for this type"))
                .Required()
                .Validation(
                    text => string.IsNullOrWhiteSpace(text) ? t("must not be blank") : null,
                    validator
                );
            // Styles that do not implement the shortcut or chat interfaces give empty arrays, so
            // the set comparisons below always have a non-null baseline.
            var existingShortcuts = (currentStyle as INodeStyleWithShortcuts)?.Shortcuts ?? new string[0];
            var existingChatFields = (currentStyle as INodeStyleWithChat)?.ChatFields ??
                new string[0];
            var shortcutsFields = new StringArrayEditor(
                    existingShortcuts
                )
                .SetPlaceholder(
                    t(
                        "Add words to use as 'shortcuts' during search to filter by this type"
                    )
                );
            // The schema is passed so the dropdown can offer this type's fields, and the existing
            // chat fields start out selected.
            var chatFields = UI.NodeFieldsMultiSelectDropdown(
                schema,
                null,
                existingChatFields
            );

            // When the style has no color, this fixed string is the picker's starting value.
            var color = UI.ColorPicker(
                    Color.FromString(currentStyle.Color ?? "#424242")
                )
                .Width(42.px());
            var randomColorButton = UI.Button("").Compact()
                .Tooltip(t("Click for a random color"))
                .SetIcon(UIcons.Rank_3);
            var iconPreview = UI.Button("")
                .Tooltip(t("Click to change"))
                .Compact()
                .Width(42.px());

            // Sets a random color as hex text and writes it straight into the preview element's
            // CSS color, without going through UpdateIconPreview.
            randomColorButton.OnClick(
                _ =>
                {
                    color.Text = HSLColor.Random().ToHex();
                    iconPreview.Render().style.color = color.Text;
                }
            );

            iconPreview.OnClick(
                _ =>
                {
                    // The modal is declared first so the selection callback below can close it;
                    // UI.Var assigns it through the out parameter.
                    Modal modal;
                    UI.Var(
                            (UI.Modal(t("Select an icon"))
                                .Width(80.vw())
                                .Height(80.vh())),
                            out modal
                        )
                        .Content(
                            new FontAwesomeSelector(
                                (selected) =>
                                {
                                    // Replace removes every "fa-" in the name, so "fa-user" is
                                    // stored as "user". The style prefix is added back by
                                    // FontAwesome.AppendStyle when the preview is drawn.
                                    icon.Text = selected.Replace("fa-", "");
                                    UpdateIconPreview();
                                    modal.Hide();
                                },
                                color.Text
                            )
                        )
                        .Show();
                }
            );

            // Shared by the input handlers and the icon picker, so the preview always shows the
            // current icon text in the current color.
            void UpdateIconPreview()
            {
                iconPreview.SetIcon(
                    FontAwesome.AppendStyle(icon.Text),
                    color.Text
                );
            }

            color.OnInput((_, __) => { UpdateIconPreview(); });
            icon.OnInput((_, __) => { UpdateIconPreview(); });

            // Runs once at build time so the preview shows the loaded icon before any input.
            UpdateIconPreview();

            var saveBtn = UI.Button(t("Save"))
                .SetIcon(UIcons.Floppy_Disk)
                .Primary()
                .OnClickSpinWhile(
                    async () =>
                    {
                        // This is taken before the save, against the loaded snapshot, and picks
                        // the alert or the toast at the end.
                        var labelFieldUpdated = labelsField.Value !=
                            currentStyle.LabelField;

                        var newStyle = new SchemaStyleInfo
                        {
                            Name = schema.Name,
                            DisplayName = displayName.Text,
                            Color = color.Text,
                            Icon = icon.Text,
                            LabelField = labelsField.Value,
                            Shortcuts = shortcutsFields.Values.ToArray(),
                            ChatFields = chatFields.SelectedItems.ToArray()
                        };

                        // Store, reload and renderer recreation are awaited in order, so onSave
                        // runs only after the new style has been applied. If one step throws, the
                        // steps after it are skipped.
                        await SchemaManager.SetNodeStylesAsync(newStyle);
                        await SchemaManager.GetAllSchemasAsync(true);

                        NodeRenderer.RecreateFor(schema.Name);
                        await onSave();

                        // A changed label field gets the longer alert about cached data. Any other
                        // change gets a short toast.
                        if (labelFieldUpdated)
                        {
                            Alert.Success(
                                t("Node Style Saved"),
                                t(
                                    "We noticed you changed the label field for this node. Because we cache information, this change might not reflect on the UI until the cached information expires, or the users clear the Application Local storage on the site."
                                )
                            );
                        }
                        else
                        {
                            UI.Toast().Success(
                                t(
                                    "Node Style updated, you might need to refresh the page for seeing the changes"
                                )
                            );
                        }
                    }
                );

            // Save is enabled only when validation is not Invalid and some value differs from the
            // snapshot. Shortcuts and chat fields are compared as sets, so order and duplicates
            // are ignored: ["a","b"] against ["b","a","a"] counts as unchanged.
            validator.OnValidation(
                validity =>
                {
                    saveBtn.IsEnabled = validity != ValidationState.Invalid &&
                        (displayName.Text != currentStyle.DisplayName ||
                            icon.Text != currentStyle.Icon ||
                            labelsField.Value != currentStyle.LabelField ||
                            !shortcutsFields.Values
                                .ToHashSet()
                                .SetEquals(existingShortcuts.ToHashSet()) ||
                            !chatFields.SelectedItems.ToHashSet().SetEquals(
                                existingChatFields.ToHashSet()
                            ) ||
                            color.Text != currentStyle.Color);
                }
            );

            // A fixed 600px column with one inline label row per setting, and the Save button
            // aligned to the end below the rows.
            return UI.Stack()
                .Width(600.px())
                .P(16)
                .Children(
                    UI.Stack()
                        .WS()
                        .Children(
                            UI.Label(t("Display Name"))
                                .Inline()
                                .AutoWidth()
                                .SetContent(displayName.MaxWidth(466.px())),
                            UI.Label(t("Color"))
                                .Inline()
                                .AutoWidth()
                                .SetContent(
                                    UI.HStack()
                                        .AlignItemsCenter()
                                        .WS()
                                        .Children(
                                            color,
                                            randomColorButton
                                        )
                                ),
                            UI.Label(t("Icon"))
                                .Inline()
                                .AutoWidth()
                                .SetContent(
                                    UI.HStack()
                                        .AlignItemsCenter()
                                        .WS()
                                        .Children(
                                            iconPreview,
                                            icon.Width(100.px())
                                                .MaxWidth(400.px())
                                                .Grow()
                                        )
                                ),
                            UI.Label(t("Label Fields"))
                                .Inline()
                                .AutoWidth()
                                .AlignStart()
                                .SetContent(labelsField),
                            UI.Label(t("Shortcuts"))
                                .Inline()
                                .AutoWidth()
                                .AlignStart()
                                .SetContent(shortcutsFields),
                            UI.Label(t("Chat Fields"))
                                .Inline()
                                .AutoWidth()
                                .AlignStart()
                                .SetContent(chatFields)
                        ),
                    saveBtn.AlignEnd().PT(32)
                );
        }
    }
}
