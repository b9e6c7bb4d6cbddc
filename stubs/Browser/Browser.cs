// The stand-in browser: loads the program's page against the server stand-in, prints it as text and acts on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using H5.Core;
using static H5.Core.dom;

namespace BrowserStub
{
    /// <summary>
    /// A page of the program in the stand-in browser. Start() runs every [H5.Ready] method of the program with
    /// window.location at the server's address plus the route; Go/Click/Type/Upload act as a person does, then the
    /// event loop settles. <see cref="Text"/> is the page as text: visible text in order, and each element a person
    /// can act on with a number in brackets.
    /// </summary>
    public sealed class Browser : IDisposable
    {
        private readonly bool _ownsServer;
        private readonly List<Element> _actionables = new List<Element>();
        private int _downloadsSeen;
        private int _errorsSeen;

        private Browser(ServerStub.Server server, bool ownsServer)
        {
            Server = server;
            _ownsServer = ownsServer;
        }

        /// <summary>The server stand-in the page talks to (its State may be changed in-process by tests).</summary>
        public ServerStub.Server Server { get; }

        /// <summary>The page as text, as printed after the last action.</summary>
        public string Text { get; private set; } = "";

        /// <summary>Files saved by the last action (downloads), full paths.</summary>
        public List<string> NewDownloads { get; } = new List<string>();

        /// <summary>Addresses the last action opened in a new window, or left the page for (another site).</summary>
        public List<string> NewWindows { get; } = new List<string>();

        private readonly List<string> _away = new List<string>();
        private int _openedSeen;

        /// <summary>Exceptions thrown on the loop by the last action.</summary>
        public List<Exception> NewErrors { get; } = new List<Exception>();

        /// <summary>The numbered elements of <see cref="Text"/>, in order ([1] is the first).</summary>
        public IReadOnlyList<Element> Actionables => _actionables;

        /// <summary>Starts the server stand-in (unless one is given) and loads the page at the route.</summary>
        public static Browser Start(string route = "#/", ServerStub.Server server = null)
        {
            var own = server == null;
            server ??= ServerStub.Server.Start();
            var b = new Browser(server, own);
            b._downloadsSeen = EventLoop.Downloads.Count;
            b.Load(server.Url.TrimEnd('/') + "/" + NormalizeRoute(route));
            return b;
        }

        private static string NormalizeRoute(string route)
        {
            route = (route ?? "").Trim();
            if (route.Length == 0) return "";
            return route.StartsWith("#") ? route : "#/" + route.TrimStart('/');
        }

        /// <summary>Loads a page at the address: a new window and document, then every [H5.Ready] method, then settles.</summary>
        private void Load(string url)
        {
            EventLoop.Reset();
            _errorsSeen = 0;
            _openedSeen = 0;
            // A new browser: a fresh profile (empty storage and cookies).
            var w = ResetWindow(url, keepStorage: false);
            w.NavigationRequested += OnNavigationRequested;
            EventLoop.Run(RunReadyMethods);
            Refresh();
        }

        private void OnNavigationRequested(string url, bool reload)
        {
            var next = new Uri(url);
            var origin = new Uri(Server.Url);
            if (next.Scheme == origin.Scheme && next.Authority == origin.Authority && next.AbsolutePath.StartsWith("/api/"))
            {
                // An address of the back end: the browser saves what it answers and stays on the page.
                dom.Download(url);
            }
            else if (next.Scheme == origin.Scheme && next.Authority == origin.Authority)
            {
                // A new document of the same site: the program starts again there (after this turn of the loop).
                EventLoop.Post(() =>
                {
                    EventLoop.ClearTimers();
                    var w = ResetWindow(url);
                    _openedSeen = 0;
                    w.NavigationRequested += OnNavigationRequested;
                    RunReadyMethods();
                });
            }
            else
            {
                // The page would leave for another site (a sign-in page, say); the stand-in stays and reports it.
                _away.Add(url);
            }
        }

