/*
 * Adds an extension that places a compact icon button beside a rendered block in a full-width
 * horizontal stack.
 */
using System;
using Tesserae;

namespace Mosaik.Components.NodeRendering
{
    internal static class RenderedBlockHelpers
    {
        public static IComponent WrapWithButton(this IComponent renderedBlock, UIcons buttonIcon, string buttonTooltip, Action<Button> onClick, string buttonColor = "var(--tss-primary-background-color)")
        {
            var button = UI.Button()
                    .SetIcon(buttonIcon, buttonColor)
                    .Compact()
                    .NoMargin()
                    .NoPadding()
                    .Tooltip(buttonTooltip)
                    .OnClick((b, __) => onClick(b));

            return UI.Stack()
                    .Horizontal()
                    .WS().Children(
                        renderedBlock.P(0).Width(10.px()).Grow(),
                        button.MR(4).MT(4)
                    );
        }
    }
}
