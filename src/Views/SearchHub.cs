/*
 * Builds the admin search hub: a left navigation of grouped links and a right pane that shows
 * either a settings page view or a usage dashboard. The current tab id, optionally followed by a
 * sub-path after '/', lives in the _openNav observable. Changing it rewrites the URL hash and
 * re-renders the split view through UI.Defer. Loading content into the right pane happens only
 * when a link is selected whose id the open tab already starts with. The dashboard path loads
 * Plotly, fetches six usage and user queries together, and lays out headline numbers above weekly
 * bar charts.
 */
using H5;
using H5.Core;
using Mosaik.Components;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Settings;
using PlotlyH5;
using System;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using UID;
using static H5.Core.dom;
using static TNT.T;
using static Mosaik.Components.PlotlyConfig;

namespace Mosaik.Views
{
  /// <summary>
  /// Page component; Render hands back the hub stack built once in the constructor.
  /// </summary>
  public sealed class SearchHub : IComponent
  {
    /// <summary>
    /// Static, so the last viewed tab is shared by every SearchHub instance and reopened when no
    /// "show" query parameter is given.
    /// </summary>
    static string _lastOpenTab = "dashboard";
    /// <summary>
    /// Holds the open tab id, such as "dashboard" or a settings page Path, possibly with extra
    /// segments after '/'.
    /// </summary>
    readonly SettableObservable<string> _openNav;
    /// <summary>
    /// The same Raw instance is handed to each re-rendered split view, so content set on it
    /// survives nav rebuilds; it shows a loading card until a link selection fills it.
    /// </summary>
    readonly Raw _rightContainer;
    readonly IComponent _container;

    public SearchHub(Parameters state)
    {
      // An explicit "show" parameter takes priority over the remembered tab.
      _openNav = new SettableObservable<string>(state.TryGetValue("show", out var s) ? s : _lastOpenTab);
      _openNav.Observe(v =>
      {
        _lastOpenTab = v;
        var h = "#/admin/search?show=" + v;
        // Comparing with the current hash avoids routing again when the URL already matches the
        // value.
        if (dom.window.location.hash != h)
        {
          // With no "show" in the query the hash is replaced, so the bare route adds no extra
          // history entry; otherwise the tab change is pushed as a new entry.
          if (string.IsNullOrWhiteSpace(RouteQueryString.TryToGet("show")))
            Router.Replace(h);
          else
            Router.Push(h);
        }
      });

      _rightContainer = UI.Raw();
      _rightContainer.Content(
        UI.BackgroundArea(
          UI.Card(UI.TextBlock(t("Loading...")))
          .P(32))
          .S());

      _container =
        UI.HubStack(t("Search"), "#/admin/search", "#/admin/home")
        .Section(
          UI.Defer(_openNav, openNav => UI.SplitView()
            .NoSplitter()
            .LeftIsSmaller(200.px())
            .Left(CreateNav(openNav).S(), "")
            .Right(_rightContainer.Scroll(), "")
            .S()
            .AsTask())
            .S());
    }

    /// <summary>
    /// Small centered heading used to separate the nav groups.
    /// </summary>
    static internal HorizontalSeparator SeparatorTextBlock(string text) =>
      UI.HorizontalSeparator(
          UI.TextBlock(text)
          .XSmall()
          .SemiBold()
          .Secondary())
          .Center();

    /// <summary>
    /// Shows a title above a large number button; onClick may be null and is then ignored. The tiny
    /// width combined with Grow lets sibling blocks in a row share its width.
    /// </summary>
    static internal IComponent NumberTextBlock(string title, string number, Action onClick = null) =>
      UI.VStack(
        UI.TextBlock(title).Tiny().Bold().Secondary().TextCenter().WS(),
        UI.Button(number)
        .Foreground("var(--tss-primary-background-color)")
        .Large()
        .TextCenter()
        .NoHover()
        .WS()
        .OnClick(() => onClick?.Invoke()))
        .W(10.px())
        .Grow();

    /// <summary>
    /// Same title-over-content layout as NumberTextBlock, but the content is a chart.
    /// </summary>
    static internal IComponent CardNumberTextBlock(string title, IComponent plot) =>
      UI.VStack(
        UI.TextBlock(title).Tiny().Bold().Secondary().TextCenter().WS(),
        plot.WS())
        .W(10.px())
        .Grow();