        /// <summary>The [H5.Ready] methods of the program, as the H5 runtime calls them when the page is ready.</summary>
        public static List<MethodInfo> ReadyMethods()
        {
            var assemblies = new List<Assembly>();
            try
            {
                assemblies.Add(Assembly.Load("FrontEnd.Admin"));
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("[browser] could not load FrontEnd.Admin: " + e.Message);
            }
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = a.GetName().Name ?? "";
                if (a.IsDynamic || name.StartsWith("System") || name.StartsWith("Microsoft") || name.StartsWith("xunit") || name == "netstandard" || name == "mscorlib") continue;
                if (!assemblies.Contains(a)) assemblies.Add(a);
            }
            var list = new List<MethodInfo>();
            foreach (var a in assemblies)
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.GetCustomAttribute<H5.ReadyAttribute>() != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) list.Add(m);
                    }
                }
            }
            return list;
        }

        private static void RunReadyMethods()
        {
            foreach (var m in ReadyMethods())
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    lock (EventLoop.Errors) EventLoop.Errors.Add(e.InnerException ?? e);
                    System.Console.Error.WriteLine("[browser] " + m.DeclaringType?.FullName + "." + m.Name + " failed: " + (e.InnerException ?? e));
                }
            }
        }

        /// <summary>Moves to a route of the page (sets location.hash, which fires hashchange).</summary>
        public string Go(string route)
        {
            var r = NormalizeRoute(route);
            return Act(() => window.location.hash = r.Length == 0 ? "#" : r);
        }

        /// <summary>Clicks the numbered element.</summary>
        public string Click(int n)
        {
            var el = Get(n);
            return Act(() => (el as HTMLElement)?.click());
        }

        /// <summary>Types into the numbered element: sets the value and fires input and change. For a check box, sets it checked or not.</summary>
        public string Type(int n, string text)
        {
            var el = Get(n);
            if (!(el is HTMLInputElement || el is HTMLTextAreaElement || el is HTMLSelectElement))
            {
                throw new InvalidOperationException("[" + n + "] is not a text box or check box");
            }
            return Act(() =>
            {
                text ??= "";
                if (el is HTMLInputElement input && (input.type == "checkbox" || input.type == "radio"))
                {
                    // A person ticks a box by clicking it: the click toggles it and fires input and change.
                    if (input.@checked != IsTrue(text)) input.click();
                    return;
                }
                else if (el is HTMLInputElement i)
                {
                    i.focus();
                    i.value = text;
                }
                else if (el is HTMLTextAreaElement ta)
                {
                    ta.focus();
                    ta.value = text.Replace("\\n", "\n");
                }
                else if (el is HTMLSelectElement sel)
                {
                    sel.value = text;
                }
                el.dispatchEvent(new InputEvent("input", new EventInit { bubbles = true }) { data = text, inputType = "insertText" });
                el.dispatchEvent(new Event("change", new EventInit { bubbles = true }));
            });
        }

        /// <summary>Presses a key on the numbered element (keydown, keypress, keyup), e.g. "Enter" or "Escape".</summary>
        public string Key(int n, string key)
        {
            var el = Get(n);
            return Act(() =>
            {
                var code = key == "Enter" ? 13 : key == "Escape" ? 27 : key == "Tab" ? 9 : key?.Length == 1 ? char.ToUpperInvariant(key[0]) : 0;
                foreach (var type in new[] { "keydown", "keypress", "keyup" })
                {
                    el.dispatchEvent(new KeyboardEvent(type, new EventInit { bubbles = true, cancelable = true }) { key = key, code = key, keyCode = code });
                }
            });
        }

        /// <summary>Picks a file in the numbered file input: sets its files and fires change.</summary>
        public string Upload(int n, string path)
        {
            var el = Get(n) as HTMLInputElement;
            if (el == null || el.type != "file") throw new InvalidOperationException("[" + n + "] is not a file input");
            var file = dom.File.FromPath(path);
            return Act(() =>
            {
                el.files = new FileList(file);
                el.dispatchEvent(new Event("input", new EventInit { bubbles = true }));
                el.dispatchEvent(new Event("change", new EventInit { bubbles = true }));
            });
        }

        /// <summary>
        /// The number of the first numbered line of <see cref="Text"/> that contains the text (e.g. "button: Save"),
        /// so tests can act by label: <c>b.Click(b.Find("button: Save"))</c>. Throws when there is none.
        /// </summary>
        public int Find(string text)
        {
            foreach (var line in Text.Split('\n'))
            {
                if (!line.StartsWith("[")) continue;
                var close = line.IndexOf(']');
                if (close > 1 && int.TryParse(line.Substring(1, close - 1), out var n) && line.IndexOf(text, close, StringComparison.Ordinal) >= 0) return n;
            }
            throw new ArgumentException("nothing on the page matches \"" + text + "\"");
        }

        /// <summary>Prints the page again (after running whatever is ready).</summary>
        public string Show() => Act(() => { });

        /// <summary>Runs one command line (go, click, type, key, upload, show); returns what to print.</summary>
        public string Command(string line)
        {
            line = (line ?? "").Trim();
            var sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string ArgText(out int n)
            {
                var s = rest.IndexOf(' ');
                var num = s < 0 ? rest : rest.Substring(0, s);
                if (!int.TryParse(num.Trim('[', ']'), out n)) throw new ArgumentException("a number is needed: " + cmd + " <n> ...");
                return s < 0 ? "" : rest.Substring(s + 1);
            }
            switch (cmd.ToLowerInvariant())
            {
                case "go": return Go(rest);
                case "click": { ArgText(out var n); return Click(n); }
                case "type": { var t = ArgText(out var n); return Type(n, t); }
                case "key": { var t = ArgText(out var n); return Key(n, t); }
                case "upload": { var t = ArgText(out var n); return Upload(n, t.Trim().Trim('"')); }
                case "show": return Show();
                default: throw new ArgumentException("unknown command: " + cmd + " (go <#route>, click <n>, type <n> <text>, key <n> <Key>, upload <n> <file>, show, quit)");
            }
        }

        private static bool IsTrue(string text)
        {
            var t = (text ?? "").Trim().ToLowerInvariant();
            return t == "" || t == "true" || t == "yes" || t == "on" || t == "x" || t == "1" || t == "[x]" || t == "checked";
        }

        private Element Get(int n)
        {
            if (n < 1 || n > _actionables.Count) throw new ArgumentException("there is no [" + n + "] on the page");
            return _actionables[n - 1];
        }

        private string Act(Action action)
        {
            EventLoop.Run(action);
            return Refresh();
        }

        private string Refresh()
        {
            NewDownloads.Clear();
            lock (EventLoop.Downloads)
            {
                NewDownloads.AddRange(EventLoop.Downloads.Skip(_downloadsSeen));
                _downloadsSeen = EventLoop.Downloads.Count;
            }
            NewWindows.Clear();
            NewWindows.AddRange(window.Opened.Skip(_openedSeen));
            _openedSeen = window.Opened.Count;
            NewWindows.AddRange(_away);
            _away.Clear();
            NewErrors.Clear();
            lock (EventLoop.Errors)
            {
                if (_errorsSeen > EventLoop.Errors.Count) _errorsSeen = 0;
                NewErrors.AddRange(EventLoop.Errors.Skip(_errorsSeen));
                _errorsSeen = EventLoop.Errors.Count;
            }
            Text = PagePrinter.Print(document.body, _actionables);
            return Text;
        }

        public void Dispose()
        {
            if (_ownsServer) Server.Dispose();
        }
    }
}
