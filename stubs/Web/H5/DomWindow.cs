// Stand-in for the browser's window, document, location, history, storage and console (H5.Core.dom statics).
using System;
using System.Collections.Generic;
using System.Linq;

namespace H5.Core
{
    public static partial class dom
    {
        private static Window _window = new Window("http://localhost/");

        /// <summary>The page's window. <see cref="ResetWindow"/> starts a new page.</summary>
        public static Window window => _window;

        public static Document document => _window.document;

        public static BrowserConsole console { get; } = new BrowserConsole();

        /// <summary>Starts a new, empty page at the given address (storage is kept when asked).</summary>
        public static Window ResetWindow(string url, bool keepStorage = true)
        {
            var old = _window;
            _window = new Window(url);
            if (keepStorage && old != null)
            {
                _window.localStorage = old.localStorage;
                _window.sessionStorage = old.sessionStorage;
                _window.document.cookie = old.document.cookie;
            }
            return _window;
        }

        public static double setTimeout(Action<object> handler, int timeout = 0) => window.setTimeout(handler, timeout);
        public static void clearTimeout(double id) => window.clearTimeout(id);
        public static double setInterval(Action<object> handler, int timeout = 0) => window.setInterval(handler, timeout);
        public static double setInterval(Delegate handler, int timeout = 0) => window.setInterval(handler, timeout);
        public static void clearInterval(double id) => window.clearInterval(id);
        public static double requestAnimationFrame(Action<double> callback) => window.requestAnimationFrame(callback);
        public static void cancelAnimationFrame(double id) => window.cancelAnimationFrame(id);
        public static void alert(string message) => window.alert(message);
        public static bool confirm(string message) => window.confirm(message);
        public static string encodeURIComponent(string s) => Script.EncodeURIComponent(s);

        public class BrowserConsole
        {
            /// <summary>Everything written, newest last.</summary>
            public List<string> Lines { get; } = new List<string>();

            private void Write(string level, object[] args)
            {
                var line = string.Join(" ", (args ?? new object[] { null }).Select(a => a?.ToString() ?? "null"));
                lock (Lines) Lines.Add(level + ": " + line);
                System.Console.Error.WriteLine("[console." + level + "] " + line);
            }

            public void log(params object[] args) => Write("log", args);
            public void info(params object[] args) => Write("info", args);
            public void debug(params object[] args) => Write("debug", args);
            public void warn(params object[] args) => Write("warn", args);
            public void error(params object[] args) => Write("error", args);
            public void trace(params object[] args) => Write("trace", args);
        }

        public class Storage
        {
            private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

            public int length => _items.Count;
            public string key(int index) => index >= 0 && index < _items.Count ? _items[index].Key : null;

            public string getItem(string key)
            {
                foreach (var i in _items) if (i.Key == key) return i.Value;
                return null;
            }

            public void setItem(string key, string value)
            {
                value ??= "null";
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Key == key)
                    {
                        _items[i] = new KeyValuePair<string, string>(key, value);
                        return;
                    }
                }
                _items.Add(new KeyValuePair<string, string>(key, value));
            }

