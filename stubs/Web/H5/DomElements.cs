// Stand-in for the browser's HTML element classes and inline styles (H5.Core.dom.HTML*Element, CSSStyleDeclaration).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace H5.Core
{
    public static partial class dom
    {
        /// <summary>Inline style: a list of CSS properties by their hyphenated names, with the camelCase properties of the browser.</summary>
        public class CSSStyleDeclaration
        {
            private readonly List<KeyValuePair<string, string>> _props = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Hyphenate turns camelCase into hyphenated names, so
            /// getPropertyValue("backgroundColor") finds background-color in this stub, unlike the
            /// browser, which gives "" for camelCase names there.
            /// </summary>
            private static string Hyphenate(string name)
            {
                if (name.Contains('-')) return name.ToLowerInvariant();
                var sb = new StringBuilder();
                foreach (var c in name)
                {
                    if (char.IsUpper(c)) sb.Append('-').Append(char.ToLowerInvariant(c));
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            public string getPropertyValue(string name)
            {
                name = Hyphenate(name);
                foreach (var p in _props) if (p.Key == name) return p.Value;
                return "";
            }

            /// <summary>
            /// The priority argument is ignored in this stub, so "important" is never kept, and any
            /// name or value is stored as given, unlike the browser, which drops unknown properties
            /// and invalid values.
            /// </summary>
            public void setProperty(string name, string value, string priority = null)
            {
                name = Hyphenate(name);
                _props.RemoveAll(p => p.Key == name);
                if (!string.IsNullOrEmpty(value)) _props.Add(new KeyValuePair<string, string>(name, value));
            }

            public string removeProperty(string name)
            {
                var old = getPropertyValue(name);
                setProperty(name, null);
                return old;
            }

            public int length => _props.Count;
            public string this[int index] => index >= 0 && index < _props.Count ? _props[index].Key : "";
            public string item(int index) => this[index];

            public string cssText
            {
                get => string.Join(" ", _props.Select(p => p.Key + ": " + p.Value + ";"));
                set
                {
                    _props.Clear();
                    // Splitting at every semicolon cuts apart a value that holds one inside quotes
                    // or url(), unlike the browser's CSS parser.
                    foreach (var decl in (value ?? "").Split(';'))
                    {
                        var i = decl.IndexOf(':');
                        if (i > 0) setProperty(decl.Substring(0, i).Trim(), decl.Substring(i + 1).Trim());
                    }
                }
            }

            private string G(string name) => getPropertyValue(name);
            private void S(string name, string value) => setProperty(name, value);

            public string display { get => G("display"); set => S("display", value); }
            public string visibility { get => G("visibility"); set => S("visibility", value); }
            public string opacity { get => G("opacity"); set => S("opacity", value); }
            public string position { get => G("position"); set => S("position", value); }
            public string top { get => G("top"); set => S("top", value); }
            public string left { get => G("left"); set => S("left", value); }
            public string right { get => G("right"); set => S("right", value); }
            public string bottom { get => G("bottom"); set => S("bottom", value); }
            public string width { get => G("width"); set => S("width", value); }
            public string height { get => G("height"); set => S("height", value); }
            public string minHeight { get => G("min-height"); set => S("min-height", value); }
            public string maxWidth { get => G("max-width"); set => S("max-width", value); }
            /// <summary>
            /// Shorthands such as padding, margin, background and border are kept as one entry in
            /// this stub, unlike the browser, which expands them into longhands, so length, item
            /// and backgroundColor differ after setting one.
            /// </summary>
            public string padding { get => G("padding"); set => S("padding", value); }
            public string margin { get => G("margin"); set => S("margin", value); }
            public string color { get => G("color"); set => S("color", value); }
            public string background { get => G("background"); set => S("background", value); }
            public string backgroundColor { get => G("background-color"); set => S("background-color", value); }
            public string border { get => G("border"); set => S("border", value); }
            public string borderRadius { get => G("border-radius"); set => S("border-radius", value); }
            public string outline { get => G("outline"); set => S("outline", value); }
            public string font { get => G("font"); set => S("font", value); }
            public string fontSize { get => G("font-size"); set => S("font-size", value); }
            public string lineHeight { get => G("line-height"); set => S("line-height", value); }
            public string overflow { get => G("overflow"); set => S("overflow", value); }
            public string cursor { get => G("cursor"); set => S("cursor", value); }
            public string flex { get => G("flex"); set => S("flex", value); }
            public string gap { get => G("gap"); set => S("gap", value); }
            public string transform { get => G("transform"); set => S("transform", value); }
            public string transition { get => G("transition"); set => S("transition", value); }
            public string animation { get => G("animation"); set => S("animation", value); }
            public string animationName { get => G("animation-name"); set => S("animation-name", value); }
            public string animationDuration { get => G("animation-duration"); set => S("animation-duration", value); }
            public string animationIterationCount { get => G("animation-iteration-count"); set => S("animation-iteration-count", value); }
            public string animationTimingFunction { get => G("animation-timing-function"); set => S("animation-timing-function", value); }
            public string fill { get => G("fill"); set => S("fill", value); }
            public string stroke { get => G("stroke"); set => S("stroke", value); }
            public string content { get => G("content"); set => S("content", value); }
            public string filter { get => G("filter"); set => S("filter", value); }
        }

        public class HTMLElement : Element
        {
            private CSSStyleDeclaration _style;
            private Dictionary<string, string> _dataset;

            public HTMLElement(string tagName) : base(tagName) { }

            public CSSStyleDeclaration style => _style ??= new CSSStyleDeclaration();

            /// <summary>data-* attributes by their camelCase names.</summary>
            public Dictionary<string, string> dataset => _dataset ??= new Dictionary<string, string>();

            public string title { get => getAttribute("title") ?? ""; set => setAttribute("title", value); }
            public string lang { get => getAttribute("lang") ?? ""; set => setAttribute("lang", value); }
            public string dir { get => getAttribute("dir") ?? ""; set => setAttribute("dir", value); }
            public bool hidden { get => hasAttribute("hidden"); set => SetBoolAttribute("hidden", value); }
            public bool draggable { get => getAttribute("draggable") == "true"; set => setAttribute("draggable", value ? "true" : "false"); }
            public bool spellcheck { get => getAttribute("spellcheck") != "false"; set => setAttribute("spellcheck", value ? "true" : "false"); }

            /// <summary>True when the element is in the document (the browser's isConnected).</summary>
            public bool IsMounted() => isConnected;

            /// <summary>Whether a disabled attribute stops clicks on this element.</summary>
            protected virtual bool IsDisabledControl => false;

            /// <summary>Clicks the element as a person does: sends a click that bubbles and then runs the default action.</summary>
            public void click()
            {
                if (IsDisabledControl) return;
                var before = BeforeClick();
                // isTrusted is true in this stub, unlike the browser, where the event sent by
                // click() is not trusted.
                var e = new MouseEvent("click", new EventInit { bubbles = true, cancelable = true }) { button = 0, isTrusted = true };
                var notPrevented = dispatchEvent(e);
                AfterClick(notPrevented, before);
                // Only links get a default action in this stub, unlike the browser, where clicking
                // a label also clicks its control and a submit button submits its form.
                if (notPrevented)
                {
                    // A click inside a link follows the link.
                    for (Node n = this; n != null; n = n.parentNode)
                    {
                        if (n is HTMLAnchorElement a)
                        {
                            a.Follow();
                            break;
                        }
                    }
                }
            }

            internal virtual object BeforeClick() => null;
            internal virtual void AfterClick(bool notPrevented, object before) { }

            /// <summary>
            /// Any element takes focus in this stub, unlike the browser, which ignores focus() on
            /// an element that cannot be focused, and no focusin or focusout is sent.
            /// </summary>
            public void focus()
            {
                if (document.activeElement == this) return;
                var old = document.activeElement;
                document.activeElement = this;
                if (old != null && old != this) old.dispatchEvent(new FocusEvent("blur") { relatedTarget = this });
                dispatchEvent(new FocusEvent("focus") { relatedTarget = old });
            }

            public void blur()
            {
                if (document.activeElement != this) return;
                document.activeElement = document.body;
                dispatchEvent(new FocusEvent("blur"));
            }

            /// <summary>
            /// These do nothing in this stub, unlike the browser, which scrolls.
            /// </summary>
            public void scrollIntoView() { }
            public void scrollIntoView(bool alignToTop) { }
            public void scrollIntoView(object options) { }
        }

        public class HTMLDivElement : HTMLElement { public HTMLDivElement() : base("div") { } }
        public class HTMLSpanElement : HTMLElement { public HTMLSpanElement() : base("span") { } }
        public class HTMLParagraphElement : HTMLElement { public HTMLParagraphElement() : base("p") { } }
        public class HTMLHeadingElement : HTMLElement { public HTMLHeadingElement(string tag) : base(tag) { } }
        public class HTMLBRElement : HTMLElement { public HTMLBRElement() : base("br") { } }
        public class HTMLHRElement : HTMLElement { public HTMLHRElement() : base("hr") { } }
        public class HTMLPreElement : HTMLElement { public HTMLPreElement() : base("pre") { } }
        public class HTMLUListElement : HTMLElement { public HTMLUListElement() : base("ul") { } }
        public class HTMLOListElement : HTMLElement { public HTMLOListElement() : base("ol") { } }
        public class HTMLLIElement : HTMLElement { public HTMLLIElement() : base("li") { } }
        public class HTMLBodyElement : HTMLElement { public HTMLBodyElement() : base("body") { } }
        public class HTMLHeadElement : HTMLElement { public HTMLHeadElement() : base("head") { } }
        public class HTMLHtmlElement : HTMLElement { public HTMLHtmlElement() : base("html") { } }
        public class HTMLStyleElement : HTMLElement { public HTMLStyleElement() : base("style") { } }
        public class HTMLCanvasElement : HTMLElement
        {
            public HTMLCanvasElement() : base("canvas") { }
            public int width { get => int.TryParse(getAttribute("width"), out var i) ? i : 300; set => setAttribute("width", value.ToString()); }
            public int height { get => int.TryParse(getAttribute("height"), out var i) ? i : 150; set => setAttribute("height", value.ToString()); }
        }

        public class HTMLScriptElement : HTMLElement
        {
            public HTMLScriptElement() : base("script") { }
            public string src { get => getAttribute("src") ?? ""; set => setAttribute("src", value); }
            public string type { get => getAttribute("type") ?? ""; set => setAttribute("type", value); }
            public bool async { get => hasAttribute("async"); set => SetBoolAttribute("async", value); }
            public string text { get => textContent; set => textContent = value; }
        }

        public class HTMLLinkElement : HTMLElement
        {
            public HTMLLinkElement() : base("link") { }
            public string href { get => getAttribute("href") ?? ""; set => setAttribute("href", value); }
            public string rel { get => getAttribute("rel") ?? ""; set => setAttribute("rel", value); }
            public string type { get => getAttribute("type") ?? ""; set => setAttribute("type", value); }
        }

        public class HTMLLabelElement : HTMLElement
        {
            public HTMLLabelElement() : base("label") { }
            public string htmlFor { get => getAttribute("for") ?? ""; set => setAttribute("for", value); }
        }

        public class HTMLFormElement : HTMLElement
        {
            public HTMLFormElement() : base("form") { }
            /// <summary>
            /// Both are empty in this stub, unlike the browser, where submit sends the form and
            /// reset restores its controls.
            /// </summary>
            public void submit() { }
            public void reset() { }
        }

        public class HTMLButtonElement : HTMLElement
        {
            public HTMLButtonElement() : base("button") { }
            public bool disabled { get => hasAttribute("disabled"); set => SetBoolAttribute("disabled", value); }
            public string type { get => getAttribute("type") ?? "submit"; set => setAttribute("type", value); }
            public string value { get => getAttribute("value") ?? ""; set => setAttribute("value", value); }
            public string name { get => getAttribute("name") ?? ""; set => setAttribute("name", value); }
            protected override bool IsDisabledControl => disabled;
        }

        public class HTMLInputElement : HTMLElement
        {
            private string _value;
            private bool? _checked;

            public HTMLInputElement() : base("input") { }

            /// <summary>
            /// An unknown type comes back as written, lowercased, unlike the browser, which gives
            /// "text".
            /// </summary>
            public string type { get => (getAttribute("type") ?? "text").ToLowerInvariant(); set => setAttribute("type", value); }
            public string value
            {
                get => _value ?? getAttribute("value") ?? (type == "checkbox" || type == "radio" ? "on" : "");
                set => _value = value ?? "";
            }
            public string defaultValue { get => getAttribute("value") ?? ""; set => setAttribute("value", value); }
            public bool @checked { get => _checked ?? hasAttribute("checked"); set => SetChecked(value); }
            public bool indeterminate { get; set; }
            public bool disabled { get => hasAttribute("disabled"); set => SetBoolAttribute("disabled", value); }
            public bool readOnly { get => hasAttribute("readonly"); set => SetBoolAttribute("readonly", value); }
            public bool required { get => hasAttribute("required"); set => SetBoolAttribute("required", value); }
            public bool multiple { get => hasAttribute("multiple"); set => SetBoolAttribute("multiple", value); }
            public string placeholder { get => getAttribute("placeholder") ?? ""; set => setAttribute("placeholder", value); }
            public string name { get => getAttribute("name") ?? ""; set => setAttribute("name", value); }
            public string accept { get => getAttribute("accept") ?? ""; set => setAttribute("accept", value); }
            public string autocomplete { get => getAttribute("autocomplete") ?? ""; set => setAttribute("autocomplete", value); }
            public string min { get => getAttribute("min") ?? ""; set => setAttribute("min", value); }
            public string max { get => getAttribute("max") ?? ""; set => setAttribute("max", value); }
            public string step { get => getAttribute("step") ?? ""; set => setAttribute("step", value); }
            public int maxLength { get => int.TryParse(getAttribute("maxlength"), out var i) ? i : -1; set => setAttribute("maxlength", value.ToString()); }
            /// <summary>
            /// Any input type is parsed in this stub and the setter always works, unlike the
            /// browser, where a text input gives NaN and setting throws.
            /// </summary>
            public double valueAsNumber
            {
                get => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
                set => this.value = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            public int selectionStart { get; set; }
            public int selectionEnd { get; set; }
            public FileList files { get; set; } = new FileList();

            public void select() { selectionStart = 0; selectionEnd = value.Length; }

            protected override bool IsDisabledControl => disabled;

            private void SetChecked(bool on)
            {
                _checked = on;
                // Checking a radio button unchecks the others of its group.
                if (on && type == "radio" && !string.IsNullOrEmpty(name) && ownerDocument != null)
                {
                    foreach (var other in ownerDocument.Descendants().OfType<HTMLInputElement>())
                    {
                        if (other != this && other.type == "radio" && other.name == name) other._checked = false;
                    }
                }
            }

            internal override object BeforeClick()
            {
                var was = @checked;
                // indeterminate is left unchanged in this stub, unlike the browser, where clicking
                // a checkbox clears it.
                if (type == "checkbox") @checked = !was;
                else if (type == "radio") @checked = true;
                return was;
            }

            internal override void AfterClick(bool notPrevented, object before)
            {
                if (type != "checkbox" && type != "radio") return;
                var was = (bool)before;
                if (!notPrevented)
                {
                    _checked = was;
                    return;
                }
                if (was != @checked)
                {
                    dispatchEvent(new Event("input", new EventInit { bubbles = true }));
                    dispatchEvent(new Event("change", new EventInit { bubbles = true }));
                }
            }
        }

        public class HTMLTextAreaElement : HTMLElement
        {
            private string _value;

            public HTMLTextAreaElement() : base("textarea") { }

            public string value { get => _value ?? textContent; set => _value = value ?? ""; }
            public string defaultValue { get => textContent; set => textContent = value; }
            public string placeholder { get => getAttribute("placeholder") ?? ""; set => setAttribute("placeholder", value); }
            public bool disabled { get => hasAttribute("disabled"); set => SetBoolAttribute("disabled", value); }
            public bool readOnly { get => hasAttribute("readonly"); set => SetBoolAttribute("readonly", value); }
            public bool required { get => hasAttribute("required"); set => SetBoolAttribute("required", value); }
            public string name { get => getAttribute("name") ?? ""; set => setAttribute("name", value); }
            public int rows { get => int.TryParse(getAttribute("rows"), out var i) ? i : 2; set => setAttribute("rows", value.ToString()); }
            public int cols { get => int.TryParse(getAttribute("cols"), out var i) ? i : 20; set => setAttribute("cols", value.ToString()); }
            public int maxLength { get => int.TryParse(getAttribute("maxlength"), out var i) ? i : -1; set => setAttribute("maxlength", value.ToString()); }
            public int selectionStart { get; set; }
            public int selectionEnd { get; set; }
            public void select() { selectionStart = 0; selectionEnd = value.Length; }
            protected override bool IsDisabledControl => disabled;
        }

        public class HTMLOptionElement : HTMLElement
        {
            private bool? _selected;
            public HTMLOptionElement() : base("option") { }
            public string value { get => getAttribute("value") ?? textContent; set => setAttribute("value", value); }
            public string text { get => textContent; set => textContent = value; }
            public string label { get => getAttribute("label") ?? textContent; set => setAttribute("label", value); }
            /// <summary>
            /// Selecting one option leaves the others unchanged in this stub, unlike the browser,
            /// which unselects the rest in a single select.
            /// </summary>
            public bool selected { get => _selected ?? hasAttribute("selected"); set => _selected = value; }
            public bool disabled { get => hasAttribute("disabled"); set => SetBoolAttribute("disabled", value); }
        }

        public class HTMLSelectElement : HTMLElement
        {
            public HTMLSelectElement() : base("select") { }
            public HTMLOptionElement[] options => Descendants().OfType<HTMLOptionElement>().ToArray();
            public int selectedIndex
            {
                get
                {
                    var o = options;
                    for (int i = 0; i < o.Length; i++) if (o[i].selected) return i;
                    // After value is set to a string no option has, this still gives 0 for a
                    // single select, unlike the browser, which gives -1.
                    return o.Length > 0 && !multiple ? 0 : -1;
                }
                set
                {
                    var o = options;
                    for (int i = 0; i < o.Length; i++) o[i].selected = i == value;
                }
            }
            public string value
            {
                get { var i = selectedIndex; return i >= 0 ? options[i].value : ""; }
                set { foreach (var o in options) o.selected = o.value == value; }
            }
            public bool multiple { get => hasAttribute("multiple"); set => SetBoolAttribute("multiple", value); }
            public bool disabled { get => hasAttribute("disabled"); set => SetBoolAttribute("disabled", value); }
            public string name { get => getAttribute("name") ?? ""; set => setAttribute("name", value); }
            public void add(HTMLOptionElement option) => appendChild(option);
            protected override bool IsDisabledControl => disabled;
        }

        public class HTMLAnchorElement : HTMLElement
        {
            public HTMLAnchorElement() : base("a") { }
            public string href { get => getAttribute("href") ?? ""; set => setAttribute("href", value); }
            public string download { get => getAttribute("download") ?? ""; set => setAttribute("download", value); }
            public string target { get => getAttribute("target") ?? ""; set => setAttribute("target", value); }
            public string rel { get => getAttribute("rel") ?? ""; set => setAttribute("rel", value); }
            public string text { get => textContent; set => textContent = value; }

            /// <summary>The default action of a click: save a download, or move the page to the link.</summary>
            internal void Follow()
            {
                var h = getAttribute("href");
                if (h == null) return;
                if (hasAttribute("download"))
                {
                    Net.Download(h, getAttribute("download"));
                    return;
                }
                if (target == "_blank")
                {
                    window.open(h, "_blank");
                    return;
                }
                window.location.href = h;
            }
        }

        public class HTMLImageElement : HTMLElement
        {
            public HTMLImageElement() : base("img") { }
            public string src { get => getAttribute("src") ?? ""; set => setAttribute("src", value); }
            public string alt { get => getAttribute("alt") ?? ""; set => setAttribute("alt", value); }
            public int width { get => int.TryParse(getAttribute("width"), out var i) ? i : 0; set => setAttribute("width", value.ToString()); }
            public int height { get => int.TryParse(getAttribute("height"), out var i) ? i : 0; set => setAttribute("height", value.ToString()); }
            public bool complete => true;
        }

        public class HTMLIFrameElement : HTMLElement
        {
            private Window _contentWindow;

            public HTMLIFrameElement() : base("iframe") { }

            public string src
            {
                get => getAttribute("src") ?? "";
                set
                {
                    setAttribute("src", value);
                    Net.LoadFrame(this, value);
                }
            }
            public string width { get => getAttribute("width") ?? ""; set => setAttribute("width", value); }
            public string height { get => getAttribute("height") ?? ""; set => setAttribute("height", value); }
            public string frameBorder { get => getAttribute("frameborder") ?? ""; set => setAttribute("frameborder", value); }
            public string name { get => getAttribute("name") ?? ""; set => setAttribute("name", value); }
            public string srcdoc
            {
                get => getAttribute("srcdoc") ?? "";
                set
                {
                    setAttribute("srcdoc", value);
                    contentDocument.write(value);
                    EventLoop.Post(() => dispatchEvent(new Event("load")));
                }
            }

            /// <summary>The frame's own window; its document starts empty.</summary>
            public Window contentWindow => _contentWindow ??= new Window(window.location.href, isFrame: true);

            public Document contentDocument => contentWindow.document;

            public override double scrollHeight => contentDocument.body.scrollHeight;
        }

        public class HTMLTableElement : HTMLElement
        {
            public HTMLTableElement() : base("table") { }
            public HTMLTableSectionElement tHead => _children.OfType<HTMLTableSectionElement>().FirstOrDefault(s => s.localName == "thead");
            /// <summary>
            /// Rows of a nested table are included in this stub, unlike the browser, whose rows
            /// leave them out.
            /// </summary>
            public HTMLCollection rows => new HTMLCollection(() => Descendants().OfType<HTMLTableRowElement>().Cast<Element>().ToList());

            public HTMLTableRowElement insertRow(int index = -1)
            {
                var body = _children.OfType<HTMLTableSectionElement>().LastOrDefault(s => s.localName == "tbody") ?? appendChild((HTMLTableSectionElement)document.createElement("tbody"));
                return body.insertRow(index);
            }

        }

        public class HTMLTableSectionElement : HTMLElement
        {
            public HTMLTableSectionElement(string tag) : base(tag) { }
            public HTMLCollection rows => new HTMLCollection(() => _children.OfType<HTMLTableRowElement>().Cast<Element>().ToList());

            public HTMLTableRowElement insertRow(int index = -1)
            {
                var row = (HTMLTableRowElement)document.createElement("tr");
                var list = _children.OfType<HTMLTableRowElement>().ToList();
                // An index past the end appends in this stub, unlike the browser, which throws an
                // IndexSizeError; insertCell does the same.
                return insertBefore(row, index < 0 || index >= list.Count ? null : list[index]);
            }

            public void deleteRow(int index)
            {
                var list = _children.OfType<HTMLTableRowElement>().ToList();
                // Any negative index deletes the last row in this stub, and an index past the end
                // does nothing, unlike the browser, which throws for both except -1.
                if (index < 0) index = list.Count - 1;
                if (index >= 0 && index < list.Count) removeChild(list[index]);
            }
        }

        public class HTMLTableRowElement : HTMLElement
        {
            public HTMLTableRowElement() : base("tr") { }
            public HTMLCollection cells => new HTMLCollection(() => _children.OfType<HTMLTableCellElement>().Cast<Element>().ToList());

            public HTMLTableCellElement insertCell(int index = -1)
            {
                var cell = (HTMLTableCellElement)document.createElement("td");
                var list = _children.OfType<HTMLTableCellElement>().ToList();
                return insertBefore(cell, index < 0 || index >= list.Count ? null : list[index]);
            }
        }

        public class HTMLTableCellElement : HTMLElement
        {
            public HTMLTableCellElement(string tag) : base(tag) { }
        }

        /// <summary>The element class the browser uses for a tag name.</summary>
        internal static HTMLElement NewElement(string tagName)
        {
            var tag = (tagName ?? "div").Trim().ToLowerInvariant();
            switch (tag)
            {
                case "div": return new HTMLDivElement();
                case "span": return new HTMLSpanElement();
                case "p": return new HTMLParagraphElement();
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": return new HTMLHeadingElement(tag);
                case "br": return new HTMLBRElement();
                case "hr": return new HTMLHRElement();
                case "pre": return new HTMLPreElement();
                case "ul": return new HTMLUListElement();
                case "ol": return new HTMLOListElement();
                case "li": return new HTMLLIElement();
                case "body": return new HTMLBodyElement();
                case "head": return new HTMLHeadElement();
                case "html": return new HTMLHtmlElement();
                case "style": return new HTMLStyleElement();
                case "script": return new HTMLScriptElement();
                case "link": return new HTMLLinkElement();
                case "canvas": return new HTMLCanvasElement();
                case "label": return new HTMLLabelElement();
                case "form": return new HTMLFormElement();
                case "button": return new HTMLButtonElement();
                case "input": return new HTMLInputElement();
                case "textarea": return new HTMLTextAreaElement();
                case "select": return new HTMLSelectElement();
                case "option": return new HTMLOptionElement();
                case "a": return new HTMLAnchorElement();
                case "img": return new HTMLImageElement();
                case "iframe": return new HTMLIFrameElement();
                case "table": return new HTMLTableElement();
                case "thead": case "tbody": case "tfoot": return new HTMLTableSectionElement(tag);
                case "tr": return new HTMLTableRowElement();
                case "td": case "th": return new HTMLTableCellElement(tag);
                // Unknown tags give a plain HTMLElement in this stub, unlike the browser, which
                // uses HTMLUnknownElement for names it does not know and that contain no hyphen.
                default: return new HTMLElement(tag);
            }
        }
    }
}
