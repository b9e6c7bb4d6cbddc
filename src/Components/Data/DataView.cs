/*
 * Shows the admin Data Hub page for one schema: a header with a title button and action buttons, a
 * left navigation of sections, and a right pane holding the open section. The open section lives
 * in the observable `_openNav`. Each change to it writes the URL hash and re-runs the deferred
 * split view, which rebuilds the nav through `CreateNav`. A link whose id is a prefix of the open
 * value is marked selected, and its `OnSelected` handler calls `DoNav`. `DoNav` either changes
 * `_openNav` or fills `_rightContainer` with the section's component and sets the page title. The
 * last opened section is kept in a static field, so a later `DataView` opened without a section
 * starts there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.API;
using H5;
using Tesserae;

using static Mosaik.App;
using static Tesserae.UI;
using static Tesserae.Nav;
using static H5.Core.dom;
using static TNT.T;

namespace Mosaik.Components.Data
{
    public sealed class DataView : IComponent
    {
        /// <summary>
        /// Shared by all `DataView` instances; every `_openNav` change writes it, and the
        /// constructor reads it when no section is given.
        /// </summary>
        static string _lastOpenTab = "overview";

        private readonly INodeStyle _style;
        private readonly string _displayName;

        private readonly SettableObservable<string> _openNav;
        private readonly Raw _rightContainer;
        private readonly SectionStack _container;

        /// <summary>
        /// Not readonly because `RefreshSchemaAndCreateNav` re-reads it from `SchemaManager` after
        /// the schema is edited.
        /// </summary>
        private Schema.SchemaDefinition _schema;

        public DataView(string schemaToOpen, string openLink)
        {
            // Every section, button and nav decision below works from this definition, looked up
            // by the key passed in.
            _schema = SchemaManager.Nodes[schemaToOpen];
            _style = NodeRenderer.GetStyle(_schema.Name);
            _displayName = NodeRenderer.GetDisplayName(_schema.Name);

            // A null `openLink` means the route named no section, so the remembered one is used;
            // `CreateNav` is then told the value was remembered.
            _openNav = new SettableObservable<string>(openLink ?? _lastOpenTab);
            // Runs on each change of the open section. Example: schema "Person" and value
            // "search/text" give "#/admin/data/nodes?schema=Person&show=search/text".
            _openNav.Observe(v =>
            {
                _lastOpenTab = v;
                var dest = "#/admin/data/nodes?schema=" + _schema.Name + "&show=" + v;
                // The route is only touched when it differs, so a hash that already names this
                // section adds no history entry.
                if (window.location.hash != dest)
                {
                    // With no "show" in the current route, the defaulted section replaces the bare
                    // URL instead of adding a second history entry; switching between sections
                    // pushes, so Back steps through them.
                    if (string.IsNullOrWhiteSpace(RouteQueryString.TryToGet("show")))
                    {
                        Router.Replace(dest);
                    }
                    else
                    {
                        Router.Push(dest);
                    }
                }
            });

            // Holds the right-hand content; it shows a loading card until `DoNav` puts a section
            // into it.
            _rightContainer = Raw();
            _rightContainer.Content(BackgroundArea(Card(TextBlock(t("Loading..."))).P(32)).S());

            // The title falls back to the raw schema name when no display name exists.
            var title = Button("")
                .ReplaceContent
                (
                    HStack().AlignItemsCenter()
                    .Children
                    (
                        Icon(JS.FontAwesome.AppendStyle(_style.Icon), _style.Color).Medium().PR(16),
                        TextBlock(_displayName ?? _schema.Name).TextLeft().Secondary().SemiBold().NoWrap()
                    )
                );

            title.OnClick(() =>
            {
                // Opens a searchable list of all node types; picking one keeps the current
                // `_openNav` section but switches schema.
                Tippy.ShowFor(title, CreateNodeTypeSelectorTooltip(_schema, _openNav), out var _, TooltipAnimation.Fade, TooltipPlacement.BottomStart, 0, 400, 450, false, null, true);
            });

            // Only admins see the raw schema name, and only when it differs from the display name.
            if (_displayName != _schema.Name && CurrentUser.IsAdmin)
            {
                title.Tooltip(t($"Schema Name: '{_schema.Name}' {(_schema.IsInternal ? t(" (this is an internal node type)") : "")}"));
            }

            // The button spins until the download request completes.
            var excelBtn = Button("")
                .SetIcon(UIcons.DownloadCircle)
                .Tooltip(t("Download all data as an Excel sheet"))
                .OnClickSpinWhile(async () =>
                {
                    await DownloadAsExcel();
                });

            var editMetaBtn = Button("")
                .SetIcon(UIcons.Fingerprint)
                .Tooltip(t("Edit schema & fields"))
                .OnClick(() =>
                {
                    // After a save, the callback reloads all schemas and replaces `_schema`, so
                    // later section renders and downloads use the new definition.
                    Settings.SchemaEditor.ShowEditSchema(_schema, true, async newSchema =>
                    {
                        await RefreshSchemaAndCreateNav();
                    });
                });

            var deleteBtn = Button("")
                .SetIcon(UIcons.Trash, color: "var(--tss-danger-background-color)")
                .Tooltip(t("Delete schema"))
                .OnClick(() =>
                {
                    // After the schema is deleted there is nothing left to show here, so the
                    // callback leaves for the Data Hub list.
                    DataHub.ShowDeleteSchema(_schema, () =>
                    {
                        Router.Navigate("#/admin/data");
                        return Task.CompletedTask;
                    });
                });

            // Internal schemas get no edit or delete buttons, since `If` yields null for them.
            // `Defer` re-renders the split view on each `_openNav` change with the new value.
            // `openLink == null` reads the constructor argument, so it stays the same for every
            // rebuild of this view.
            _container = UI.HubStack("Data", "#/admin/data", "#/admin/home", new[] { title }, new IComponent[] { excelBtn, If(!_schema.IsInternal, editMetaBtn, null), If(!_schema.IsInternal, deleteBtn, null) })
                .Section(Defer(_openNav, openNav => SplitView().NoSplitter().LeftIsSmaller(200.px()).Left(CreateNav(openNav, openLink == null).S()).Right(ScrollBar.Scroll(_rightContainer)).S().AsTask()).S(), true);

            // Updates only `_schema`; the shared schema list is refreshed first so the lookup sees
            // the edited version.
            async Task RefreshSchemaAndCreateNav()
            {
                await SchemaManager.RefreshSchemasAsync();
                _schema = SchemaManager.Nodes[schemaToOpen];
            }
        }

        /// <summary>
        /// Builds the nav for one value of the open section. `remembered` is true when that value
        /// came from `_lastOpenTab` rather than from the route.
        /// </summary>
        private IComponent CreateNav(string openNav, bool remembered)
        {
            // Set by the local `NavLink` whenever a link's id is a prefix of `openNav`; read once
            // all links exist.
            var anySelected = false;
            var existingDataLinks = new List<NavLink>();
            existingDataLinks.Add(NavLink(navId: "overview", TNT.T.t("Overview"), selectable: true, icon: UIcons.ChartPie));
            existingDataLinks.Add(NavLink(navId: "existing", TNT.T.t("Explore"), selectable: true, icon: UIcons.Search));
            // `_Abbreviation` gets an extra "Disallowed" link, appended after Overview and
            // Explore.
            if(_schema.Name == "_Abbreviation")
            {
                existingDataLinks.Insert(2, NavLink(navId: "disallowed-abbrevs", TNT.T.t("Disallowed"), selectable: true, icon: UIcons.BlockQuestion));
            }

            return VStack().Children
            (
                ScrollBar.InvisibleScroll(
                    Nav()
                        .SelectMarkerOnRight()
                        .NoLinkStyle()
                        .Compact()
                        .Background("transparent")
                        .Do(nav =>
                        {
                            // Import appears only for schemas allowed by `ShowImportFor`, at the
                            // top of the nav.
                            if (ShowImportFor(_schema))
                            {
                                nav.Links(NavLink(navId: "import", TNT.T.t("Import"), selectable: true, icon: UIcons.Upload));
                            }
                        })
                        .InlineContent(HorizontalSeparator(TNT.T.t("Views")), true)
                        .Links
                        (
                            NavLink(navId: "style/config", TNT.T.t("Style"), selectable: true, icon: UIcons.PaintBrush),
                            NavLink(navId: "style/rendering", TNT.T.t("Renderer"), selectable: true, icon: UIcons.Hammer)
                        )
                        .InlineContent(HorizontalSeparator(TNT.T.t("Existing Data")), true)
                        .Links(existingDataLinks.ToArray())
                        .InlineContent(HorizontalSeparator(TNT.T.t("Search")), true)
                        .Links
                        (
                            NavLink(navId: "search/text", TNT.T.t("Text Search"), selectable: true, icon: UIcons.Search),
                            NavLink(navId: "search/property_facets", TNT.T.t("Property Facets"), selectable: true, icon: UIcons.FilterList),
                            NavLink(navId: "search/other", TNT.T.t("Other settings"), selectable: true, icon: UIcons.Settings)
                        )
                        .Do(nav =>
                        {
                            if (ShowContentParsingFor(_schema))
                            {
                                nav
                                .InlineContent(HorizontalSeparator(TNT.T.t("Content Parsing")), true)
                                .Links
                                (
                                    NavLink(navId: "parsing", TNT.T.t("Parsing"), selectable: true, icon: UIcons.SequenceBlankB),
                                    NavLink(navId: "reparse-this", TNT.T.t("Reparse this data"), selectable: true, icon: UIcons.SyncAlt)
                                );
                            }
                        })
                        .Do(nav =>
                        {
                            if (ShowEntityExplorationFor(_schema))
                            {
                                nav
                                .InlineContent(HorizontalSeparator(TNT.T.t("Entity Exploration")), true)
                                .Links
                                (
                                    NavLink(navId: "recognize", TNT.T.t("Capture"), selectable: true, icon: UIcons.WavingHand),
                                    NavLink(navId: "linking", TNT.T.t("Linking"), selectable: true, icon: UIcons.RoadSign),
                                    NavLink(navId: "reparse-where-appears", TNT.T.t("Reparse references"), selectable: true, icon: UIcons.SyncAlt)
                                );
                            }
                        })
                        .S(),
                    false
                )
            ).Do(_ =>
            {
                // A section without a link ("modify", "delete" or an unknown value from the URL) is
                // rendered directly; a remembered one that this schema does not offer falls back to
                // the overview.
                if (!anySelected)
                {
                    // Assigning "overview" fires the observer and `Defer`, which rebuild the nav
                    // with the Overview link selected.
                    if (remembered) _openNav.Value = "overview"; else DoNav(openNav);
                }
            });

            // Builds a link to the same route the observer writes, with the schema name and id
            // URI-encoded. It also records in `anySelected` whether this link matches the open
            // section.
            NavLink NavLink(string navId, string text, bool selectable, UIcons? icon = null)
            {
                var linkContent = Button(text)
                    .Regular()
                    .TextLeft()
                    .WS().NoHover();

                if (icon != null)
                {
                    linkContent.SetIcon(icon.Value, "");
                }

                var link = Tesserae.UI.NavLink(Tesserae.UI.Link("#/admin/data/nodes?schema=" + Script.EncodeURIComponent(_schema.Name) + "&show=" + Script.EncodeURIComponent(navId), linkContent, true)
                    .WS());

                if (selectable)
                {
                    // Selecting the link hands its own id to `DoNav`.
                    link.OnSelected(_ => DoNav(navId));
                }

                // Prefix match, so a value such as "style/config" selects only the "style/config"
                // link, while its sub-path still reaches the section.
                link.SelectedOrExpandedIf(openNav.StartsWith(navId));
                anySelected |= openNav.StartsWith(navId);

                return link.WS();
            }

            // If the open value does not start with `navToOpen`, it only assigns `_openNav`; that
            // rebuilds the nav, and the rebuilt link's selection lands in the else branch. The
            // else branch renders from this build's `openNav`, not from `navToOpen`.
            void DoNav(string navToOpen)
            {
                if (!_openNav.Value.StartsWith(navToOpen))
                {
                    _openNav.Value = navToOpen;
                }
                else
                {
                    // Example: "search/property_facets" gives first segment "search" and
                    // `subParts` ["property_facets"], which picks the page inside
                    // `DataViewSearchSettings`.
                    var parts = openNav.Split('/');
                    var subParts = parts.Skip(1).ToArray();
                    IComponent content;
                    string sectionName;

                    // Only the first segment chooses the section; each section sets `sectionName`
                    // for the title.
                    switch (parts[0])
                    {
                        case "import":
                            {
                                content = ShowImportData();
                                sectionName = t("Import");
                                break;
                            }
                        case "style":
                            {
                                // Style settings receive the remaining segments to pick the config
                                // or rendering page.
                                content = DataViewStyleSettings.Show(subParts, _schema, out sectionName);
                                break;
                            }
                        case "overview":
                            {
                                content = DataViewOverview.Show(_schema, out sectionName);
                                break;
                            }
                        case "existing":
                            {
                                content = DataViewExplore.Show(_schema, out sectionName);
                                break;
                            }
                        case "disallowed-abbrevs":
                            {
                                content = DataViewLinkingDisallowAbbreviations.Show(out sectionName);
                                break;
                            }
                        // "modify" and "delete" have no nav links and are reachable only by typing
                        // the route; they are rendered once the nav is built.
                        case "modify":
                            {
                                content = DataViewModify.Show(out sectionName);
                                break;
                            }
                        case "delete":
                            {
                                content = DataViewDelete.Show(out sectionName);
                                break;
                            }
                        case "search":
                            {
                                content = DataViewSearchSettings.Show(subParts, _schema, out sectionName);
                                break;
                            }
                        case "parsing":
                            {
                                content = DataViewParseSettings.Show(_schema, out sectionName);
                                break;
                            }
                        case "reparse-this":
                            {
                                content = DataViewReparseData.ShowReparseThis(_schema, out sectionName);
                                break;
                            }
                        case "recognize":
                            {
                                content = DataViewRecognizeSettings.Show(_schema, _displayName, out sectionName);
                                break;
                            }
                        case "linking":
                            {
                                content = DataViewLinkingSettings.Show(_schema, out sectionName);
                                break;
                            }
                        case "reparse-where-appears":
                            {
                                content = DataViewReparseData.ShowReparseWhereUsed(_schema, out sectionName);
                                break;
                            }
                        default:
                            {
                                // Any first segment not listed, for example "foo" from a typed
                                // URL, shows an error card naming the requested value.
                                content = BackgroundArea(Card(TextBlock("Unknown option: " + navToOpen).Danger()).P(32)).S();
                                sectionName = "Unknown Route";
                                break;
                            }
                    }

                    _rightContainer.Content(content);
                    // The title combines the schema name with the section's own name.
                    SetPageTitle(t($"Data Hub - {_schema.Name} {sectionName}"));
                }
            }
        }

        /// <summary>
        /// Internal schemas (leading "_") get entity exploration only when listed here. Example:
        /// "_Contact" gives true, "_FileEntry" gives false, "Person" gives true.
        /// </summary>
        private bool ShowEntityExplorationFor(Schema.SchemaDefinition schema)
        {
            switch (schema.Name)
            {
                case "_Token":
                case "_Contact":
                case "_Organization":
                case "_Abbreviation":
                    {
                        return true;
                    }

                default:
                    {
                        return !schema.Name.StartsWith("_");
                    }
            }
        }

        /// <summary>
        /// Among internal schemas only "_FileEntry" and "_WebPage" get content parsing; every
        /// user-defined schema gets it.
        /// </summary>
        private bool ShowContentParsingFor(Schema.SchemaDefinition schema)
        {
            switch (schema.Name)
            {
                case "_FileEntry":
                case "_WebPage":
                    {
                        return true;
                    }

                default:
                    {
                        return !schema.Name.StartsWith("_");
                    }
            }
        }

        /// <summary>
        /// Import is offered for user-defined schemas and for "_Abbreviation" alone among internal
        /// ones.
        /// </summary>
        private static bool ShowImportFor(Schema.SchemaDefinition schema) => !schema.Name.StartsWith("_") || schema.Name == "_Abbreviation";

        private IComponent ShowImportData()
        {
            // Abbreviations are imported through the embedded teach modal; its callback moves to
            // the Explore section of "_Abbreviation".
            if(_schema.Name == "_Abbreviation")
            {
                return AbbreviationsEditor.CreateAbbreviationTeachModal(() =>
                {
                    Router.Navigate("#/admin/data/nodes?schema=_Abbreviation&show=existing");
                })
                .ShowEmbedded();
            }
            else
            {
                // Other schemas get two tabs, each built by a factory: one imports node data and
                // one imports aliases.
                return Pivot()
                .Pivot("import-data", UI.PivotTitle(t("Import Data")), () => new NodeCsvImportNodeData(_schema.Name, true), true)
                .Pivot("import-aliases", UI.PivotTitle(t("Import Aliases")), () => new NodeCsvImportAliasData(_schema.Name), true);
            }
        }

        /// <summary>
        /// A missing display name is sent as an empty string; the response is saved as
        /// "results.json".
        /// </summary>
        private async Task DownloadAsExcel()
        {
            // Builds a server-side query as source text; the schema and display names go in as
            // quoted, escaped string literals, so quotes or backslashes in them stay text.
            await REQ.New(new string[] { "code", "resultsonly" })
               .WithStringBody($"return await Q().StartAt({H5.Core.es5.JSON.stringify(_schema.Name)}).Emit({H5.Core.es5.JSON.stringify(_displayName ?? "")}).ToExcel(\"{window.location.origin}\");")
               .TryToDownloadViaPostAsync("results.json");
        }

        /// <summary>
        /// Lists every schema, user-defined first (sort key 0 before 1), then by display name.
        /// Group headers are rendered as small semibold text in a box 300 px wide and at most 40%
        /// of the viewport high.
        /// </summary>
        private static IComponent CreateNodeTypeSelectorTooltip(Schema.SchemaDefinition schema, SettableObservable<string> openNav)
        {
            var options = SchemaManager.Nodes.Select(kv => new SearchableNodeTypeForDataView(kv.Key, openNav))
                .OrderBy(v => v.NodeType.StartsWith("_") ? 1 : 0)
                .ThenBy(v => v.DisplayName);

            return Tesserae.UI.SearchableGroupedList<SearchableNodeTypeForDataView>(
                options.ToArray(),
                h =>
                {
                    return TextBlock(h).SemiBold().Tiny().PT(16);
                }).W(300).MaxHeight(40.vh());
        }

        /// <summary>
        /// Renders the hub stack built in the constructor; all later changes happen inside it.
        /// </summary>
        public HTMLElement Render() => _container.Render();

        /// <summary>
        /// Gives every section the same centered separator with a small, semibold, secondary
        /// caption.
        /// </summary>
        internal static HorizontalSeparator HorizontalSeparator(string text)
        {
            return Tesserae.UI.HorizontalSeparator(TextBlock(text).XSmall().SemiBold().Secondary()).Center();
        }
    }
}
