/*
 * Routes the page from the URL hash and keeps shared app state in static members. Start creates
 * the page element, listens for hashchange and begins StartAsync. StartAsync loads the settings,
 * the user and the data types, then routes the current hash. Routing is split across several
 * methods. MatchCurrentAsync records the hash and a route number. RouteAsync splits the path from
 * the query and sends home paths to the start page. FindRoute looks for an exact key and then for
 * a key with ":name" parts. Show replaces everything inside the page element. Navigate and
 * SetHashWithoutRouting both keep _routedHash in step, so that the hashchange event they cause is
 * not routed a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using Mosaik.Helpers;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik
{
    /// <summary>
    /// The application shell: follows <c>location.hash</c> into <see cref="AdminBridge.AdminRoutes"/>, shows the page
    /// of the route in its own element under document.body (toasts and modals, which Tesserae appends to body, stay
    /// outside it), and holds the interface settings loaded from the server.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The element that holds the current page. It is created in Start, or lazily by EnsurePage
        /// if Show runs first.
        /// </summary>
        private static HTMLElement _page;
        /// <summary>
        /// The last hash that was either routed or set without routing. The hashchange handler
        /// compares the new hash against it.
        /// </summary>
        private static string _routedHash;
        /// <summary>
        /// Increases by one on each routing. RouteAsync uses it to recognise the newest route.
        /// </summary>
        private static int _routeCount;

        public static string Name { get; set; } = "Workspace";

        public static bool IsDesktopApp => false;

        public static bool IsNavigationHidden { get; private set; }

        public static string PageTitle { get; private set; }

        public static SettableObservable<int> LogoObservable { get; } = new SettableObservable<int>(0);

        public static InterfaceSettings InterfaceSettings { get; private set; } = new InterfaceSettings();

        public static NotificationChecker NotificationChecker { get; } = new NotificationChecker();

        public static DefaultRouting DefaultRouting { get; } = new DefaultRouting();

        /// <summary>Completes when the settings and the signed-in user are loaded and the first route has run.</summary>
        public static Task Started { get; private set; } = Task.CompletedTask;

        [H5.Ready]
        public static void Start()
        {
            _page = document.createElement("div");
            _page.setAttribute("id", "app");
            document.body.appendChild(_page);

            // hashchange also fires for hashes set by this class. Those already equal _routedHash,
            // so only hashes changed by the user or the browser are routed here.
            window.addEventListener("hashchange", _ =>
            {
                // A hash set by Router.Push/Replace (or one already routed by Router.Navigate) is not routed again.
                if (CurrentHash() != _routedHash)
                {
                    MatchCurrentAsync().ContinueWithErrorsLogged();
                }
            });

            // Assigned after the listener is attached, so code awaiting Started sees the first
            // route complete.
            Started = StartAsync();
        }

        private static async Task StartAsync()
        {
            // The other [H5.Ready] methods (the route table among them) run before the first await returns here.
            try
            {
                // Each load is wrapped in LogFailure, which logs and swallows its own error. A
                // failed load therefore neither stops the others nor makes WhenAll throw.
                await Task.WhenAll(
                    LogFailure(RefreshUISettings(), "the interface settings"),
                    LogFailure(CurrentUser.LoadAsync(), "the signed-in user"),
                    LogFailure(SchemaManager.RefreshSchemasAsync(), "the data types"));
            }
            catch (Exception e)
            {
                console.error("Start failed: " + e.Message);
            }

            // Runs after every [H5.Ready] method, so the route table is complete.
            await Task.Yield();
            // Routing happens even when some loads failed. Pages then see the default settings and
            // an empty user.
            await MatchCurrentAsync();
        }

        private static async Task LogFailure(Task task, string what)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                console.error("Could not load " + what + ": " + e.Message);
            }
        }

        /// <summary>Reloads <see cref="InterfaceSettings"/> (licence features, sources, display settings) from the server.</summary>
        public static async Task RefreshUISettings(bool includeAdvanced = false, bool fetchOptions = true, bool refreshMaps = true)
        {
            var settings = await REQ.New("ui", "settings")
                .WithParameter("includeAdvanced", includeAdvanced ? "true" : "false")
                .WithoutProgressBar()
                .GetAsync<InterfaceSettings>();

            // A null answer keeps the previous settings.
            if (settings is object)
            {
                // Guarantees that Features is never null after a load.
                settings.Features ??= new InterfaceFeatures();
                InterfaceSettings = settings;

                // A blank AppName keeps the current Name, which starts as "Workspace".
                if (!string.IsNullOrWhiteSpace(settings.AppName))
                {
                    Name = settings.AppName;
                }
            }
        }

        public static void Show(IComponent component)
        {
            EnsurePage();

            // Removes every child before appending. A null component leaves the page empty.
            while (_page.firstChild is object)
            {
                _page.removeChild(_page.firstChild);
            }

            if (component is object)
            {
                _page.appendChild(component.Render());
            }
        }

        public static void ShowDefault(IComponent component, string title = null)
        {
            IsNavigationHidden = false;

            // A null title keeps the previous page title and document title.
            if (title is object)
            {
                SetPageTitle(title);
            }

            Show(component);
        }

        public static void ShowDefaultAsCard(IComponent component, string title = null)
        {
            ShowDefault(Tesserae.UI.Card(component), title);
        }

        public static void HideNavigation()
        {
            IsNavigationHidden = true;
        }

        public static void SetPageTitle(string title)
        {
            PageTitle = title;
            // For example, the title "Files" with Name "Workspace" gives "Files - Workspace". A
            // blank title gives just "Workspace".
            document.title = string.IsNullOrWhiteSpace(title) ? Name : title + " - " + Name;
        }

        internal static string CurrentHash()
        {
            var hash = window.location.hash ?? "";
            // An empty hash counts as "#/", so a URL with no hash routes to the start page.
            return hash.Length == 0 ? "#/" : hash;
        }

        /// <summary>Sets the hash and routes it now; the hashchange that follows is not routed twice.</summary>
        internal static void Navigate(string hash)
        {
            var normalized = NormalizeHash(hash);

            // Only skips when the hash is already current and was also routed. A hash that was set
            // without routing is routed here.
            if (normalized == CurrentHash() && normalized == _routedHash)
            {
                return;
            }

            // Setting the hash queues a hashchange event. MatchCurrentAsync sets _routedHash
            // synchronously first, so that event is ignored. Setting the same hash fires no event,
            // but the route still runs.
            window.location.hash = normalized;
            MatchCurrentAsync().ContinueWithErrorsLogged();
        }

        /// <summary>Sets the hash without routing it (the page on screen already shows it).</summary>
        internal static void SetHashWithoutRouting(string hash)
        {
            var normalized = NormalizeHash(hash);
            // Recorded before the hash changes, so the hashchange that follows matches and is
            // skipped.
            _routedHash = normalized;
            window.location.hash = normalized;
        }

        internal static Task MatchCurrentAsync()
        {
            var hash = CurrentHash();
            _routedHash = hash;
            // The route number is taken before any await. A later route therefore always has a
            // higher number than an earlier one that is still running.
            var routeNumber = ++_routeCount;
            return RouteAsync(hash, routeNumber);
        }

        private static async Task RouteAsync(string hash, int routeNumber)
        {
            var queryStart = hash.IndexOf('?');
            var path = queryStart >= 0 ? hash.Substring(0, queryStart) : hash;
            // The text after "?" is parsed, stored in RouteQueryString.OpenedWith and wrapped as
            // the parameters. For example, "#/files?x=1" gives the path "#/files" and the query
            // "x=1". A hash without "?" gives an empty query.
            var parameters = new Parameters(RouteQueryString.OpenedWith = RouteQueryString.Parse(queryStart >= 0 ? hash.Substring(queryStart + 1) : ""));

            // These five paths always show the start page and are never looked up in the route
            // table.
            if (path == "#" || path == "#/" || path == "#/admin" || path == "#/admin/" || path == "#/admin/home")
            {
                ShowDefault(CreateHome(), "Home");
                return;
            }

            // FindRoute may add the values of ":name" parts to parameters before the handler runs.
            var handler = FindRoute(path, parameters);

            if (handler is null)
            {
                ShowDefault(CreateText("Page not found: " + hash), "Page not found");
                return;
            }

            try
            {
                await handler(parameters);
            }
            catch (Exception e)
            {
                console.error("Route " + hash + " failed: " + e);

                // Only the newest route shows the error page. A slow route that fails after the
                // user has moved on logs its error but does not replace the newer page.
                if (routeNumber == _routeCount)
                {
                    ShowDefault(CreateText("Error on " + hash + ": " + e.Message), "Error");
                }
            }
        }

        private static Func<Parameters, Task> FindRoute(string path, Parameters parameters)
        {
            // An exact key takes precedence over any pattern key.
            if (AdminBridge.AdminRoutes.TryGetValue(path, out var exact))
            {
                return exact;
            }

            var pathParts = path.Split('/');

            foreach (var route in AdminBridge.AdminRoutes)
            {
                var keyParts = route.Key.Split('/');

                // Pattern keys are only tried when they have the same number of "/" segments and
                // contain "/:". For example, "#/files/:id" matches "#/files/a%20b", which sets id
                // to "a b".
                if (keyParts.Length != pathParts.Length || !route.Key.Contains("/:"))
                {
                    continue;
                }

                var named = new Dictionary<string, string>();
                var matches = true;

                for (int i = 0; i < keyParts.Length; i++)
                {
                    // A ":" key part matches any non-empty segment. An empty segment falls through
                    // to the literal comparison and fails unless the key part is also empty.
                    if (keyParts[i].StartsWith(":") && pathParts[i].Length > 0)
                    {
                        named[keyParts[i].Substring(1)] = Uri.UnescapeDataString(pathParts[i]);
                    }
                    else if (!string.Equals(keyParts[i], pathParts[i], StringComparison.Ordinal))
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    // Values are copied only after every segment has matched, so a partial match
                    // leaves parameters unchanged. A part with the same name as a query value
                    // overwrites it.
                    foreach (var kv in named)
                    {
                        parameters[kv.Key] = kv.Value;
                    }

                    // When several pattern keys match, the first one in the dictionary's
                    // enumeration order wins.
                    return route.Value;
                }
            }

            return null;
        }

        private static string NormalizeHash(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return "#/";
            }

            // For example, "/files" becomes "#/files", and null or "" becomes "#/".
            return hash.StartsWith("#") ? hash : "#" + hash;
        }

        private static void EnsurePage()
        {
            // Covers Show being called before Start has created the element.
            if (_page is null)
            {
                _page = document.createElement("div");
                _page.setAttribute("id", "app");
                document.body.appendChild(_page);
            }
        }

        private static IComponent CreateText(string text)
        {
            var div = document.createElement("div");
            // textContent keeps the message from being parsed as HTML.
            div.textContent = text;
            return Tesserae.UI.Raw(div);
        }

        /// <summary>The start page: one link per registered route (routes with <c>:name</c> parts need a value and are left out).</summary>
        private static IComponent CreateHome()
        {
            var root = document.createElement("div");
            var heading = document.createElement("h1");
            heading.textContent = Name;
            root.appendChild(heading);

            // Ordinal sorting gives the same link order regardless of culture.
            foreach (var route in AdminBridge.AdminRoutes.Keys.Where(k => !k.Contains("/:")).OrderBy(k => k, StringComparer.Ordinal))
            {
                var item = document.createElement("div");
                var link = document.createElement("a");
                link.setAttribute("href", route);
                link.textContent = route;
                link.addEventListener("click", e =>
                {
                    // Stops the browser from following the href, so the click goes through
                    // Router.Navigate instead.
                    e.preventDefault();
                    Router.Navigate(route);
                });
                item.appendChild(link);
                root.appendChild(item);
            }

            return Tesserae.UI.Raw(root);
        }

        private static void ContinueWithErrorsLogged(this Task task)
        {
            // The continuation only logs failures. Its own task is not observed, so callers cannot
            // await the route through it.
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    console.error(t.Exception?.GetBaseException().ToString());
                }
            });
        }
    }

    /// <summary>The type of <see cref="App.DefaultRouting"/>: helpers for reading route values.</summary>
    public sealed class DefaultRouting
    {
        public UID.UID128 UID128FromParameters(Parameters state, string name)
        {
            // A null state, a missing name or a blank value all give null.
            if (state is null || !state.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // A value that does not parse falls back to the type's explicit conversion from
            // string.
            return UID.UID128.TryParse(value, out var uid) ? uid : (UID.UID128)value;
        }
    }

    /// <summary>The type of <see cref="App.NotificationChecker"/>: records when new notifications of the signed-in user were asked for.</summary>
    public sealed class NotificationChecker
    {
        public DateTimeOffset LastCheck { get; private set; }

        public void CheckImmediately()
        {
            // These pages show no notification list of the signed-in user, so a check records when it was asked for.
            LastCheck = DateTimeOffset.UtcNow;
        }
    }
}
