/*
 * Builds an editor for a nested item and, when the item may be wrapped in another item type, adds
 * a button that swaps the editor for one built around a new wrapper. The public method renders the
 * editor and asks the private iterator which wrappers are allowed. On a choice, it renders itself
 * again into the same Raw container and then reports the new item through onReplaced. Wrapper
 * candidates are filtered by what the parent accepts, by an entry in the global options table, and
 * by assignability to the item's static type.
 */
using H5;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using TNT;
using Tesserae;

namespace Mosaik.Components.NodeRendering
{
    internal static class INodeRendererItemExtensions
    {
        public static IComponent RenderEditorForNestedItem<TItemType>(this TItemType content, SchemaDefinition schema, RenderingLocationOption renderingOn, Action onChange, Action<INodeRendererItem, IComponent> onCustomise, INodeRendererItem parentItemIfAny, Action<TItemType> onReplaced) where TItemType : INodeRendererItem
        {
            // The container stays the same object across replacements, so callers holding it see
            // later renders in place.
            var wrapper = UI.Raw();

            var editor = content.RenderEditor(schema, renderingOn, onChange, onCustomise);

            var rewrapOptions = content.GetWrapperOptionsWithNames(renderingOn, parentItemIfAny).ToArray();

            if (rewrapOptions.Any())
            {
                string nestedLabel;
                Action<Button> onClickHandle;

                // One option wraps directly on click; two or more open a context menu with one
                // entry per option name.
                if (rewrapOptions.Count() == 1)
                {
                    var singleRewrapOption = rewrapOptions.First();

                    nestedLabel = $"Wrap in {singleRewrapOption.Item1}".t();
                    onClickHandle = (button) =>
                    {
                        var populatedNewParentContent = singleRewrapOption.Item3.Invoke();

                        // Recursing with the same parent lets the new wrapper be offered wrappers
                        // again; content is swapped before onReplaced runs.
                        wrapper.Content(RenderEditorForNestedItem(populatedNewParentContent, schema, renderingOn, onChange, onCustomise, parentItemIfAny, onReplaced));

                        onReplaced(populatedNewParentContent);
                    };
                }
                else
                {
                    nestedLabel = "Wrap in another item".t();

                    onClickHandle = (button) => UI.ContextMenu()
                        .Items(rewrapOptions
                        .Select(itemOption => UI.ContextMenuItem(itemOption.Item1).OnClick((item, _) =>
                        {
                            var populatedNewParentContent = itemOption.Item3.Invoke();

                            wrapper.Content(RenderEditorForNestedItem(populatedNewParentContent, schema, renderingOn, onChange, onCustomise, parentItemIfAny, onReplaced));

                            onReplaced(populatedNewParentContent);
                        })).ToArray())
                        .ShowFor(button);
                }

                // The wrap button is added only when at least one option exists, otherwise the
                // editor is returned bare.
                editor = editor.WrapWithButton(UIcons.SquarePen, nestedLabel, onClickHandle, "var(--tss-primary-background-color)");
            }

            wrapper.Content(editor);

            return wrapper;
        }

        static IEnumerable<(string, Type, Func<TItemType>)> GetWrapperOptionsWithNames<TItemType>(this TItemType content, RenderingLocationOption renderingOn, INodeRendererItem parentItemIfAny) where TItemType : INodeRendererItem
        {
            foreach (var option in content.GetWrapperOptions())
            {
                Func<INodeRendererItem> GetPopulatedWrapperItem = option.Item2;

                // A null parent imposes no limit; otherwise types the parent refuses at this
                // rendering location are skipped.
                if
                (
                    parentItemIfAny is not null
                    && !parentItemIfAny.CanContainChildContent(option.Item1, renderingOn)
                )
                    continue;

                // The table entry supplies the display name placed first in the yielded tuple.
                if (!NodeRendererItemOptions.AllItemOptions.TryGetValue(option.Item1, out var itemOption))
                    continue;

                // This check keeps the cast in the yielded factory valid, since onReplaced expects
                // a TItemType.
                if (!typeof(TItemType).IsAssignableFrom(option.Item1))
                    continue;

                yield return
                (
                    itemOption.Item1,
                    option.Item1,
                    () => (TItemType)GetPopulatedWrapperItem.Invoke()
                );
            }
        }
    }
}
