/*
 * Builds three small Tesserae components, each of which builds its element tree once in the
 * constructor and renders it through the stored component. CollapsableTooltip switches a wrapper
 * between the given content and an empty element, and relabels its button on each click.
 * FontAwesomeSelector rebuilds a list of buttons from a fixed name list whenever the search text
 * changes, and passes the clicked name to the callback. ContentWithTooltip stacks a component
 * above a line of secondary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Components
{
    /// <summary>
    /// Help text that can be folded away: a button shows or hides the content.
    /// </summary>
    public class CollapsableTooltip : IComponent
    {
        private readonly IComponent _stack;

        public CollapsableTooltip(IComponent content)
        {
            var wrapper = Tesserae.UI.Raw();
            // The click closure captures this local, so each instance keeps its own state. It
            // starts as true to match the "Hide help" label and the content set below.
            var visible = true;
            var toggle = Tesserae.UI.Button("Hide help").SetIcon(UIcons.Info);
            toggle.OnClick(() =>
            {
                visible = !visible;
                // Hiding puts an empty Raw into the wrapper instead of removing the wrapper, so
                // the HStack keeps the same two children.
                if (visible) wrapper.Content(content);
                else wrapper.Content(Tesserae.UI.Raw());
                toggle.SetText(visible ? "Hide help" : "Show help");
            });
            wrapper.Content(content);
            _stack = Tesserae.UI.HStack().WS().Children(toggle, wrapper);
        }

        public HTMLElement Render() => _stack.Render();
    }

    /// <summary>
    /// Lets the user pick a Font Awesome icon by name; the picked name (with its "fa-" prefix) is
    /// handed to the callback.
    /// </summary>
    public class FontAwesomeSelector : IComponent
    {
        /// <summary>
        /// The names have no prefix. The buttons add "fal fa-" for their icon, and the callback
        /// adds "fa-". There are 85 names.
        /// </summary>
        private static readonly string[] IconNames =
        {
            "address-book", "archive", "bell", "book", "bookmark", "box", "briefcase", "building", "calendar", "camera",
            "car", "chart-bar", "chart-line", "check", "circle", "city", "clipboard", "clock", "cloud", "code",
            "cog", "comment", "comments", "copy", "database", "desktop", "envelope", "exclamation-triangle", "file", "file-alt",
            "file-pdf", "film", "flag", "folder", "globe", "graduation-cap", "hashtag", "heart", "home", "image",
            "industry", "info-circle", "key", "laptop", "layer-group", "lightbulb", "link", "list", "lock", "map",
            "map-marker-alt", "microchip", "money-bill", "music", "network-wired", "newspaper", "paperclip", "pen", "phone", "project-diagram",
            "puzzle-piece", "question-circle", "receipt", "robot", "rocket", "search", "server", "shield-alt", "shopping-cart", "sitemap",
            "star", "sticky-note", "tag", "tags", "tasks", "ticket-alt", "tools", "trophy", "truck", "university",
            "user", "user-tie", "users", "video", "wrench"
        };

        private readonly IComponent _content;

        public FontAwesomeSelector(Action<string> onSelected, string color = null)
        {
            var list = Tesserae.UI.Raw();
            var search = Tesserae.UI.TextBox("").SetPlaceholder("Search icons");

            void Fill(string filter)
            {
                // The filter is trimmed and lower-cased and then matched anywhere in the name. For
                // example, " Map " matches both "map" and "map-marker-alt". A null, empty or
                // whitespace filter keeps all the names.
                var matching = IconNames.Where(n => string.IsNullOrWhiteSpace(filter) || n.Contains(filter.Trim().ToLowerInvariant())).ToArray();
                var stack = Tesserae.UI.Stack().WS();
                foreach (var name in matching)
                {
                    // Each button's closure gets its own copy of the name, which is passed to
                    // onSelected when the button is clicked.
                    var local = name;
                    stack.Add(Tesserae.UI.Button(local).SetIcon("fal fa-" + local).OnClick(() => onSelected?.Invoke("fa-" + local)));
                }
                // Replacing the wrapper's content drops the buttons of the previous filter.
                list.Content(stack);
            }

            search.OnInput((s, e) => Fill(s.Text));
            // Filling with an empty filter lists every icon before anything is typed.
            Fill("");

            _content = Tesserae.UI.VStack().WS().Children(search, list);
        }

        public HTMLElement Render() => _content.Render();
    }
}

namespace Mosaik.Components
{
    /// <summary>A component with its explanation shown below it (the same as UI.ContentWithTooltip).</summary>
    public class ContentWithTooltip : IComponent
    {
        private readonly IComponent _content;

        public ContentWithTooltip(IComponent content, string tooltip)
        {
            // A null tooltip becomes empty text, so the second child is always present.
            _content = Tesserae.UI.VStack().WS().Children(content, Tesserae.UI.TextBlock(tooltip ?? "").Secondary());
        }

        public HTMLElement Render() => _content.Render();
    }
}
