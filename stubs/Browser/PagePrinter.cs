// Part of the stand-in browser: prints a document as text, with a number for each element a person can act on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static H5.Core.dom;

namespace BrowserStub
{
    /// <summary>
    /// Visible text in document order, one block per line; each actionable element on its own line as
    /// `[n] button: Save`, `[n] textbox: value`, `[n] [x] label`, `[n] option*: Item`, `[n] file: name`,
    /// `[n] link: text`, `[n] click: text`.
    /// </summary>
    public static class PagePrinter
    {
        private static readonly HashSet<string> Blocks = new HashSet<string>
        {
            "div", "p", "section", "article", "header", "footer", "nav", "main", "aside", "form", "fieldset",
            "ul", "ol", "li", "table", "thead", "tbody", "tfoot", "tr", "h1", "h2", "h3", "h4", "h5", "h6",
            "pre", "blockquote", "dl", "dt", "dd", "hr", "br", "iframe", "body", "figure", "figcaption", "details", "summary"
        };

        private static readonly HashSet<string> Skipped = new HashSet<string> { "script", "style", "head", "template", "noscript", "svg", "canvas" };

        private sealed class Writer
        {
            public readonly List<string> Lines = new List<string>();
            private readonly StringBuilder _line = new StringBuilder();

            public void Text(string s)
            {
                s = Regex.Replace(s ?? "", @"\s+", " ");
                if (s.Trim().Length == 0)
                {
                    if (s.Length > 0 && _line.Length > 0 && _line[_line.Length - 1] != ' ') _line.Append(' ');
                    return;
                }
                if (_line.Length > 0 && _line[_line.Length - 1] != ' ' && char.IsWhiteSpace(s[0])) _line.Append(' ');
                _line.Append(_line.Length == 0 ? s.TrimStart() : s);
            }

            public void Separator(string sep)
            {
                if (_line.Length > 0 && !_line.ToString().TrimEnd().EndsWith(sep.Trim())) _line.Append(sep);
            }

            public void Break()
            {
                var s = _line.ToString().Trim();
                if (s.Length > 0) Lines.Add(s);
                _line.Clear();
            }

            public void Line(string s)
            {
                Break();
                Lines.Add(s);
            }
        }

        [ThreadStatic] private static HashSet<Node> _consumed;

        public static string Print(HTMLElement body, List<Element> actionables)
        {
            actionables.Clear();
            _consumed = new HashSet<Node>();
            var w = new Writer();
            Walk(body, w, actionables);
            w.Break();
            return string.Join("\n", w.Lines) + "\n";
        }