    IComponent CreateNav(string openNav)
    {
      // Filled as a side effect of each NavSettingsPageLink call while the links are built, and
      // read later in OnSelected to map the first path segment to its page. A repeated Path keeps
      // the last page.
      var settingsToPage = new System.Collections.Generic.Dictionary<string, ISettingsPage>();
      return
        UI.Stack()
        .Vertical()
        .Children(
          UI.Nav()
          .Background("transparent")
          .Compact()
          .SelectMarkerOnRight()
          .NoLinkStyle()
          .InlineContent(SeparatorTextBlock(t("Overview")))
          .Links(
            NavLink("dashboard", t("Dashboard"), true, UIcons.ChartArea_Alt)
          )

          .InlineContent(SeparatorTextBlock(t("What is Searchable?")))
          .Links(
            NavSettingsPageLink(new FullTextSearchSettings()),
            NavSettingsPageLink(new AISearchSettings()),
            NavSettingsPageLink(new PropertyFacetsSettings()),
            NavSettingsPageLink(new RelatedFacetsSettings()))

          .InlineContent(SeparatorTextBlock(t("Search Box")))
          .Links(
            NavSettingsPageLink(new PipelineSettings(true)),
            NavSettingsPageLink(new ModelsSettings()),
            NavSettingsPageLink(new EntitySettings(true)))

          .InlineContent(SeparatorTextBlock(t("Improve Search")))
          .Links(
            NavSettingsPageLink(new PinnedResultsSettings()),
            NavSettingsPageLink(new SynonymsSettings()),
            NavSettingsPageLink(new MachineLearningSynonymsSettings()))

          .InlineContent(SeparatorTextBlock(t("Other Settings")))
          .Links(
            NavSettingsPageLink(new HiddenTypesOnSearchSettings()),
            NavSettingsPageLink(new SearchHistorySettings()),
            NavSettingsPageLink(new SearchTimestampSettings()),
            NavSettingsPageLink(new InferencingForFacetsSettings()),
            NavSettingsPageLink(new SearchParametersSettings()),
            NavSettingsPageLink(new SearchReplacementSettings())

          )
        )
        .S()
        .InvisibleScroll();

      Nav.NavLink NavSettingsPageLink(ISettingsPage settingsPage)
      {
        // Registration must happen here, since the selection handler looks pages up only through
        // this dictionary.
        settingsToPage[settingsPage.Path] = settingsPage;
        return NavLink(settingsPage.Path, settingsPage.Name, true, settingsPage.Icon);
      }

      // An enum icon takes precedence over a FontAwesome style string; with neither, the button
      // has no icon.
      Nav.NavLink NavLink(string navId, string text, bool selectable, UIcons? icon = null, string strIcon = null)
      {
        var linkContent = UI.Button(text)
          .TextLeft()
          .Regular()
          .WS()
          .NoHover();

        if (icon.HasValue)
          linkContent.SetIcon(icon.Value);
        else if (strIcon is not null)
          linkContent.SetIcon(FontAwesome.AppendStyle(strIcon));

        // navId is URL-encoded so it survives as the "show" query value in the hash route.
        var nl = UI.NavLink(UI.Link($"#/admin/search?show={Script.EncodeURIComponent(navId)}", linkContent, true).WS());

        if (selectable)
        {
          nl.OnSelected(a =>
          {
            // A link whose id is not a prefix of the open tab only updates _openNav. That update
            // re-renders the nav instead of loading content.
            if (!_openNav.Value.StartsWith(navId))
            { // reload conditional to avoid flickering re-renderes
              _openNav.Value = navId;
            }
            else
            {
              // clicking means reload, let's reload
              var parts = openNav.Split([ '/' ]);
              var remaining = parts.Skip(1).ToArray();
              IComponent content;
              var title = "Unknown";
              if (settingsToPage.TryGetValue(parts[0], out var page))
              {
                // The page receives the rest of the path rejoined with '/', such as "a/b", and an
                // empty second argument.
                content = UI.Defer(async () => (await page.CreateView(string.Join("/", remaining), [])).S());
              }
              else
              {
                switch (parts[0])
                {
                  // Only "dashboard" is handled outside the settings pages. Any other unknown id
                  // keeps the title "Unknown" and shows a not-found card.
                  case "dashboard": content = UI.Defer(CreatePlotsAsync); title = "Dashboard"; break;
                  default: content = UI.BackgroundArea(UI.Card(UI.TextBlock($"Not Found: {navId}").Danger()).P(32)); break;
                }
              }

              App.SetPageTitle(t($"Search Hub - {title}"));
              _rightContainer.Content(content.S());
            }
          });
        }

        // The prefix match keeps a link selected while a sub-path of it is open.
        nl.SelectedOrExpandedIf(openNav.StartsWith(navId));
        return nl.WS();
      }
    }

