/*
 * Builds the tabbed editor for a node renderer definition, in which each tab edits one part of the
 * definition in place and calls onChange after every edit. Render decides which tabs exist. It
 * hides the header, compact view and footer commands when the schema has a customized renderer,
 * and it shows the settings tab only when the helper allows it. The header, footer and
 * footer-command editors rebuild their item lists from the definition arrays after each insert or
 * remove. Two observables seeded from the definition drive the compact and full view editors, and
 * the full-view observable is passed to the settings tab as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using Mosaik.Components.CustomRenderers;
using Mosaik.FrontEnd.Editors;
using Mosaik.Schema;
using Tesserae;
using TNT;
using Mosaik.PublicAPI;
using Mosaik.FrontEnd.Components.Nodes;
using Mosaik.PublicAPI.API.Client.Schema;
using static H5.Core.dom;

namespace Mosaik.Components.NodeRendering
{
    internal static class NodeRendererDefinitionEditor
    {
        /// <summary>
        /// Pivot keys for the tabs that Render adds only conditionally (header, compact view) or
        /// always (full view); the footer and settings tabs use literal keys.
        /// </summary>
        internal static readonly string HeaderViewTabId = "header";
        internal static readonly string CompactViewTabId = "compact-view";
        internal static readonly string FullViewTabId = "full-view";

        /// <summary>
        /// The hover callbacks receive the item whose nested editor the pointer enters or leaves.
        /// Each tab body is supplied as a lambda, so its editor is created by the pivot rather than
        /// up front.
        /// </summary>
        public static Pivot Render(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, Action<INodeRendererItem> mouseEntered, Action<INodeRendererItem> mouseLeft)
        {
            bool showHeaderPivot = true;
            bool showFooterCommands = true;
            bool showCompactViewPivot = true;
            bool showNodeRendererSettingsPivot = true;

            // With a customized renderer only the footer and full view tabs are certain to appear,
            // and the footer is then shown without its commands block.
            var hasCustomizedRenderer = CustomRendererHelper.HasCustomizedRenderer(schema.Name);
            if (hasCustomizedRenderer)
            {
                showHeaderPivot = showFooterCommands = showCompactViewPivot = false;
                showNodeRendererSettingsPivot = CustomRendererHelper.ShouldShowSettingsPivot(schema.Name);
            }

            var pivot = UI.Pivot();
            // Shared with the tab-creating lambdas, so a tab that is created more than once starts
            // from whatever value was last written to these observables.
            var obsContentCard = new SettableObservable<INodeRendererItem>(definition.ContentCard);
            var obsContentView = new SettableObservable<INodeRendererItem>(definition.ContentView);

            // Passed down to every nested item editor so that hovering an item's editor element
            // reports that item through mouseEntered and mouseLeft.
            void OnCustomise(INodeRendererItem item, IComponent itemRenderedForEditor)
            {
                itemRenderedForEditor.Render().onmouseenter += _ => mouseEntered(item);
                itemRenderedForEditor.Render().onmouseleave += _ => mouseLeft(item);
            }

            if (showHeaderPivot) pivot.Pivot(HeaderViewTabId, UI.PivotTitle(T.t("Header")), () => CreateHeaderEditor(definition, schema, onChange, OnCustomise));
            // always add the footer pivot even if you can't edit it
            pivot.Pivot("footer", UI.PivotTitle(T.t("Footer")), () => CreateFooterEditor(definition, schema, onChange, showFooterCommands, OnCustomise));
            if (showCompactViewPivot) pivot.Pivot(CompactViewTabId, UI.PivotTitle(T.t("Compact View")), () => CreateCompactViewEditor(definition, schema, onChange, obsContentCard, OnCustomise));
            // The customized flag is passed through because the full view then skips its
            // BaseContent wrapping and uses a different editor.
            pivot.Pivot(FullViewTabId, UI.PivotTitle(T.t("Full View")), () => CreateFullViewEditor(definition, schema, onChange, obsContentView, hasCustomizedRenderer, OnCustomise));
            if (showNodeRendererSettingsPivot) pivot.Pivot("node-renderer-settings", UI.PivotTitle(T.t("Settings")), () => CreateNodeRendererSettingsEditor(definition, schema, onChange, obsContentView, OnCustomise));

            return pivot.S();
        }

        /// <summary>
        /// The border and the small title line are added only for a non-blank type. With an empty
        /// string the result is a plain padded full-width stack, which is how the header and footer
        /// editors use it as a container.
        /// </summary>
        public static IComponent EditorBlock(string type, params IComponent[] content)
        {
            var stack = UI.Stack()
                .P(6)
                .WS();

            if (!string.IsNullOrWhiteSpace(type))
            {
                stack.Add(UI.TextBlock(type).Tiny().Primary().SemiBold()
                    .PL(6));
                stack.Render().style.border = "1px solid var(--tss-dark-border-color)";
            }
            foreach (IComponent c in content)
            {
                stack.Add(c);
            }
            return stack;
        }

        /// <summary>
        /// Wraps the block with a delete button that only calls onRemove; the caller must update
        /// the data and rebuild its own list.
        /// </summary>
        public static IComponent RemovableBlock(string type, Action onRemove, params IComponent[] content)
        {
            return EditorBlock(type, content)
                .WrapWithButton(UIcons.Delete, T.t("Remove"), _ => onRemove(), buttonColor: "var(--tss-danger-background-color)");
        }

        /// <summary>
        /// On click, collects every registered item option whose key type can be assigned to T and
        /// sorts them by their add-editor title. Exactly one match adds it at once with no menu.
        /// Otherwise a context menu lists the matches, and with zero matches it has no items. Each
        /// click creates a fresh item through GetAddEditor.
        /// </summary>
        public static Button AddButtonFor<T>(string title, UIcons icon, Action<T> onAdd)
              where T : INodeRendererItem
        {
            return AddButton(title, icon)
                .OnClick((b, __) =>
                {
                    var matchingItemOptions = NodeRendererItemOptions.AllItemOptions
                       .Where(kv => typeof(T).IsAssignableFrom(kv.Key))
                       .OrderBy(kv => kv.Value.AddEditorTitle)
                       .ToArray();

                    if (matchingItemOptions.Length == 1)
                    {
                        // The cast relies on the filter above: the key type is assignable to T,
                        // and the created item is cast as if it were of that type.
                        onAdd((T)matchingItemOptions[0].Value.GetAddEditor());
                        return;
                    }

                    UI.ContextMenu()
                        .Items(matchingItemOptions.Select(t => UI.ContextMenuItem(t.Value.AddEditorTitle)
                            .OnClick((a, ___) => onAdd((T)t.Value.GetAddEditor())))
                            .ToArray())
                        .ShowFor(b);
                });
        }

        /// <summary>
        /// An icon-only compact button; the title appears only as its tooltip.
        /// </summary>
        public static Button AddButton(string title, UIcons icon)
        {
            return UI.Button("")
                .SetIcon(icon, "var(--tss-primary-background-color)", TextSize.Small)
                .Compact()
                .Tooltip(title);
        }

        static IComponent CreateHeaderEditor(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, Action<INodeRendererItem, IComponent> onCustomise)
        {
            // Holds the interleaved add buttons and item editors; the Defer below re-renders the
            // stack whenever this list changes.
            var obsItems = new ObservableList<IComponent>(new IComponent[0]);

            void UpdateHeaderItems()
            {
                obsItems.Clear();
                // The loop runs Length + 1 times so an add button sits before every item and one
                // sits after the last. For two header items the list becomes add(0), item 0,
                // add(1), item 1, add(2); an empty header gives a single add(0).
                for (int i = 0; i <= definition.Header.Length; i++)
                {
                    // Copied so that each lambda captures the index of its own iteration rather
                    // than the shared loop variable.
                    int iLocal = i;

                    obsItems.Add(AddButtonFor<IHeaderItem>(T.t("Add new content"), UIcons.Plus, newItem =>
                    {
                        // Inserting at iLocal puts the new item before the item that follows this
                        // button, or at the end for the last button. The whole list is then
                        // rebuilt, because every later index has shifted.
                        definition.Header = definition.Header.InsertAt(iLocal, newItem);
                        UpdateHeaderItems();
                        onChange();
                    }));

                    if (i < definition.Header.Length)
                    {
                        obsItems.Add(RemovableBlock("",
                            () =>
                            {
                                definition.Header = definition.Header.Remove(definition.Header[iLocal]);
                                UpdateHeaderItems();
                                onChange();
                            },
                            definition.Header[i].RenderEditorForNestedItem(
                                schema,
                                RenderingLocationOption.Header,
                                onChange,
                                onCustomise,
                                null,
                                replacedWith =>
                                {
                                    // A replacement writes into the same array slot and does not
                                    // rebuild the list, so the other editors keep their current
                                    // state.
                                    definition.Header[iLocal] = replacedWith;
                                    onChange();
                                })
                        ));
                    }
                }
            }

            UpdateHeaderItems();

            return EditorBlock("", UI.Defer(obsItems, items => UI.Stack().WS().Children(items).AsTask()).WS());
        }

        static IComponent CreateFooterEditor(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, bool showFooterCommands, Action<INodeRendererItem, IComponent> onCustomise)
        {
            var obsItems = new ObservableList<IComponent>(new IComponent[0]);

            void UpdateFooterItems()
            {
                obsItems.Clear();
                // Same layout as the header editor: Length + 1 add buttons interleaved with the
                // footer items.
                for (int i = 0; i <= definition.Footer.Length; i++)
                {
                    var iLocal = i;

                    obsItems.Add(AddButtonFor<IFooterItem>(T.t("Add new content"), UIcons.Plus, newItem =>
                    {
                        definition.Footer = definition.Footer.InsertAt(iLocal, newItem);
                        UpdateFooterItems();
                        onChange();
                    }));

                    if (i < definition.Footer.Length)
                    {
                        obsItems.Add(RemovableBlock("",
                            () =>
                            {
                                definition.Footer = definition.Footer.Remove(definition.Footer[iLocal]);
                                UpdateFooterItems();
                                onChange();
                            },
                            definition.Footer[i].RenderEditorForNestedItem(
                                schema,
                                RenderingLocationOption.Footer,
                                onChange,
                                onCustomise,
                                null,
                                replacedWith =>
                                {
                                    definition.Footer[iLocal] = replacedWith;
                                    onChange();
                                })
                        ));
                    }
                }

                // The commands block is appended after the last add button, so it always ends the
                // footer tab when it is shown.
                if (showFooterCommands)
                {
                    obsItems.Add(RenderFooterCommands(definition.FooterCommands, schema, onChange, onCustomise));
                }
            }

            UpdateFooterItems();

            return EditorBlock("", UI.Defer(obsItems, items => UI.Stack().WS().Children(items).AsTask()).WS());
        }

        static IComponent RenderFooterCommands(FooterCommands footerCommands, SchemaDefinition schema, Action onChange, Action<INodeRendererItem, IComponent> onCustomise)
        {
            var observableListOfAdditionalFooterCommands = new ObservableList<IComponent>(new IComponent[0]);

            void ObservableListOfAdditionalFooterCommandsUpdate()
            {
                observableListOfAdditionalFooterCommands.Clear();
                // The first add-link button is always present. With a null or empty command array
                // it is the only entry, and it inserts at index 0.
                AddNewLinkButtonAt(0);
                if (footerCommands.AdditionalCommands != null && footerCommands.AdditionalCommands.Any())
                {
                    // For commands [x, y] the list becomes add(0), x, y, add(2). Unlike the
                    // header, there is no add button between existing commands.
                    for (var i = 0; i < footerCommands.AdditionalCommands.Length; i++)
                    {
                        var iLocal = i;
                        observableListOfAdditionalFooterCommands.Add(RemovableBlock("",
                            () =>
                            {
                                // Removal reassigns the array and rebuilds the whole list so that
                                // the captured indices match the new positions.
                                footerCommands.AdditionalCommands = footerCommands.AdditionalCommands.Remove(footerCommands.AdditionalCommands[iLocal]);
                                ObservableListOfAdditionalFooterCommandsUpdate();
                                onChange();
                            },
                            footerCommands.AdditionalCommands[iLocal].RenderEditorForNestedItem(
                                schema,
                                RenderingLocationOption.Footer,
                                onChange,
                                onCustomise,
                                null,
                                replacedWith =>
                                {
                                    // Replaces in place without a rebuild, matching the header and
                                    // footer behaviour.
                                    footerCommands.AdditionalCommands[iLocal] = replacedWith;
                                    onChange();
                                })
                        ));
                    }

                    AddNewLinkButtonAt(footerCommands.AdditionalCommands.Length);
                }
            }

            void AddNewLinkButtonAt(int additionalCommandsIndexToInsertAt)
            {
                observableListOfAdditionalFooterCommands.Add(AddButtonFor<LinkContent>(T.t("Add new link"), UIcons.Plus, newLink =>
                {
                    footerCommands.AdditionalCommands = footerCommands.AdditionalCommands.InsertAt(additionalCommandsIndexToInsertAt, newLink);
                    ObservableListOfAdditionalFooterCommandsUpdate();
                    onChange();
                }));
            }

            ObservableListOfAdditionalFooterCommandsUpdate();
            return EditorBlock(
                 T.t("Footer Commands"),
                 EditorBlock(
                     T.t("Links"),
                     UI.Defer(observableListOfAdditionalFooterCommands, items => UI.Stack().WS().Children(items).AsTask()).WS()
                 )
             );
        }

        static IDefer CreateCompactViewEditor(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, SettableObservable<INodeRendererItem> obsContentCard, Action<INodeRendererItem, IComponent> onCustomise)
        {
            // A missing compact card is filled with an empty BaseContent and written to both the
            // definition and the observable, so the tab always has a root item to edit.
            if (obsContentCard.Value == null)
            {
                definition.ContentCard = new BaseContent();
                obsContentCard.Value = definition.ContentCard;
            }

            return UI.Defer(obsContentCard, content =>
            {
                // Renders nothing while the observable holds null.
                if (content == null) return UI.Raw().AsTask();

                Stack stack = UI.HStack()
                    .WS();
                stack.Add(
                    content.RenderEditorForNestedItem(
                        schema,
                        RenderingLocationOption.CompactView,
                        onChange,
                        onCustomise,
                        null,
                        replacedWith =>
                        {
                            // Only the definition is updated here; obsContentCard keeps its value,
                            // so this callback does not cause the Defer to re-render.
                            definition.ContentCard = replacedWith;
                            onChange();
                        })
                );
                return stack.AsTask();
            });
        }

        static IDefer CreateFullViewEditor(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, SettableObservable<INodeRendererItem> obsContentView, bool hasCustomizedRenderer, Action<INodeRendererItem, IComponent> onCustomise)
        {
            // Without a customized renderer the full view root is normalised to a BaseContent. An
            // existing BaseContent is kept, null becomes an empty BaseContent, and any other item,
            // such as a single field item, is wrapped by passing it to the BaseContent
            // constructor.
            if (!hasCustomizedRenderer)
            {
                if (obsContentView.Value is BaseContent)
                {
                    // Already a BaseContent wrapper — no action needed
                }
                else if (obsContentView.Value == null)
                {
                    definition.ContentView = new BaseContent();
                }
                else
                {
                    definition.ContentView = new BaseContent(definition.ContentView);
                }

                // The observable is reassigned even when the value was already a BaseContent, so
                // it always points at the current definition.ContentView.
                obsContentView.Value = definition.ContentView;
            }

            return UI.Defer(obsContentView, content =>
            {
                if (content == null)
                    return UI.Raw().AsTask();

                Stack stack = UI.HStack()
                    .WS();

                // The regular path gets a replacement callback that rewrites
                // definition.ContentView. The customized path edits the content directly through
                // ContentEditors and gives it no way to replace the root.
                if (!hasCustomizedRenderer)
                {
                    stack.Add(
                        content.RenderEditorForNestedItem(
                            schema,
                            RenderingLocationOption.FullView,
                            onChange,
                            onCustomise,
                            null,
                            replacedWith =>
                            {
                                definition.ContentView = replacedWith;
                                onChange();
                            })
                    );
                }
                else
                {
                    stack.Add(ContentEditors.RenderEditor(content, schema, RenderingLocationOption.FullView, onChange, onCustomise));
                }

                return stack.AsTask();
            });
        }

        static IComponent CreateNodeRendererSettingsEditor(NodeRendererDefinition definition, SchemaDefinition schema, Action onChange, SettableObservable<INodeRendererItem> obsContentView, Action<INodeRendererItem, IComponent> onCustomise)
        {
            // Like the other two controls, this lazily creates NodeRendererSettings with the
            // constructor defaults on the first change. It writes the value and calls onChange
            // only when the new state differs from the stored one.
            var toggle = UI.Toggle()
                .OnChange((toggle, e) =>
                {
                    if (definition.NodeRendererSettings is null)
                    {
                        definition.NodeRendererSettings = new NodeRendererSettings(false, new string[0], false);
                    }

                    if (definition.NodeRendererSettings.IsLargePreview != toggle.IsChecked)
                    {
                        definition.NodeRendererSettings.IsLargePreview = toggle.IsChecked;
                        onChange();
                    }
                })
                .Checked(definition.NodeRendererSettings is not null ? definition.NodeRendererSettings.IsLargePreview : false);

            var toggleUserSuggestionsForAliases = UI.Toggle()
                .OnChange((toggle, e) =>
                {
                    if (definition.NodeRendererSettings is null)
                    {
                        definition.NodeRendererSettings = new NodeRendererSettings(false, new string[0], false);
                    }

                    if (definition.NodeRendererSettings.UserSuggestionsForAliases != toggle.IsChecked)
                    {
                        definition.NodeRendererSettings.UserSuggestionsForAliases = toggle.IsChecked;
                        onChange();
                    }
                })
                .Checked(definition.NodeRendererSettings is not null ? definition.NodeRendererSettings.UserSuggestionsForAliases : false);

            // Seeded with a copy of the stored field names, or null when there are no settings or
            // no field list.
            var userSuggestionsForFieldsDropdown = UI.NodeFieldsMultiSelectDropdown(schema, null, definition.NodeRendererSettings?.UserSuggestionsForFields?.ToArray());

            userSuggestionsForFieldsDropdown.AsObservable().Observe(selectedFields =>
            {
                if (definition.NodeRendererSettings is null)
                {
                    definition.NodeRendererSettings = new NodeRendererSettings(false, new string[0], false);
                }

                // Guarantees a non-null array before the comparison below, so the null check there
                // always passes.
                if (definition.NodeRendererSettings.UserSuggestionsForFields is null)
                {
                    definition.NodeRendererSettings.UserSuggestionsForFields = new string[0];
                }

                // Converting both sides to hash sets removes duplicates before they are compared.
                // A selection of [a, a, b] is stored as [a, b].
                var selectedFieldsSet = selectedFields.ToHashSet();

                if (definition.NodeRendererSettings?.UserSuggestionsForFields != null && !definition.NodeRendererSettings.UserSuggestionsForFields.ToHashSet().SequenceEqual(selectedFieldsSet))
                {
                    definition.NodeRendererSettings.UserSuggestionsForFields = selectedFieldsSet.ToArray();
                    onChange();
                }
            });

            // The Settings tab lists three labelled controls in the order large preview, field
            // suggestions, then alias suggestions.
            return EditorBlock(
                T.t("Settings"),
                UI.Label(T.t("Render Preview as Large"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(toggle),
                UI.Label(T.t("Allow User Suggestions for Fields"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(userSuggestionsForFieldsDropdown),
                UI.Label(T.t("Allow User Suggestions for Aliases"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(toggleUserSuggestionsForAliases)
            );
        }
    }
}