        /// <summary>True when the element is not shown (display none, the hidden attribute, visibility hidden).</summary>
        public static bool IsHidden(Element e)
        {
            // Only the hidden attribute, the input type and the element's inline style are read
            // here. An element hidden by a stylesheet rule therefore counts as shown, unlike in a
            // browser, where the computed style decides.
            if (e.hasAttribute("hidden")) return true;
            if (e is HTMLElement h)
            {
                if (h.style.display.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
                if (h.style.visibility.Trim().Equals("hidden", StringComparison.OrdinalIgnoreCase)) return true;
            }
            if (e is HTMLInputElement i && i.type == "hidden") return true;
            return false;
        }

        private static string Kind(Element e)
        {
            if (e.getAttribute("role") == "option") return "option";
            switch (e)
            {
                case HTMLButtonElement _: return "button";
                case HTMLInputElement i:
                    switch (i.type)
                    {
                        case "checkbox": case "radio": return "check";
                        case "file": return "file";
                        case "button": case "submit": case "reset": return "button";
                        default: return "textbox";
                    }
                case HTMLTextAreaElement _: return "textbox";
                case HTMLSelectElement _: return "select";
                case HTMLAnchorElement a when a.hasAttribute("href") || a.HasListener("click"): return "link";
            }
            if (e.getAttribute("role") == "button" && e.HasListener("click")) return "button";
            if (e.HasListener("click")) return "click";
            return null;
        }

        private static bool OnlyCheckBoxesInside(Element e)
        {
            var inside = e.Descendants().OfType<Element>().Where(d => Kind(d) != null).ToList();
            return inside.Count > 0 && inside.All(d => Kind(d) == "check");
        }

        private static bool HasActionableInside(Element e) =>
            e.Descendants().OfType<Element>().Any(d => Kind(d) != null && !HiddenUpTo(d, e));

        private static bool HiddenUpTo(Element d, Element root)
        {
            for (Node n = d; n != null && n != root; n = n.parentNode)
            {
                if (n is Element el && IsHidden(el)) return true;
            }
            return false;
        }

        /// <summary>Visible text of a subtree, one line.</summary>
        public static string VisibleText(Node n)
        {
            var sb = new StringBuilder();
            Collect(n, sb);
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        private static void Collect(Node n, StringBuilder sb)
        {
            if (n is Text t)
            {
                sb.Append(t.data);
                return;
            }
            if (n is Element e)
            {
                if (IsHidden(e) || Skipped.Contains(e.localName)) return;
                sb.Append(' ');
                if (e is HTMLInputElement i && (i.type == "button" || i.type == "submit")) sb.Append(i.value);
            }
            foreach (var c in n.childNodes) Collect(c, sb);
            if (n is Element) sb.Append(' ');
        }

        /// <summary>Elements whose text does not run into the text beside them.</summary>
        private static bool Spaced(Element e) =>
            Blocks.Contains(e.localName) || e.localName == "label" || e.localName == "td" || e.localName == "th" || Kind(e) != null;

        private static void Walk(Node node, Writer w, List<Element> acts)
        {
            foreach (var child in node.childNodes)
            {
                if (_consumed.Contains(child)) continue;
                if (child is Text t)
                {
                    w.Text(t.data);
                    continue;
                }
                if (!(child is Element e)) continue;
                if (IsHidden(e) || Skipped.Contains(e.localName)) continue;

                var block = Blocks.Contains(e.localName);
                var cell = e.localName == "td" || e.localName == "th";
                if (block) w.Break();
                else w.Text(" ");
                if (cell) w.Separator(" | ");

                var kind = Kind(e);
                if (kind == "click" && OnlyCheckBoxesInside(e)) kind = null;
                if (kind == null)
                {
                    Walk(e, w, acts);
                }
                else
                {
                    PrintActionable(e, kind, w, acts);
                }

                if (block) w.Break();
                else w.Text(" ");
            }
        }

        private static string Clip(string s, int max = 160)
        {
            s = (s ?? "").Replace("\r", "").Replace("\n", "\\n");
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        private static void PrintActionable(Element e, string kind, Writer w, List<Element> acts)
        {
            var disabled = e.hasAttribute("disabled") || e.getAttribute("aria-disabled") == "true" ? " (disabled)" : "";
            switch (kind)
            {
                case "textbox":
                {
                    acts.Add(e);
                    var value = e is HTMLInputElement i ? i.value : ((HTMLTextAreaElement)e).value;
                    var placeholder = e.getAttribute("placeholder");
                    if (e is HTMLInputElement pw && pw.type == "password" && !string.IsNullOrEmpty(value)) value = new string('*', value.Length);
                    var shown = string.IsNullOrEmpty(value) ? (string.IsNullOrEmpty(placeholder) ? "" : "(" + placeholder + ")") : Clip(value);
                    w.Line("[" + acts.Count + "] textbox: " + shown + disabled);
                    return;
                }
                case "check":
                {
                    acts.Add(e);
                    var input = (HTMLInputElement)e;
                    var label = LabelOf(input);
                    w.Line("[" + acts.Count + "] [" + (input.@checked ? "x" : " ") + "] " + label + disabled);
                    return;
                }
                case "file":
                {
                    acts.Add(e);
                    var input = (HTMLInputElement)e;
                    var names = string.Join(", ", input.files.Select(f => f.name));
                    w.Line("[" + acts.Count + "] file: " + names + disabled);
                    return;
                }
                case "select":
                {
                    acts.Add(e);
                    var sel = (HTMLSelectElement)e;
                    var opts = string.Join(" / ", sel.options.Select(o => (o.selected ? "*" : "") + o.text));
                    w.Line("[" + acts.Count + "] select: " + opts + disabled);
                    return;
                }
            }

            // Buttons, options, links and anything with a click handler. Nested ones that show the same thing (a nav
            // item holding a link holding a button) get one number: the innermost, whose click reaches them all.
            var chain = Chain(e);
            var selected = chain.Any(c => c.getAttribute("aria-selected") == "true");
            if (chain.Count > 1)
            {
                disabled = chain.Any(c => c.hasAttribute("disabled") || c.getAttribute("aria-disabled") == "true") ? " (disabled)" : "";
                kind = new[] { "option", "link", "button", "click" }.First(k => chain.Any(c => Kind(c) == k));
                e = chain[chain.Count - 1];
            }
            var inside = HasActionableInside(e);
            acts.Add(e);
            var n = acts.Count;
            var prefix = kind == "option" ? "option" + (selected ? "*" : "") : kind;
            var title = e.getAttribute("title") ?? e.getAttribute("aria-label") ?? "";
            if (!inside)
            {
                var text = VisibleText(e);
                if (text.Length == 0) text = title.Length > 0 ? "(" + title + ")" : "";
                w.Line("[" + n + "] " + prefix + ": " + Clip(text) + disabled);
                return;
            }

            // A clickable area holding other actionable elements: its own line, then its content as usual.
            var own = VisibleText(e);
            w.Line("[" + n + "] " + prefix + ": " + Clip(own.Length > 0 ? own : title, 60) + disabled);
            Walk(e, w, acts);
            w.Break();
        }

        /// <summary>
        /// The element and its single line of nested actionable descendants when they all show the same text;
        /// otherwise just the element.
        /// </summary>
        private static List<Element> Chain(Element e)
        {
            var chain = new List<Element> { e };
            var text = VisibleText(e);
            var current = e;
            while (true)
            {
                var inner = current.Descendants().OfType<Element>().Where(d => Kind(d) != null && Kind(d) != "textbox" && Kind(d) != "check" && Kind(d) != "file" && Kind(d) != "select" && !HiddenUpTo(d, current)).ToList();
                if (inner.Count == 0) break;
                var top = inner.Where(d => !inner.Any(o => o != d && o.contains(d))).ToList();
                if (top.Count != 1 || VisibleText(top[0]) != text) break;
                if (inner.Any(d => !top[0].contains(d) && d != top[0])) break;
                chain.Add(top[0]);
                current = top[0];
            }
            var hasInputs = e.Descendants().OfType<Element>().Any(d => (Kind(d) == "textbox" || Kind(d) == "check" || Kind(d) == "file" || Kind(d) == "select") && !HiddenUpTo(d, e));
            return hasInputs ? new List<Element> { e } : chain;
        }

        /// <summary>The label of a check box: its label element, or the text of the smallest container around it.</summary>
        private static string LabelOf(HTMLInputElement input)
        {
            var id = input.getAttribute("id");
            if (!string.IsNullOrEmpty(id) && input.ownerDocument != null)
            {
                var label = input.ownerDocument.Descendants().OfType<HTMLLabelElement>().FirstOrDefault(l => l.htmlFor == id);
                if (label != null)
                {
                    foreach (var d in label.Descendants()) if (d is Text) _consumed.Add(d);
                    return VisibleText(label);
                }
            }
            var aria = input.getAttribute("aria-label");
            if (!string.IsNullOrEmpty(aria)) return aria;
            Node n = input.parentNode;
            for (int depth = 0; depth < 3 && n is Element container; depth++, n = n.parentNode)
            {
                var others = container.Descendants().OfType<Element>().Count(d => d != input && Kind(d) != null && Kind(d) != "click");
                if (others > 0) break;
                var text = VisibleText(container);
                if (text.Length > 0)
                {
                    foreach (var d in container.Descendants()) if (d is Text) _consumed.Add(d);
                    return Clip(text, 120);
                }
            }
            return "";
        }
    }
}