    /// <summary>
    /// Plotly must be loaded before any UI.Plotly component is created below. The six requests
    /// start together, and the statistics are deconstructed only once every one has completed.
    /// </summary>
    async Task<IComponent> CreatePlotsAsync()
    {
      await ExternalLibraries.LoadPlotlyAsync();
      var firstLine = UI.HStack().WS();
      var secondLine = UI.VStack().WS();

      var (activeUsers, todayStats, (weekSearch_x, weekSearch_y), (weekClick_x, weekClick_y), (weekUser_x, weekUser_y), openedResults) =
        await Tesserae.TaskExtensions.WhenAll(
          API.UserManagement.GetActiveUsers(),
          API.Usage.GetTodayStats(),
          GetSearches(),
          GetClicks(),
          GetUsers(),
          GetOpenedResults());

      firstLine.Children(
        NumberTextBlock(t("Users Online"), activeUsers.Count().ToString("n0"), () =>
        {
          // Opens a user-only search restricted to the active user ids, and marks it as having no
          // results when nobody is online.
          UI.Modal(t("Active Users"))
            .Content(UI.SearchArea(true)
            .OnSearch(sr => sr
              .SetBeforeTypesFacet(["_User"])
              .WithTargetUIDs(activeUsers)
              .MarkAsNoResultsIf(activeUsers.Length == 0))
            .S())
            .W(50.vw())
            .H(60.vh())
            .LightDismiss()
            .Show();
        }),
        NumberTextBlock(t("Searches Today"), todayStats.QueryCount.ToString("n0")),
        NumberTextBlock(t("Users Today"), todayStats.LoggedUsers.Length.ToString("n0")),
        NumberTextBlock(t("Clicks Today"), todayStats.QueryClicks.ToString("n0"))
        );

      // The first three charts share one layout and differ only in data. The opened-types chart
      // draws one bar trace per node type with a legend, skipping types whose count is zero in
      // every week. Each trace's y values follow x, using 0 when a week or type is missing. With x
      // ["A","B"] and data {A:{t:3}}, type t gets y [3,0].
      secondLine.Children(
        CardNumberTextBlock("Weekly Searches",
        UI.Plotly(
          Plot.traces(
            Traces.bar(
              Bar.Orientation.v(),
              Bar.y([ weekSearch_y ]),
              Bar.x([ weekSearch_x ]),
              Bar.marker(Marker.color(Color.EvalVar("var(--tss-primary-background-color)"))))),
          Plot.layout(
              Layout.autosize(true),
              Layout.margin(Margin.pad(0), Margin.t(5), Margin.b(5), Margin.l(5), Margin.r(5)),
              Layout.height(150),
              Layout.yaxis(Yaxis.automargin(true), Yaxis.Autorange._true()),
              Layout.showlegend(false),
              Layout.xaxis(Xaxis.automargin(true), Xaxis.Autorange._true()),
              Background(false), Font(false), PaperBackground(false)
              ),
            Default2D(false))
          ).WS(),
        CardNumberTextBlock("Weekly Clicks",
        UI.Plotly(
            Plot.traces(
              Traces.bar(
                Bar.Orientation.v(),
                Bar.y([ weekClick_y ]),
                Bar.x([ weekClick_x ]),
                Bar.marker(Marker.color(Color.EvalVar("var(--tss-primary-background-color)"))))),
            Plot.layout(
                Layout.autosize(true),
                Layout.margin(Margin.pad(0), Margin.t(5), Margin.b(5), Margin.l(5), Margin.r(5)),
                Layout.height(150),
                Layout.yaxis(Yaxis.automargin(true), Yaxis.Autorange._true()),
                Layout.showlegend(false),
                Layout.xaxis(Xaxis.automargin(true), Xaxis.Autorange._true()),
                Background(false), Font(false), PaperBackground(false)),
              Default2D(false)))
          .WS()
          .PT(16),
        CardNumberTextBlock("Weekly Active Users",
        UI.Plotly(
            Plot.traces(
              Traces.bar(
                Bar.Orientation.v(),
                Bar.y([ weekUser_y ]),
                Bar.x([ weekUser_x ]),
                Bar.marker(Marker.color(Color.EvalVar("var(--tss-primary-background-color)"))))),
            Plot.layout(
                Layout.autosize(true),
                Layout.margin(Margin.pad(0), Margin.t(5), Margin.b(5), Margin.l(5), Margin.r(5)),
                Layout.height(150),
                Layout.yaxis(Yaxis.automargin(true), Yaxis.Autorange._true()),
                Layout.showlegend(false),
                Layout.xaxis(Xaxis.automargin(true), Xaxis.Autorange._true()),
                Background(false), Font(false), PaperBackground(false)),
              Default2D(false)))
          .WS()
          .PT(16),
        CardNumberTextBlock("Weekly Opened Node Types",
        UI.Plotly(
            Plot.traces(
                openedResults.nodeTypes
                .Where(nt => openedResults.data.Any(kv => kv.Value.TryGetValue(nt, out var v) && v > 0))
                .Select(nt =>
                  Traces.bar(
                    Bar.Orientation.v(),
                    Bar.y([ openedResults.x.Select(v => openedResults.data.TryGetValue(v, out var dic) ? dic.GetValueOrDefault(nt, 0) : 0).ToArray() ]),
                    Bar.x([ openedResults.x ]),
                    Bar.name(NodeRenderer.GetDisplayName(nt)),
                    Bar.marker(Marker.color(NodeRenderer.GetStyle(nt).Color))))
                .ToArray()),
            Plot.layout(
                  Layout.autosize(true),
                  Layout.margin(Margin.pad(0), Margin.t(5), Margin.b(5), Margin.l(5), Margin.r(5)),
                  Layout.height(150),
                  Layout.yaxis(Yaxis.automargin(true), Yaxis.Autorange._true()),
                  Layout.showlegend(true),
                  Layout.xaxis(Xaxis.automargin(true), Xaxis.Autorange._true()),
                  Background(false), Font(false), PaperBackground(false)),
                Default2D(false)))
            .WS()
            .PT(16)
        );

      // The number row sits above a separator, with the charts below in a vertically scrolling
      // stack.
      return UI.VStack()
        .S()
        .ScrollY()
        .Children(
          firstLine.PT(8),
          UI.HorizontalSeparator(),
          secondLine.PT(16)
        );
    }