            public void removeItem(string key) => _items.RemoveAll(i => i.Key == key);
            public void clear() => _items.Clear();
            public string this[string key] { get => getItem(key); set => setItem(key, value); }
        }

        public class Location
        {
            private readonly Window _window;
            private Uri _uri;

            internal Location(Window window, string url)
            {
                _window = window;
                _uri = new Uri(url, UriKind.Absolute);
            }

            internal void SetSilently(string url) => _uri = Resolve(url);

            internal Uri Resolve(string url) => new Uri(_uri, url ?? "");

            /// <summary>
            /// Setting moves the page: a change of the hash only fires "hashchange" (later, on the loop);
            /// any other address asks the browser for a new page.
            /// </summary>
            public string href
            {
                get => _uri.AbsoluteUri;
                set => Navigate(value, false);
            }

            public string hash
            {
                get => _uri.Fragment.Length > 1 ? _uri.Fragment : "";
                set
                {
                    var h = value ?? "";
                    if (!h.StartsWith("#")) h = "#" + h;
                    var b = new UriBuilder(_uri) { Fragment = h.Substring(1) };
                    Navigate(b.Uri.AbsoluteUri, false);
                }
            }

            public string origin => _uri.Scheme + "://" + _uri.Authority;
            public string host => _uri.Authority;
            public string port => _uri.IsDefaultPort ? "" : _uri.Port.ToString();
            public string search => _uri.Query.Length > 1 ? _uri.Query : "";

            public void assign(string url) => Navigate(url, false);
            /// <summary>
            /// Unlike the browser, where replace swaps the current history entry, this goes through
            /// the same path as assign, so a hash-only change here adds a new history entry.
            /// </summary>
            public void replace(string url) => Navigate(url, false);
            public void reload() => _window.RequestNavigation(href, true);
            public override string ToString() => href;

            private void Navigate(string url, bool reload)
            {
                var old = _uri;
                var next = Resolve(url);
                var sameDocument = next.GetLeftPart(UriPartial.Query) == old.GetLeftPart(UriPartial.Query) && next.Fragment.Length > 0;
                if (sameDocument)
                {
                    if (next.Fragment == old.Fragment) return;
                    _uri = next;
                    _window.history.Push(next.AbsoluteUri);
                    _window.FireHashChange(old.AbsoluteUri, next.AbsoluteUri);
                    return;
                }
                _window.RequestNavigation(next.AbsoluteUri, reload);
            }
        }

        public class History
        {
            private readonly Window _window;
            private readonly List<string> _entries = new List<string>();
            private int _index;

            internal History(Window window, string url)
            {
                _window = window;
                _entries.Add(url);
            }

            public int length => _entries.Count;
            public object state { get; private set; }

            internal void Push(string url)
            {
                _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
                _entries.Add(url);
                _index = _entries.Count - 1;
            }

            public void pushState(object data, string title, string url = null)
            {
                state = data;
                if (url != null) _window.location.SetSilently(url);
                Push(_window.location.href);
            }

            public void replaceState(object data, string title, string url = null)
            {
                state = data;
                if (url != null) _window.location.SetSilently(url);
                _entries[_index] = _window.location.href;
            }

            public void back() => go(-1);
            public void forward() => go(1);

            public void go(int delta = 0)
            {
                var target = _index + delta;
                if (delta == 0 || target < 0 || target >= _entries.Count) return;
                var old = _window.location.href;
                _index = target;
                _window.location.SetSilently(_entries[_index]);
                var now = _window.location.href;
                EventLoop.Post(() =>
                {
                    _window.dispatchEvent(new Event("popstate"));
                    if (new Uri(old).Fragment != new Uri(now).Fragment)
                    {
                        _window.dispatchEvent(new HashChangeEvent("hashchange") { oldURL = old, newURL = now });
                    }
                });
            }
        }

        public class Navigator
        {
            /// <summary>
            /// The language, languages and platform are fixed values here, not read from the
            /// machine as a browser does.
            /// </summary>
            public string language => "en-US";
            public string[] languages => new[] { "en-US", "en" };
            public string platform => "Linux";
            public Clipboard clipboard { get; } = new Clipboard();
        }

        public class Clipboard
        {
            /// <summary>The last text written.</summary>
            public string Text { get; private set; } = "";

            public System.Threading.Tasks.Task writeText(string text)
            {
                Text = text ?? "";
                return System.Threading.Tasks.Task.CompletedTask;
            }

        }

        public class MediaQueryList : EventTarget
        {
            public MediaQueryList(string media) { this.media = media; }
            public string media { get; }
            /// <summary>
            /// Never matches and never raises change events, whatever the query.
            /// </summary>
            public bool matches => false;
        }

        public class Performance
        {
            public double now() => EventLoop.Now;
        }

        public class Screen
        {
            /// <summary>
            /// The screen is a fixed 1920 by 1080, and the inner size defaults to 1280 by 800
            /// whatever the screen says.
            /// </summary>
            public double width => 1920;
            public double height => 1080;
        }

        public class Window : EventTarget
        {
            private readonly bool _isFrame;

            public Window(string url, bool isFrame = false)
            {
                _isFrame = isFrame;
                location = new Location(this, url);
                history = new History(this, location.href);
                document = new Document(this);
            }

            /// <summary>Window handlers return a value as in the browser's typings ("=> any"), so `e => (x = y)` binds.</summary>
            public new Func<Event, object> onload { get => GetHandlerOf<Func<Event, object>>("load"); set => SetHandlerOf("load", value); }
            public new Func<Event, object> onfocus { get => GetHandlerOf<Func<Event, object>>("focus"); set => SetHandlerOf("focus", value); }

            public Location location { get; }
            public History history { get; }
            public Document document { get; }
            public Storage localStorage { get; internal set; } = new Storage();
            public Storage sessionStorage { get; internal set; } = new Storage();
            public Screen screen { get; } = new Screen();
            public BrowserConsole console => dom.console;
            public Window self => this;
            /// <summary>
            /// A window from open() is built as a frame, so its top and parent give the main
            /// dom.window, unlike a browser popup, whose top is itself.
            /// </summary>
            public Window top => _isFrame ? dom.window : this;
            public Window parent => _isFrame ? dom.window : this;
            public string name { get; set; } = "";
            public double innerWidth { get; set; } = 1280;
            public double innerHeight { get; set; } = 800;
            public double scrollX { get; private set; }
            public double scrollY { get; private set; }
            public bool closed { get; private set; }

            /// <summary>Addresses given to window.open, oldest first.</summary>
            public List<string> Opened { get; } = new List<string>();

            /// <summary>Texts shown by alert, oldest first.</summary>
            public List<string> Alerts { get; } = new List<string>();

            /// <summary>Raised when the page asks to go to another document (url, isReload). The stand-in browser loads it.</summary>
            public event Action<string, bool> NavigationRequested;

            internal void RequestNavigation(string url, bool reload)
            {
                if (NavigationRequested != null)
                {
                    EventLoop.Post(() => NavigationRequested?.Invoke(url, reload));
                }
                else
                {
                    location.SetSilently(url);
                }
            }

            internal void FireHashChange(string oldUrl, string newUrl)
            {
                EventLoop.Post(() => dispatchEvent(new HashChangeEvent("hashchange") { oldURL = oldUrl, newURL = newUrl }));
            }

            public double setTimeout(Action<object> handler, int timeout = 0) => EventLoop.SetTimeout(() => handler?.Invoke(null), timeout);
            /// <summary>
            /// Only the first extra argument reaches the handler; any others are dropped.
            /// </summary>
            public double setTimeout(Action<object> handler, int timeout, params object[] args) => EventLoop.SetTimeout(() => handler?.Invoke(args.FirstOrDefault()), timeout);
            public void clearTimeout(double id) => EventLoop.ClearTimer(id);
            public double setInterval(Action<object> handler, int timeout = 0) => EventLoop.SetInterval(() => handler?.Invoke(null), timeout);
            /// <summary>
            /// Each parameter of the delegate gets an empty array, a zeroed value type or null, so
            /// handlers that take arguments still run; an exception thrown inside is rethrown as
            /// itself rather than wrapped.
            /// </summary>
            public double setInterval(Delegate handler, int timeout = 0) => EventLoop.SetInterval(() => InvokeLoose(handler), timeout);
            public void clearInterval(double id) => EventLoop.ClearTimer(id);
            /// <summary>
            /// No frames are drawn here: this is a plain 16 ms timer on the event loop, and the
            /// callback gets EventLoop.Now.
            /// </summary>
            public double requestAnimationFrame(Action<double> callback) => EventLoop.SetTimeout(() => callback?.Invoke(EventLoop.Now), 16);
            public void cancelAnimationFrame(double id) => EventLoop.ClearTimer(id);

            private static void InvokeLoose(Delegate d)
            {
                if (d == null) return;
                var ps = d.Method.GetParameters();
                var args = ps.Select(p => p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType(), 0) : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }

            /// <summary>Opens a new window. Same-site files that come back as attachments are saved as downloads.</summary>
            public Window open(string url = "", string target = "_blank", string features = null)
            {
                var resolved = string.IsNullOrEmpty(url) ? "about:blank" : location.Resolve(url).AbsoluteUri;
                Opened.Add(resolved);
                System.Console.Error.WriteLine("[window.open] " + resolved);
                if (resolved.StartsWith("http", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(new Uri(resolved).Fragment))
                {
                    Net.FetchAttachment(resolved);
                }
                // Returns a new window object but loads nothing into it; a blank address gives the
                // opener's current address instead of about:blank.
                return new Window(resolved == "about:blank" ? location.href : resolved, isFrame: true);
            }

            public void close() => closed = true;
            public void focus() => dispatchEvent(new FocusEvent("focus"));
            public void blur() => dispatchEvent(new FocusEvent("blur"));
            /// <summary>
            /// Does nothing, whereas the browser shows a print dialog.
            /// </summary>
            public void print() { }
            /// <summary>
            /// Only records the values, with no limit to the page size and no scroll event, unlike
            /// the browser.
            /// </summary>
            public void scrollTo(double x, double y) { scrollX = x; scrollY = y; }
            public void scroll(double x, double y) => scrollTo(x, y);

            public void alert(string message)
            {
                Alerts.Add(message ?? "");
                System.Console.Error.WriteLine("[alert] " + message);
            }

            /// <summary>A confirmation box: the person says yes.</summary>
            public bool confirm(string message)
            {
                // Shows nothing; the message is only recorded in Alerts.
                Alerts.Add(message ?? "");
                return true;
            }

            /// <summary>
            /// Shows nothing and answers with the given default, or null when none is given.
            /// </summary>
            public string prompt(string message, string defaultValue = null) => defaultValue;
        }

        public class Document : Node
        {
            private HTMLElement _activeElement;

            internal Document(Window window)
            {
                defaultView = window;
                ownerDocument = null;
                documentElement = NewElement("html");
                head = NewElement("head");
                body = NewElement("body");
                appendChild(documentElement);
                documentElement.appendChild(head);
                documentElement.appendChild(body);
            }

            public override int nodeType => DOCUMENT_NODE;
            public override string nodeName => "#document";
            public Window defaultView { get; }
            public HTMLElement documentElement { get; }
            public HTMLElement head { get; }
            public HTMLElement body { get; }
            public string title { get; set; } = "";
            /// <summary>
            /// Always reports a fully loaded, visible page.
            /// </summary>
            public string readyState => "complete";
            public bool hidden => false;
            public Location location => defaultView.location;
            public string URL => defaultView.location.href;
            public string cookie { get; set; } = "";

            protected internal override EventTarget ParentTarget => defaultView;

            public HTMLElement activeElement
            {
                get => _activeElement != null && _activeElement.isConnected ? _activeElement : body;
                internal set => _activeElement = value;
            }

            public HTMLElement createElement(string tagName)
            {
                var e = NewElement(tagName);
                e.ownerDocument = this;
                return e;
            }



            /// <summary>document.write: the written HTML becomes the body's text (tags stripped).</summary>
            public void write(params string[] text) => body.appendChild(new Text(Element.HtmlToText(string.Concat(text))));
            /// <summary>
            /// Unlike the browser's document.open, which clears the whole document, this only
            /// removes the body's children; head, title and documentElement stay as they are.
            /// </summary>
            public void open() => body.RemoveAllChildren();
            public void close() { }
        }
    }
}
