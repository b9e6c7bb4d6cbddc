// Stand-in for the browser DOM that H5.Core.dom binds to: nodes, elements, events and styles kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace H5.Core
{
    public static partial class dom
    {
        public class EventInit
        {
            public bool bubbles;
            public bool cancelable;
        }

        public class Event
        {
            public Event(string type) : this(type, null) { }

            public Event(string type, EventInit eventInitDict)
            {
                this.type = type;
                bubbles = eventInitDict?.bubbles ?? false;
                cancelable = eventInitDict?.cancelable ?? false;
                timeStamp = EventLoop.Now;
            }

            public string type { get; }
            public bool bubbles { get; set; }
            public bool cancelable { get; set; }
            public bool defaultPrevented { get; private set; }
            public bool isTrusted { get; set; }
            public double timeStamp { get; }
            public EventTarget target { get; set; }
            public EventTarget currentTarget { get; set; }
            public int eventPhase { get; set; }
            internal bool PropagationStopped;
            internal bool ImmediateStopped;

            public void preventDefault()
            {
                if (cancelable) defaultPrevented = true;
            }

            public void stopPropagation() => PropagationStopped = true;

            public void stopImmediatePropagation()
            {
                PropagationStopped = true;
                ImmediateStopped = true;
            }
        }

        public class UIEvent : Event
        {
            public UIEvent(string type, EventInit init = null) : base(type, init) { }
            public double detail { get; set; }
            /// <summary>
            /// view always gives the window here; a UIEvent constructed in the browser without a
            /// view has null.
            /// </summary>
            public Window view => window;
        }

        public class FocusEvent : UIEvent
        {
            public FocusEvent(string type, EventInit init = null) : base(type, init) { }
            public EventTarget relatedTarget { get; set; }
        }

        public class MouseEvent : UIEvent
        {
            public MouseEvent(string type, EventInit init = null) : base(type, init) { }
            public double clientX { get; set; }
            public double clientY { get; set; }
            public double x => clientX;
            public double y => clientY;
            public double offsetX { get; set; }
            public double offsetY { get; set; }
            public int button { get; set; }
            public int buttons { get; set; }
            public bool ctrlKey { get; set; }
            public bool shiftKey { get; set; }
            public bool altKey { get; set; }
            public bool metaKey { get; set; }
            public EventTarget relatedTarget { get; set; }
        }

        public class KeyboardEvent : UIEvent
        {
            public KeyboardEvent(string type, EventInit init = null) : base(type, init) { }
            public string key { get; set; }
            public string code { get; set; }
            public int keyCode { get; set; }
            public int which => keyCode;
            public bool ctrlKey { get; set; }
            public bool shiftKey { get; set; }
            public bool altKey { get; set; }
            public bool metaKey { get; set; }
            public bool repeat { get; set; }
        }

        public class InputEvent : UIEvent
        {
            public InputEvent(string type, EventInit init = null) : base(type, init) { }
            public string data { get; set; }
            public string inputType { get; set; }
        }

        public class ProgressEvent : Event
        {
            public ProgressEvent(string type, EventInit init = null) : base(type, init) { }
            public bool lengthComputable { get; set; }
            public double loaded { get; set; }
            public double total { get; set; }
        }

        public class HashChangeEvent : Event
        {
            public HashChangeEvent(string type, EventInit init = null) : base(type, init) { }
            public string oldURL { get; set; }
            public string newURL { get; set; }
        }

        /// <summary>Anything events are sent to. The on* handler properties of the browser sit here for all targets.</summary>
        public class EventTarget
        {
            private readonly Dictionary<string, List<Delegate>> _listeners = new Dictionary<string, List<Delegate>>();
            private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

            public void addEventListener(string type, Action<Event> listener) => AddListener(type, listener);
            public void addEventListener(string type, Action listener) => AddListener(type, listener);
            /// <summary>
            /// The useCapture flag is ignored here, so capture listeners run with the others during
            /// the bubbling pass. The browser runs them in a capture phase first and treats capture
            /// and non-capture registrations as separate.
            /// </summary>
            public void addEventListener(string type, Action<Event> listener, bool useCapture) => AddListener(type, listener);
            public void addEventListener(string type, Action listener, bool useCapture) => AddListener(type, listener);
            public void removeEventListener(string type, Action<Event> listener) => RemoveListener(type, listener);
            public void removeEventListener(string type, Action listener) => RemoveListener(type, listener);
            public void removeEventListener(string type, Action<Event> listener, bool useCapture) => RemoveListener(type, listener);
            public void removeEventListener(string type, Action listener, bool useCapture) => RemoveListener(type, listener);

            private void AddListener(string type, Delegate listener)
            {
                if (listener == null) return;
                if (!_listeners.TryGetValue(type, out var list)) _listeners[type] = list = new List<Delegate>();
                if (!list.Contains(listener)) list.Add(listener);
            }

            private void RemoveListener(string type, Delegate listener)
            {
                if (listener != null && _listeners.TryGetValue(type, out var list)) list.Remove(listener);
            }

            /// <summary>True when a listener or an on* handler for the event type is present.</summary>
            public bool HasListener(string type) =>
                (_listeners.TryGetValue(type, out var list) && list.Count > 0) || (_handlers.TryGetValue(type, out var h) && h != null);

            /// <summary>The next target when an event bubbles.</summary>
            protected internal virtual EventTarget ParentTarget => null;

            /// <summary>
            /// Unlike the browser, target is set only when it is still null, so a re-dispatched
            /// event keeps its first target. The stop flags are also never cleared after dispatch,
            /// so a re-dispatched event that was stopped earlier still stops after the first
            /// target. There is no capture phase.
            /// </summary>
            public bool dispatchEvent(Event e)
            {
                if (e.target == null) e.target = this;
                var path = new List<EventTarget>();
                for (var t = this; t != null; t = t.ParentTarget) path.Add(t);
                for (int i = 0; i < path.Count; i++)
                {
                    if (i > 0 && !e.bubbles) break;
                    e.eventPhase = i == 0 ? 2 : 3;
                    path[i].InvokeListeners(e);
                    if (e.PropagationStopped) break;
                }
                e.currentTarget = null;
                e.eventPhase = 0;
                return !e.defaultPrevented;
            }

            internal void InvokeListeners(Event e)
            {
                e.currentTarget = this;
                if (_listeners.TryGetValue(e.type, out var list))
                {
                    foreach (var l in list.ToArray())
                    {
                        CallHandler(l, e);
                        if (e.ImmediateStopped) return;
                    }
                }
                // The on* handler always runs after all added listeners, and it is skipped after
                // stopImmediatePropagation. The browser instead runs a handler at the position
                // where it was first set among the listeners.
                if (_handlers.TryGetValue(e.type, out var h) && h != null)
                {
                    CallHandler(h, e);
                }
            }

            private static void CallHandler(Delegate d, Event e)
            {
                try
                {
                    switch (d)
                    {
                        case Action<Event> a: a(e); break;
                        case Action a0: a0(); break;
                        case Action<MouseEvent> am: am(e as MouseEvent ?? new MouseEvent(e.type)); break;
                        case Action<KeyboardEvent> ak: ak(e as KeyboardEvent ?? new KeyboardEvent(e.type)); break;
                        case Action<FocusEvent> af: af(e as FocusEvent ?? new FocusEvent(e.type)); break;
                        case Action<ProgressEvent> ap: ap(e as ProgressEvent ?? new ProgressEvent(e.type)); break;
                        case Action<HashChangeEvent> ah: ah(e as HashChangeEvent ?? new HashChangeEvent(e.type)); break;
                        case Func<Event, object> f: f(e); break;
                        default: d.DynamicInvoke(e); break;
                    }
                }
                catch (Exception ex)
                {
                    // As in a browser, a failing listener does not stop the others.
                    var inner = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                    lock (EventLoop.Errors) EventLoop.Errors.Add(inner);
                    System.Console.Error.WriteLine("[event " + e.type + "] uncaught: " + inner);
                }
            }

            private T GetHandler<T>(string type) where T : Delegate => _handlers.TryGetValue(type, out var d) ? d as T : null;
            private void SetHandler(string type, Delegate d) => _handlers[type] = d;
            protected T GetHandlerOf<T>(string type) where T : Delegate => GetHandler<T>(type);
            protected void SetHandlerOf(string type, Delegate d) => SetHandler(type, d);

            public Action<MouseEvent> onclick { get => GetHandler<Action<MouseEvent>>("click"); set => SetHandler("click", value); }
            public Action<MouseEvent> onmouseenter { get => GetHandler<Action<MouseEvent>>("mouseenter"); set => SetHandler("mouseenter", value); }
            public Action<MouseEvent> onmouseleave { get => GetHandler<Action<MouseEvent>>("mouseleave"); set => SetHandler("mouseleave", value); }
            public Action<Event> oninput { get => GetHandler<Action<Event>>("input"); set => SetHandler("input", value); }
            public Action<KeyboardEvent> onkeydown { get => GetHandler<Action<KeyboardEvent>>("keydown"); set => SetHandler("keydown", value); }
            public Action<Event> onfocus { get => GetHandler<Action<Event>>("focus"); set => SetHandler("focus", value); }
            public Action<Event> onload { get => GetHandler<Action<Event>>("load"); set => SetHandler("load", value); }
            public Action<Event> onerror { get => GetHandler<Action<Event>>("error"); set => SetHandler("error", value); }
        }

        public class NodeList : IEnumerable<Node>
        {
            internal readonly List<Node> Items;
            internal NodeList(List<Node> items) { Items = items; }
            public int length => Items.Count;
            public Node this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;
            public Node item(int index) => this[index];
            public IEnumerator<Node> GetEnumerator() => Items.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class HTMLCollection : IEnumerable<Element>
        {
            private readonly Func<List<Element>> _items;
            internal HTMLCollection(Func<List<Element>> items) { _items = items; }
            public int length => _items().Count;
            public Element this[int index] { get { var l = _items(); return index >= 0 && index < l.Count ? l[index] : null; } }
            public Element item(int index) => this[index];
            public IEnumerator<Element> GetEnumerator() => _items().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class Node : EventTarget
        {
            internal readonly List<Node> _children = new List<Node>();
            private NodeList _childList;

            public const int ELEMENT_NODE = 1;
            public const int TEXT_NODE = 3;
            public const int COMMENT_NODE = 8;
            public const int DOCUMENT_NODE = 9;
            public const int DOCUMENT_FRAGMENT_NODE = 11;

            public virtual int nodeType => 0;
            public virtual string nodeName => "";
            public virtual string nodeValue { get => null; set { } }
            public Node parentNode { get; internal set; }
            public Element parentElement => parentNode as Element;
            public NodeList childNodes => _childList ??= new NodeList(_children);
            public Node firstChild => _children.Count > 0 ? _children[0] : null;
            public Node lastChild => _children.Count > 0 ? _children[_children.Count - 1] : null;
            public Node nextSibling => Sibling(1);
            public Document ownerDocument { get; internal set; }

            protected internal override EventTarget ParentTarget => parentNode is Document d ? (EventTarget)d : parentNode;

            private Node Sibling(int delta)
            {
                if (parentNode == null) return null;
                var i = parentNode._children.IndexOf(this) + delta;
                return i >= 0 && i < parentNode._children.Count ? parentNode._children[i] : null;
            }

            /// <summary>True when the node is in a document (as the browser's isConnected).</summary>
            public bool isConnected
            {
                get
                {
                    Node n = this;
                    while (n.parentNode != null) n = n.parentNode;
                    return n is Document;
                }
            }


            public bool contains(Node other)
            {
                for (var n = other; n != null; n = n.parentNode) if (n == this) return true;
                return false;
            }

            public T appendChild<T>(T newChild) where T : Node => insertBefore(newChild, null);

            public T insertBefore<T>(T newChild, Node refChild) where T : Node
            {
                if (newChild == null) throw new ArgumentNullException(nameof(newChild));
                if (newChild.contains(this)) throw new InvalidOperationException("HierarchyRequestError: the new child contains the parent");
                if (refChild != null && refChild.parentNode != this) throw new InvalidOperationException("NotFoundError: the reference node is not a child of this node");
                if (newChild is DocumentFragment frag)
                {
                    foreach (var c in frag._children.ToArray()) insertBefore(c, refChild);
                    return newChild;
                }
                if (ReferenceEquals(newChild, refChild)) return newChild;
                newChild.parentNode?.DetachChild(newChild);
                var index = refChild == null ? _children.Count : _children.IndexOf(refChild);
                _children.Insert(index, newChild);
                newChild.parentNode = this;
                newChild.SetOwner(ownerDocument ?? this as Document);
                return newChild;
            }

            public T removeChild<T>(T oldChild) where T : Node
            {
                if (oldChild == null || oldChild.parentNode != this) throw new InvalidOperationException("NotFoundError: the node is not a child of this node");
                DetachChild(oldChild);
                return oldChild;
            }

            public T replaceChild<T>(Node newChild, T oldChild) where T : Node
            {
                if (oldChild == null || oldChild.parentNode != this) throw new InvalidOperationException("NotFoundError: the node is not a child of this node");
                if (ReferenceEquals(newChild, oldChild)) return oldChild;
                insertBefore(newChild, oldChild);
                DetachChild(oldChild);
                return oldChild;
            }

            internal void DetachChild(Node child)
            {
                _children.Remove(child);
                child.parentNode = null;
            }

            internal void SetOwner(Document d)
            {
                if (d == null) return;
                ownerDocument = d;
                foreach (var c in _children) c.SetOwner(d);
            }

            internal void RemoveAllChildren()
            {
                foreach (var c in _children.ToArray()) DetachChild(c);
            }

            public virtual string textContent
            {
                get
                {
                    var sb = new StringBuilder();
                    AppendText(sb);
                    return sb.ToString();
                }
                set
                {
                    RemoveAllChildren();
                    if (!string.IsNullOrEmpty(value)) appendChild(new Text(value));
                }
            }

            internal virtual void AppendText(StringBuilder sb)
            {
                foreach (var c in _children) c.AppendText(sb);
            }

            public virtual Node cloneNode(bool deep = false)
            {
                var copy = CloneSelf();
                if (deep) foreach (var c in _children) copy.appendChild(c.cloneNode(true));
                return copy;
            }

            protected virtual Node CloneSelf() => new Node();

            /// <summary>All descendants in document order.</summary>
            public IEnumerable<Node> Descendants()
            {
                foreach (var c in _children.ToArray())
                {
                    yield return c;
                    foreach (var d in c.Descendants()) yield return d;
                }
            }

            internal virtual void AppendHtml(StringBuilder sb)
            {
                foreach (var c in _children) c.AppendHtml(sb);
            }
        }

        public class CharacterData : Node
        {
            public string data { get; set; } = "";
            public int length => data?.Length ?? 0;
            public override string nodeValue { get => data; set => data = value ?? ""; }
            public override string textContent { get => data; set => data = value ?? ""; }
            internal override void AppendText(StringBuilder sb) => sb.Append(data);
            public void remove() => parentNode?.removeChild(this);
        }

        public class Text : CharacterData
        {
            public Text() { }
            public Text(string data) { this.data = data ?? ""; }
            public override int nodeType => TEXT_NODE;
            public override string nodeName => "#text";
            protected override Node CloneSelf() => new Text(data);
            internal override void AppendHtml(StringBuilder sb) => sb.Append(WebUtility.HtmlEncode(data));
        }

        public class Comment : CharacterData
        {
            public Comment(string data) { this.data = data ?? ""; }
            public override int nodeType => COMMENT_NODE;
            public override string nodeName => "#comment";
            internal override void AppendText(StringBuilder sb) { }
            protected override Node CloneSelf() => new Comment(data);
            internal override void AppendHtml(StringBuilder sb) => sb.Append("<!--").Append(data).Append("-->");
        }

        public class DocumentFragment : Node
        {
            public override int nodeType => DOCUMENT_FRAGMENT_NODE;
            public override string nodeName => "#document-fragment";
            protected override Node CloneSelf() => new DocumentFragment();
            public HTMLCollection children => new HTMLCollection(() => _children.OfType<Element>().ToList());
        }

        public class DOMTokenList : IEnumerable<string>
        {
            private readonly Element _owner;
            internal DOMTokenList(Element owner) { _owner = owner; }

            private List<string> Tokens() =>
                (_owner.getAttribute("class") ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

            private void Save(List<string> tokens) => _owner.setAttribute("class", string.Join(" ", tokens));

            public int length => Tokens().Count;
            public string this[int index] => item(index);
            public string item(int index) { var t = Tokens(); return index >= 0 && index < t.Count ? t[index] : null; }
            public bool contains(string token) => Tokens().Contains(token);

            public void add(params string[] tokens)
            {
                var t = Tokens();
                // The browser throws for an empty token or one containing whitespace. Here
                // all-whitespace tokens are skipped silently, and a token such as "a b" is stored
                // as given.
                foreach (var x in tokens) if (!string.IsNullOrWhiteSpace(x) && !t.Contains(x)) t.Add(x);
                Save(t);
            }

            public void remove(params string[] tokens)
            {
                // Save always writes the class attribute, so removing from an element that has no
                // class attribute creates class="" here. The browser leaves the attribute absent
                // when the token set is empty.
                var t = Tokens();
                t.RemoveAll(tokens.Contains);
                Save(t);
            }

            public bool toggle(string token)
            {
                if (contains(token)) { remove(token); return false; }
                add(token);
                return true;
            }

            public bool toggle(string token, bool force)
            {
                if (force) add(token); else remove(token);
                return force;
            }

            public bool replace(string oldToken, string newToken)
            {
                var t = Tokens();
                var i = t.IndexOf(oldToken);
                if (i < 0) return false;
                t[i] = newToken;
                Save(t.Distinct().ToList());
                return true;
            }

            public string value { get => _owner.getAttribute("class") ?? ""; set => _owner.setAttribute("class", value); }
            public override string ToString() => value;
            public IEnumerator<string> GetEnumerator() => Tokens().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Attr objects from NamedNodeMap are fresh copies here, so setting value does not change
        /// the element, unlike the browser's live Attr.
        /// </summary>
        public class Attr
        {
            public string name { get; internal set; }
            public string value { get; set; }
            public string localName => name;
        }

        public class NamedNodeMap : IEnumerable<Attr>
        {
            private readonly Element _owner;
            internal NamedNodeMap(Element owner) { _owner = owner; }
            public int length => _owner._attributes.Count;
            public Attr this[int index] => item(index);
            public Attr this[string name] => getNamedItem(name);
            public Attr item(int index) => index >= 0 && index < _owner._attributes.Count ? new Attr { name = _owner._attributes[index].Key, value = _owner._attributes[index].Value } : null;
            public Attr getNamedItem(string name) => _owner.hasAttribute(name) ? new Attr { name = name.ToLowerInvariant(), value = _owner.getAttribute(name) } : null;
            public IEnumerator<Attr> GetEnumerator() => Enumerable.Range(0, length).Select(item).ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class DOMRect
        {
            public double x { get; set; }
            public double y { get; set; }
            public double width { get; set; }
            public double height { get; set; }
            public double top => y;
            public double left => x;
            public double right => x + width;
            public double bottom => y + height;
        }

        public class Element : Node
        {
            internal readonly List<KeyValuePair<string, string>> _attributes = new List<KeyValuePair<string, string>>();
            private DOMTokenList _classList;

            public Element(string tagName) { localName = (tagName ?? "div").ToLowerInvariant(); }

            public string localName { get; }
            public string tagName => localName.ToUpperInvariant();
            public override string nodeName => tagName;
            public override int nodeType => ELEMENT_NODE;

            public string id { get => getAttribute("id") ?? ""; set => setAttribute("id", value); }
            public string className { get => getAttribute("class") ?? ""; set => setAttribute("class", value); }
            public DOMTokenList classList => _classList ??= new DOMTokenList(this);
            public NamedNodeMap attributes => new NamedNodeMap(this);

            public string getAttribute(string name)
            {
                name = name.ToLowerInvariant();
                foreach (var a in _attributes) if (a.Key == name) return a.Value;
                return null;
            }

            public void setAttribute(string name, string value)
            {
                name = name.ToLowerInvariant();
                value ??= "null";
                for (int i = 0; i < _attributes.Count; i++)
                {
                    if (_attributes[i].Key == name)
                    {
                        _attributes[i] = new KeyValuePair<string, string>(name, value);
                        OnAttributeChanged(name, value);
                        return;
                    }
                }
                _attributes.Add(new KeyValuePair<string, string>(name, value));
                OnAttributeChanged(name, value);
            }

            public void setAttribute(string name, object value) => setAttribute(name, value is bool b ? (b ? "true" : "false") : value?.ToString());

            public void removeAttribute(string name)
            {
                name = name.ToLowerInvariant();
                if (_attributes.RemoveAll(a => a.Key == name) > 0) OnAttributeChanged(name, null);
            }

            public bool hasAttribute(string name) => getAttribute(name) != null;

            public bool toggleAttribute(string name)
            {
                if (hasAttribute(name)) { removeAttribute(name); return false; }
                setAttribute(name, "");
                return true;
            }

            public bool toggleAttribute(string name, bool force)
            {
                if (force) { if (!hasAttribute(name)) setAttribute(name, ""); }
                else removeAttribute(name);
                return force;
            }

            protected virtual void OnAttributeChanged(string name, string value) { }

            internal void SetBoolAttribute(string name, bool on)
            {
                if (on) { if (!hasAttribute(name)) setAttribute(name, ""); }
                else removeAttribute(name);
            }

            public HTMLCollection children => new HTMLCollection(() => _children.OfType<Element>().ToList());
            public Element lastElementChild => _children.OfType<Element>().LastOrDefault();
            public Element nextElementSibling
            {
                get
                {
                    if (parentNode == null) return null;
                    var siblings = parentNode._children;
                    for (int i = siblings.IndexOf(this) + 1; i < siblings.Count; i++) if (siblings[i] is Element e) return e;
                    return null;
                }
            }
            public Element previousElementSibling
            {
                get
                {
                    if (parentNode == null) return null;
                    var siblings = parentNode._children;
                    for (int i = siblings.IndexOf(this) - 1; i >= 0; i--) if (siblings[i] is Element e) return e;
                    return null;
                }
            }

            public void remove() => parentNode?.removeChild(this);

            public void append(params object[] nodes)
            {
                // A null argument becomes an empty text node here, while the browser inserts the
                // text "null".
                foreach (var n in nodes) appendChild(n as Node ?? new Text(n?.ToString()));
            }

            public void prepend(params object[] nodes)
            {
                var first = firstChild;
                foreach (var n in nodes) insertBefore(n as Node ?? new Text(n?.ToString()), first);
            }

            public void replaceWith(params object[] nodes)
            {
                var parent = parentNode;
                if (parent == null) return;
                foreach (var n in nodes) parent.insertBefore(n as Node ?? new Text(n?.ToString()), this);
                remove();
            }

            public void replaceChildren(params object[] nodes)
            {
                RemoveAllChildren();
                append(nodes);
            }

            public Element insertAdjacentElement(string position, Element element)
            {
                // An unknown position is ignored here and the element is returned. The browser
                // throws a SyntaxError, and it returns null for beforebegin or afterend when there
                // is no parent.
                switch ((position ?? "").ToLowerInvariant())
                {
                    case "beforebegin": parentNode?.insertBefore(element, this); break;
                    case "afterbegin": insertBefore(element, firstChild); break;
                    case "beforeend": appendChild(element); break;
                    case "afterend": parentNode?.insertBefore(element, nextSibling); break;
                }
                return element;
            }

            /// <summary>Setting stores the text with the tags stripped; reading gives the children as HTML.</summary>
            public string innerHTML
            {
                get
                {
                    var sb = new StringBuilder();
                    base.AppendHtml(sb);
                    return sb.ToString();
                }
                set
                {
                    RemoveAllChildren();
                    var text = HtmlToText(value);
                    if (text.Length > 0) appendChild(new Text(text));
                }
            }

            public string outerHTML
            {
                get
                {
                    var sb = new StringBuilder();
                    AppendHtml(sb);
                    return sb.ToString();
                }
            }

            internal static string HtmlToText(string html)
            {
                if (string.IsNullOrEmpty(html)) return "";
                var s = Regex.Replace(html, @"<(br|/p|/div|/li|/h\d|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"<(script|style)\b[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                s = Regex.Replace(s, @"<[^>]*>", "");
                return WebUtility.HtmlDecode(s);
            }

            /// <summary>
            /// Every element gets an end tag here, so a br serializes as "&lt;br&gt;&lt;/br&gt;",
            /// and text inside script or style is HTML-encoded. The browser writes void elements
            /// without an end tag and leaves script and style text raw.
            /// </summary>
            internal override void AppendHtml(StringBuilder sb)
            {
                sb.Append('<').Append(localName);
                foreach (var a in _attributes) sb.Append(' ').Append(a.Key).Append("=\"").Append(WebUtility.HtmlEncode(a.Value)).Append('"');
                sb.Append('>');
                base.AppendHtml(sb);
                sb.Append("</").Append(localName).Append('>');
            }

            protected override Node CloneSelf()
            {
                var e = document.createElement(localName);
                foreach (var a in _attributes) e.setAttribute(a.Key, a.Value);
                return e;
            }

            /// <summary>
            /// These are fixed at 0 because nothing is laid out here, whereas the browser reports
            /// the rendered sizes.
            /// </summary>
            public virtual double scrollHeight => 0;
            public double clientWidth => 0;
            public double clientHeight => 0;
        }
    }
}