    /// <summary>
    /// Sorts the weekly counts by key text, so x labels and y counts stay index-aligned. For
    /// {"B":5,"A":3}, x is ["A","B"] and y is [3,5].
    /// </summary>
    async Task<(string[] x, int[] y)> GetSearches()
    {
      var response = await API.Usage.GetQueriesByWeek();
      var orderedValues = response.OrderBy(kv => kv.Key).ToArray();
      return (orderedValues.Select(kv => kv.Key)
                           .ToArray(),
             orderedValues.Select(kv => kv.Value)
                          .ToArray());
    }

    /// <summary>
    /// x holds the sorted week keys. nodeTypes is the distinct union of types across all weeks, in
    /// first-seen order. The raw dictionary is returned unsorted, since callers look it up by the
    /// keys in x.
    /// </summary>
    async Task<(string[] x, string[] nodeTypes, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> data)> GetOpenedResults()
    {
      var response = await API.Usage.GetOpenedResultsByTypeByWeek();
      var orderedValues = response.OrderBy(kv => kv.Key).ToArray();
      var nodeTypes = response.Values.SelectMany(v => v.Keys).Distinct().ToArray();

      return (orderedValues.Select(kv => kv.Key)
                           .ToArray(),
              nodeTypes,
             response);
    }

    /// <summary>
    /// Same key-sorted x and y pairing as GetSearches, applied to weekly clicks.
    /// </summary>
    async Task<(string[] x, int[] y)> GetClicks()
    {
      var response = await API.Usage.GetClicksByWeek();
      var orderedValues = response.OrderBy(kv => kv.Key).ToArray();
      return (orderedValues.Select(kv => kv.Key)
                           .ToArray(),
             orderedValues.Select(kv => kv.Value)
                          .ToArray());
    }

    /// <summary>
    /// Same key-sorted pairing again, applied to weekly user search counts.
    /// </summary>
    async Task<(string[] x, int[] y)> GetUsers()
    {
      var response = await API.Usage.GetUserSearchesByWeek();
      var orderedValues = response.OrderBy(kv => kv.Key).ToArray();
      return (orderedValues.Select(kv => kv.Key)
                           .ToArray(),
             orderedValues.Select(kv => kv.Value)
                          .ToArray());
    }

    public HTMLElement Render() => _container.Render();
  }
}
