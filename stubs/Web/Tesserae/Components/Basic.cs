// Stands in for Tesserae's basic components: text, buttons, icons, labels, links, images, raw elements and containers.
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>Base of the components in this stand-in: one root element, click handlers and an enabled flag.</summary>
    public abstract class Component : ComponentBase
    {
        private List<Action<MouseEvent>> _clicks;

        internal void AddClick(Action<MouseEvent> onClick, bool clearPrevious)
        {
            if (_clicks == null)
            {
                _clicks = new List<Action<MouseEvent>>();
                ClickTarget.addEventListener("click", e =>
                {
                    if (!Enabled) return;
                    foreach (var a in _clicks.ToArray()) a(e as MouseEvent);
                });
            }
            if (clearPrevious) _clicks.Clear();
            _clicks.Add(onClick);
        }

        protected virtual HTMLElement ClickTarget => InnerElement;

        internal bool Enabled = true;

        internal virtual void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            if (enabled) InnerElement.removeAttribute("disabled");
            else InnerElement.setAttribute("disabled", "disabled");
        }
    }

    public class TextBlock : Component, IHasText
    {
        /// <summary>
        /// The size, weight, selectable and afterText arguments are ignored in this stub, unlike
        /// Tesserae's TextBlock, which applies them to the element; only the text and the HTML
        /// choice take effect.
        /// </summary>
        public TextBlock(string text = "", bool treatAsHTML = false, bool selectable = false, TextSize textSize = TextSize.Small, TextWeight textWeight = TextWeight.Regular, string afterText = null)
        {
            InnerElement = Html.El("div", "tss-textblock");
            if (treatAsHTML) InnerElement.innerHTML = text ?? "";
            else InnerElement.textContent = text ?? "";
        }

        public string Text
        {
            get => InnerElement.textContent;
            set => InnerElement.textContent = value ?? "";
        }
    }

    public class Button : Component, IHasText
    {
        private readonly HTMLElement _text;
        private HTMLElement _icon;

        public Button(string text = "")
        {
            InnerElement = Html.El("button", "tss-btn");
            _text = Html.El("span", "tss-btn-text", text ?? "");
            InnerElement.appendChild(_text);
        }

        public string Text
        {
            get => _text.textContent;
            set => _text.textContent = value ?? "";
        }

        public string Title => Text;

        public bool IsEnabled
        {
            get => Enabled;
            set => SetEnabled(value);
        }

        internal void SetIcon(string icon)
        {
            if (_icon == null)
            {
                _icon = Html.El("i");
                InnerElement.insertBefore(_icon, InnerElement.firstChild);
            }
            _icon.setAttribute("class", icon ?? "");
            // An icon-only button is named after its icon (e.g. "trash"), so the page print can tell such buttons apart.
            var last = (icon ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            var name = System.Text.RegularExpressions.Regex.Replace(last, "^(fi-[a-z]{2}-|fa-)", "");
            if (name.Length > 0) InnerElement.setAttribute("aria-label", name);
            else InnerElement.removeAttribute("aria-label");
        }

        internal void ReplaceContent(IComponent content)
        {
            Html.Clear(InnerElement);
            _icon = null;
            if (content != null) InnerElement.appendChild(content.Render());
        }
    }

    public class Icon : Component
    {
        /// <summary>
        /// The weight, size and color arguments are ignored here, unlike Tesserae's Icon, which
        /// applies them; only the CSS class reaches the element.
        /// </summary>
        public Icon(UIcons icon, UIconsWeight weight = UIconsWeight.Regular, TextSize size = TextSize.Normal, string color = null)
            : this(icon.ToString(), color) { }

        public Icon(string cssClass, TextSize size, string color = null) : this(cssClass, color) { }

        public Icon(string cssClass, string color = null)
        {
            InnerElement = Html.El("i", cssClass);
        }
    }

    public class Label : Component
    {
        private readonly HTMLElement _label;
        private readonly HTMLElement _content;

        public Label(string text = "") : this(new TextBlock(text)) { }

        public Label(IComponent label)
        {
            InnerElement = Html.El("div", "tss-label");
            _label = Html.El("label");
            _content = Html.El("div", "tss-label-content");
            Html.Append(_label, label);
            InnerElement.appendChild(_label);
            InnerElement.appendChild(_content);
        }

        public bool IsEnabled
        {
            get => Enabled;
            set => SetEnabled(value);
        }

        internal void SetContent(IComponent content) => Html.SetContent(_content, content);
    }

    public class Link : Component
    {
        public Link(string url, IComponent content, bool noUnderline = false)
        {
            var a = Html.El("a", "tss-link");
            a.setAttribute("href", url ?? "");
            Html.Append(a, content);
            InnerElement = a;
        }
    }

    public class Image : Component
    {
        public Image(string source)
        {
            InnerElement = Html.El("img", "tss-image");
            InnerElement.setAttribute("src", source ?? "");
        }
    }

    public class Raw : Component
    {
        public Raw(HTMLElement content = null)
        {
            InnerElement = Html.El("div", "tss-raw");
            if (content != null) InnerElement.appendChild(content);
        }

        internal void Content(HTMLElement content)
        {
            Html.Clear(InnerElement);
            if (content != null) InnerElement.appendChild(content);
        }
    }

    public class VStack : Stack { }

    public class Stack : Component
    {
        public enum Orientation
        {
            Vertical,
            Horizontal
        }

        public Stack(Orientation orientation = Orientation.Vertical)
        {
            InnerElement = Html.El("div", orientation == Orientation.Horizontal ? "tss-stack tss-hstack" : "tss-stack");
        }

        internal void Add(IComponent child) => Html.Append(InnerElement, child);

        internal void Clear() => Html.Clear(InnerElement);
    }

    public class Grid : Component
    {
        public Grid(params UnitSize[] columns)
        {
            InnerElement = Html.El("div", "tss-grid");
            // The column sizes go only into a data-columns attribute, so no grid layout is set
            // here, unlike Tesserae's Grid, which sets them as the CSS grid template.
            InnerElement.setAttribute("data-columns", string.Join(" ", columns.Select(c => c.ToString())));
        }

        internal void Add(IComponent child) => Html.Append(InnerElement, child);
    }

    public class Card : Component
    {
        public Card(IComponent content)
        {
            InnerElement = Html.El("div", "tss-card");
            Html.Append(InnerElement, content);
        }
    }

    public class BackgroundArea : Component
    {
        public BackgroundArea(IComponent content)
        {
            InnerElement = Html.El("div", "tss-background-area");
            Html.Append(InnerElement, content);
        }
    }

    public class HorizontalSeparator : Component
    {
        public HorizontalSeparator(IComponent content = null)
        {
            InnerElement = Html.El("div", "tss-horizontal-separator");
            Html.Append(InnerElement, content);
        }
    }

    public class SplitView : Component
    {
        private readonly HTMLElement _left = Html.El("div", "tss-split-left");
        private readonly HTMLElement _right = Html.El("div", "tss-split-right");

        public SplitView()
        {
            InnerElement = Html.El("div", "tss-splitview");
            InnerElement.appendChild(_left);
            InnerElement.appendChild(_right);
        }

        internal void SetLeft(IComponent c) => Html.SetContent(_left, c);
        internal void SetRight(IComponent c) => Html.SetContent(_right, c);
    }

    public class SectionStack : Component
    {
        public SectionStack()
        {
            InnerElement = Html.El("div", "tss-section-stack");
        }

        internal void AddSection(IComponent c) => Html.Append(InnerElement, c);
    }

    public class Spinner : Component
    {
        public Spinner()
        {
            InnerElement = Html.El("div", "tss-spinner");
        }
    }

    public class ProgressIndicator : Component
    {
        private readonly HTMLElement _bar = Html.El("div", "tss-progress-bar");

        public ProgressIndicator()
        {
            InnerElement = Html.El("div", "tss-progress");
            InnerElement.appendChild(_bar);
        }

        /// <summary>
        /// The percentage goes only into a data-progress attribute, so the bar does not change
        /// width here, unlike Tesserae's ProgressIndicator, which sizes the bar.
        /// </summary>
        internal void SetProgress(float percent) => _bar.setAttribute("data-progress", percent.ToString("0"));
    }

    public class Breadcrumb : Component
    {
        public Breadcrumb()
        {
            InnerElement = Html.El("div", "tss-breadcrumb");
        }

        internal void SetItems(IEnumerable<IComponent> items)
        {
            Html.Clear(InnerElement);
            foreach (var i in items) Html.Append(InnerElement, i);
        }
    }

    public class EditableLabel : Component, IHasText
    {
        private readonly HTMLInputElement _input;
        private readonly List<Func<EditableLabel, string, bool>> _onSave = new List<Func<EditableLabel, string, bool>>();
        private string _saved;

        public EditableLabel(string text = "")
        {
            InnerElement = Html.El("div", "tss-editable-label");
            _input = Html.El<HTMLInputElement>("input");
            _input.setAttribute("type", "text");
            _input.value = text ?? "";
            _saved = _input.value;
            InnerElement.appendChild(_input);
            _input.addEventListener("change", _ =>
            {
                if (_onSave.All(f => f(this, _input.value))) _saved = _input.value;
                else _input.value = _saved;
            });
        }

        public string Text => _input.value;

        /// <summary>Called with the new text when the edit is committed; returning false keeps the previous text.</summary>
        internal void OnSave(Func<EditableLabel, string, bool> onSave) => _onSave.Add(onSave);
    }

    public class Timeline : Component
    {
        public Timeline()
        {
            InnerElement = Html.El("div", "tss-timeline");
        }
    }

    /// <summary>An empty component.</summary>
    internal sealed class EmptyComponent : Component
    {
        public EmptyComponent()
        {
            InnerElement = Html.El("div", "tss-empty");
        }
    }
}
