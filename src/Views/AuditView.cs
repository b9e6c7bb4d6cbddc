/*
 * Builds the admin page for audit logging. On first render it fetches the retention period, the
 * audit type flags and the audited node types together. If nothing is configured, it shows an
 * onboarding card whose button applies EnableDefault. Otherwise it shows a settings page with a
 * retention dropdown, one checkbox per audit type and a searchable list of audited node types, and
 * each change is sent straight to API.Audit. OpenAuditLog opens a modal in which each filter
 * change triggers a debounced reload of the first 50 entries. Its infinite list then pages on by
 * narrowing the time window around the entries already held in _allLoadedSoFar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components;
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Mosaik.Settings;
using Mosaik.Shared;
using Tesserae;
using UID;
using static H5.Core.dom;
using static TNT.T;
using UIcons = Tesserae.UIcons;

namespace Mosaik.Views
{
    /// <summary>
    /// Render returns the component built once in the constructor, so every render shows the same
    /// tree and the deferred settings load runs inside it.
    /// </summary>
    public sealed class AuditView : IComponent
    {
        /// <summary>
        /// Description returned by AuditTypeDescription for types without a real description.
        /// Callers compare against it by value to decide which types get a checkbox, which appear
        /// in the log filter dropdown and which checkboxes may show as checked.
        /// </summary>
        private const string NotImplemented = "Not yet implemented.";

        /// <summary>
        /// Items of the node-type SearchableList. Both the first load and each Add refresh replace
        /// the items wholesale (Clear, then AddRange) with the list sorted by display name, so the
        /// two paths give the same order and no duplicates.
        /// </summary>
        private readonly ObservableList<SearchableAuditLoggingNodeTypeConfig> _configuredNodeTypes =
            new(Array.Empty<SearchableAuditLoggingNodeTypeConfig>());

        private readonly IComponent _content;
        /// <summary>
        /// Entries shown in the open log modal. OpenAuditLog replaces it on each opening,
        /// ReloadResults clears it on every filter reload, and each infinite-scroll page appends to
        /// it. Its oldest and newest timestamps set the window for the next page.
        /// </summary>
        private List<AuditActivity> _allLoadedSoFar;

        public AuditView(Parameters state)
        {
            var content = this.CreateView();

            // The deferred settings view is placed as the only section of a hub stack titled
            // Auditing, with the two admin routes passed through.
            _content = UI.HubStack(t("Auditing"), "#/admin/audit", "#/admin/home")
                .Section(content.S()).S();
        }

        private IComponent CreateView()
        {
            // UI.Defer lets the three API results be awaited before deciding which of the two
            // views to return.
            return UI.Defer(async () =>
            {
                // All three requests start before any await, so they run concurrently; WhenAll
                // then hands back the results as a tuple in the same order as the arguments.
                var getRetentionPeriod = API.Audit.GetRetentionPeriod();
                var getAuditTypes = API.Audit.GetAuditTypes();
                var getAccessAuditNodeTypes = API.Audit.GetAuditNodeTypes();
                var (retentionPeriod, auditTypesObject, auditNodeTypes) = await
                    Tesserae.TaskExtensions.WhenAll(getRetentionPeriod, getAuditTypes, getAccessAuditNodeTypes);

                // The onboarding card is shown only when no audit type is enabled, no node type is
                // audited and retention is Never; any one of these being set leads to the settings
                // page.
                if (!AuditView.CurrentlyEmptyDefaultSettings(auditTypesObject, auditNodeTypes, retentionPeriod))
                {
                    // Each dropdown selection is sent to the server in a background task that is
                    // not awaited, so the UI neither waits for nor reacts to the result.
                    var retentionPeriodControl =
                        UI.EnumDropdown<AuditLogRetention>(retentionPeriod.AuditLogRetention,
                            retention => Task.Run(async () => await API.Audit.SetRetentionPeriod(retention))
                                .FireAndForget());

                    // Clearing before AddRange keeps a re-run of this deferred view from appending
                    // the same node types again; every loaded type is created with the flag true.
                    _configuredNodeTypes.Clear();
                    _configuredNodeTypes.AddRange(auditNodeTypes
                        .OrderBy(node => NodeRenderer.GetDisplayName(node))
                        .Select(n => new SearchableAuditLoggingNodeTypeConfig(n, true)));

                    // The grid has four equal columns. Audit types whose description is the
                    // NotImplemented sentinel are removed before building checkboxes, so only
                    // types with a real description can be toggled here.
                    VStack content = UI.VStack()
                        .WS()
                        .Children(UI.Label(t("View Audit Log")).Inline().AutoWidth(1)
                                .SetContent(UI.Button(t("Open")).Primary()
                                    .OnClick(this.OpenAuditLog)),
                            UI.Label(t("Retention Period")).Inline().AutoWidth(1)
                                .SetContent(retentionPeriodControl
                                    .WS()
                                    .Tooltip(t(
                                        "Audit log entries that are older than the retention period will be deleted."))),
                            UI.Label(t("Audit Types")).Inline().AutoWidth(1)
                                .SetContent(UI.Grid(1.fr(), 1.fr(), 1.fr(), 1.fr())
                                    .WS()
                                    .Children(auditTypesObject.Where(kv =>
                                                AuditTypeDescription(kv.Key) != NotImplemented)
                                            .Select(
                                                AuditTypeCheckbox)
                                            .ToArray())));

                    // The Add button opens the schema selector. After it saves, the callback
                    // reloads the node types from the server instead of merging the selection
                    // locally, so the list shows what the server holds, sorted as on first load.
                    var searchableListOfNodes = UI.SearchableList(this._configuredNodeTypes).AfterSearchBox(
                        UI.Button(t("Add"))
                            .SetIcon(UIcons.Plus).OnClick(() => this.ShowAdd(this._configuredNodeTypes,
                                async () =>
                                {
                                    var nodeTypes = await API.Audit.GetAuditNodeTypes();
                                    _configuredNodeTypes.Clear();
                                    _configuredNodeTypes.AddRange(nodeTypes
                                        .OrderBy(n => NodeRenderer.GetDisplayName(n))
                                        .Select(n => new SearchableAuditLoggingNodeTypeConfig(n, true)));
                                }
                            ))
                    );


                    // The settings and the node-type list go into two setting areas; the list gets
                    // a fixed height of 400.
                    return
                        Mosaik.UI.SettingsPage(Mosaik.UI.SettingArea(t("Settings"), content.WS()),
                            Mosaik.UI.SettingArea(t("Audit node types"), searchableListOfNodes.WS().H(400)
                            )).S();
                }
                else
                {
                    // The button awaits EnableDefault(true), which enables the default set and
                    // reloads the page, so the settings branch is shown on the next load.
                    return Mosaik.UI.CenteredWithBackground(
                        Mosaik.UI.EmptyBenefits(
                            title: t("Configure Auditing"),
                            "./assets/img/icons/green-shield.svg",
                            t("Comply with regulatory requirements"),
                            t("Enhanced data security and protection"),
                            t("Increased accountability and transparency"),
                            action: UI.Button(t("Configure Auditing")).Class("onboarding-action")
                                .MinWidth(180.px())
                                .Primary().OnClickSpinWhile(async () => { await EnableDefault(true); }),
                            iconOverride1: UIcons.ChartMixed,
                            iconOverride2: UIcons.ChartMixed,
                            iconOverride3: UIcons.ChartMixed,
                            iconOverride4: UIcons.ChartMixed,
                            iconColorOverride1: "var(--tss-success-background-color)",
                            iconColorOverride2: "var(--tss-success-background-color)",
                            iconColorOverride3: "var(--tss-success-background-color)",
                            iconColorOverride4: "var(--tss-success-background-color)"
                        )
                    ).S();
                }
            }).S();
        }

        /// <summary>
        /// Builds and shows the log viewer modal. All filter state lives in local variables
        /// captured by the nested functions below, so each opening starts fresh. Every filter
        /// change goes through UpdateMe, which debounces and then calls ReloadResults for a first
        /// page. The infinite list calls GetMoreResults for further pages.
        /// </summary>
        private void OpenAuditLog()
        {
            var mdlogs = UI.Modal(UI.TextBlock(t("Audit logs")).SemiBold())
                .ShowCloseButton().LightDismiss();

            // Replaced on each opening so a second modal does not page from entries loaded by an
            // earlier one.
            _allLoadedSoFar = new List<AuditActivity>();
            Stack listView = UI.VStack().OverflowHidden();

            // No type is selected at the start. The predicate hides types whose description is the
            // NotImplemented sentinel.
            var typesDropdown = Mosaik.UI.EnumMultiDropdown<AuditType>(new ReadOnlyArray<AuditType>(new AuditType[0]),
                v => AuditTypeDescription(v) != NotImplemented);

            // Null means the bound is not set, and it is passed as null to both the list and the
            // download calls.
            var fromDate = new SettableObservable<DateTimeOffset?>(null);
            var toDate = new SettableObservable<DateTimeOffset?>(null);

            // Read only by GetMoreResults. While it is false, each further page is fetched below
            // the oldest timestamp already loaded.
            bool timestampSortingAscending = false;

            // Null means no filter; the request arrays drop null values, so the list call then
            // receives an empty array.
            var userFilter = new SettableObservable<UID128>(null);
            var nodeFilter = new SettableObservable<UID128>(null);

            // Handle of the pending timer from window.setTimeout, kept so UpdateMe can cancel a
            // reload before it fires.
            double debounce = 0;

            // UI.Defer re-renders this whenever fromDate changes. Each render schedules a reload
            // through UpdateMe and builds a new picker seeded with the current value.
            var fromDatePicker = UI.Defer(fromDate, (d) =>
            {
                UpdateMe();
                var picker =
                    UI.DateTimePicker(d?.DateTime);
                picker.AsObservable().ObserveFutureChanges((date) =>
                {
                    // The picker reports a string, empty once cleared, which removes the filter.
                    // Writing the value back re-renders this Defer, which in turn starts a reload.
                    fromDate.Value = string.IsNullOrEmpty(date) ? null : DateTime.Parse(date);
                });
                return picker.AsTask();
            });

            // Same pattern as the from picker, bound to toDate as the upper bound of the range.
            var toDatePicker = UI.Defer(toDate, (d) =>
            {
                UpdateMe();
                var picker =
                    UI.DateTimePicker(d?.DateTime);
                picker.AsObservable().ObserveFutureChanges((date) =>
                {
                    // Empty picker text clears the upper bound; otherwise the parsed DateTime is
                    // converted implicitly to a DateTimeOffset.
                    toDate.Value = string.IsNullOrEmpty(date) ? null : DateTime.Parse(date);
                });
                return picker.AsTask();
            });

            // UpdateMe returns early while the modal is not mounted, so this call schedules a load
            // only if mdlogs is already mounted.
            UpdateMe();

            // A change to the type selection, the user filter or the node filter restarts the 150
            // ms debounce, so a burst of changes results in one reload.
            typesDropdown.AsObservable().ObserveFutureChanges(types => UpdateMe());
            userFilter.ObserveFutureChanges(u => UpdateMe());
            nodeFilter.ObserveFutureChanges(u => UpdateMe());

            // Fetches the next 50 entries with the same filters but a time window moved past the
            // entries already loaded. The offset stays 0 because the window itself advances. The
            // results are appended to _allLoadedSoFar, so the next call moves on again.
            async Task<IComponent[]> GetMoreResults()
            {
                // The selected items are strings. Removing spaces turns "Data Downloaded" into
                // "DataDownloaded" so Enum.Parse can match the enum name.
                var types = typesDropdown.SelectedItems
                    .Select(at => (AuditType)Enum.Parse(typeof(AuditType), at.Replace(" ", ""))).ToArray();
                DateTimeOffset? from = fromDate.Value;
                DateTimeOffset? to = toDate.Value;

                // With nothing loaded yet there is no window to move, so the user's own from and
                // to bounds are used unchanged.
                if (_allLoadedSoFar.Count > 0)
                {
                    var times = _allLoadedSoFar.Select(a => a.Timestamp).ToArray();
                    (from, to) =
                        AuditView.ToPaginatedTimestamps(from, to, times.Min(), times.Max(), timestampSortingAscending);
                }

                // Wrapping the filter in an array and dropping null gives an empty array when no
                // user or node is chosen, rather than an array that holds null.
                var activityEntries = await API.Audit.List(
                    new[] { userFilter.Value }.Where(uid => uid != null).ToArray(),
                    new[] { nodeFilter.Value }.Where(uid => uid != null).ToArray(), types,
                    from,
                    to,
                    0, 50);

                // Appending here lets the next GetMoreResults compute its window from all entries
                // shown so far.
                _allLoadedSoFar.AddRange(activityEntries);

                return activityEntries.Select(a => new AuditActivityListItem(a)).ToArray();
            }

            // Debounces reloads. Each call cancels the pending timer and sets a new 150 ms one, so
            // only the last call in a burst reaches ReloadResults. Calls made while the modal is
            // not mounted do nothing.
            void UpdateMe()
            {
                if (!UI.IsMounted(mdlogs)) return;
                window.clearTimeout(debounce);
                debounce = window.setTimeout(_ => ReloadResults().FireAndForget(), 150);
            }

            // Fetches the first 50 entries for the current filters and replaces the content of
            // listView.
            async Task ReloadResults()
            {
                var types = typesDropdown.SelectedItems
                    .Select(at => (AuditType)Enum.Parse(typeof(AuditType), at.Replace(" ", ""))).ToArray();

                var activityEntries = await API.Audit.List(
                    new[] { userFilter.Value }.Where(uid => uid != null).ToArray(),
                    new[] { nodeFilter.Value }.Where(uid => uid != null).ToArray(), types,
                    fromDate.Value,
                    toDate.Value,
                    0, 50);

                // Cleared before refilling so that later pages are computed from these results and
                // not from those of an earlier filter.
                _allLoadedSoFar.Clear();
                // An empty first page shows a message card instead of the infinite list, so
                // GetMoreResults is wired up only when there are loaded entries to page from.
                if (activityEntries.Length > 0)
                {
                    _allLoadedSoFar.AddRange(activityEntries);
                    listView.Children(UI.InfiniteScrollingList(
                        _allLoadedSoFar.Select(a => new AuditActivityListItem(a)).ToArray(),
                        () => GetMoreResults()).S());
                }
                else
                {
                    listView.Children(
                        Mosaik.UI.CenteredCardWithBackground(UI.TextBlock(t("No audit logs found!")).NoWrap()));
                }
            }

            // The left pane holds the filters and the download button and the right pane holds the
            // results; LeftIsSmaller sizes the left pane with 20 percent and 300 px.
            mdlogs.Content(UI.SplitView()
                .W(80.vw())
                .H(80.vh())
                .Left(
                    UI.VStack().S().Children(
                        UI.Label(t("Types: ")).SetContent(typesDropdown),
                        UI.Label(t("From: ")).SetContent(fromDatePicker),
                        UI.Label(t("To: ")).SetContent(toDatePicker),
                        UI.Label(t("User: ")).SetContent(
                            UI.VStack().Children(
                                UI.Defer(userFilter, async (currentUserFilter) =>
                                {
                                    var setUserBtn = UI.Button(t("Filter User")).SetIcon(UIcons.View)
                                        .OnClick((s, e) =>
                                        {
                                            Modal md = UI.Modal(UI.TextBlock(t("Select a user to audit")).SemiBold());
                                            md.W(60.vw())
                                                .H(60.vh())
                                                .Content(Mosaik.UI.ActionableSearchArea(Mosaik.UI.SearchArea(true)
                                                            .OnSearch(sr =>
                                                                sr.SetBeforeTypesFacet(new[] { "_User" }))
                                                            .Renderer(sr => sr.WithoutRanking()
                                                                .WithNoResultsMessage(_ =>
                                                                    Mosaik.UI.CenteredCardWithBackground(
                                                                        UI.TextBlock(t("It seems like there are no users who have accessed anything!"))))))
                                                        .HideReviewButton(true)
                                                        .S()
                                                        .RegisterAction(ShowActionOn.SingleSelectDescendant,
                                                            new ReviewAction<ReviewSearchItem>(
                                                                t("Select"),
                                                                "fal fa-arrow-left",
                                                                "var(--tss-primary-background-color)",
                                                                "a",
                                                                t("Select User to Filter"),
                                                                async (items) =>
                                                                {
                                                                    userFilter.Value = items
                                                                        .Select(i => i.Node.UID).First();
                                                                    md.Hide();
                                                                    return true;
                                                                }))
                                                        .S());

                                            md.Show();
                                        });
                                    // A null reference and a value that equals (UID128)null both
                                    // count as no filter. The trash button resets the filter to
                                    // null, which triggers a reload.
                                    if (currentUserFilter is not null && !currentUserFilter.Equals((UID128)null))
                                    {
                                        return UI.VStack().Children(
                                            UI.HStack().Children(AuditView.UIDToTitleComponent(currentUserFilter),
                                                UI.Button("")
                                                    .SetIcon(UIcons.Trash)
                                                    .OnClick((s, e) => userFilter.Value =
                                                        (UID128)null)),
                                            setUserBtn
                                        );
                                    }

                                    return setUserBtn;
                                })
                            )
                        ),
                        UI.Label(t("Node: ")).SetContent(
                            UI.VStack().Children(
                                UI.Defer(nodeFilter, async (currentNodeFilter) =>
                                {
                                    var setNodeBtn = UI.Button(t("Filter Node")).SetIcon(UIcons.View)
                                        .OnClick((s, e) =>
                                        {
                                            Modal md = UI.Modal(UI.TextBlock(t("Select a node to audit")).SemiBold());
                                            md.W(60.vw())
                                                .H(60.vh())
                                                .Content(UI.Defer(async () =>
                                                {
                                                    // The audited node types are fetched again each time
                                                    // the picker opens, so types added since the modal
                                                    // opened can be searched.
                                                    var accessLoggingNodeTypes =
                                                        await API.Audit.GetAuditNodeTypes();

                                                    return Mosaik.UI.ActionableSearchArea(Mosaik.UI.SearchArea(true)
                                                            .OnSearch(sr =>
                                                                sr.SetBeforeTypesFacet(accessLoggingNodeTypes
                                                                    .ToArray()))
                                                            .Renderer(sr => sr.WithoutRanking()
                                                                .WithNoResultsMessage(_ =>
                                                                    Mosaik.UI.CenteredCardWithBackground(
                                                                        UI.TextBlock(t("It seems like there are no users who have accessed anything!"))))))
                                                        .HideReviewButton(true)
                                                        .S()
                                                        .RegisterAction(ShowActionOn.SingleSelectDescendant,
                                                            new ReviewAction<ReviewSearchItem>(
                                                                t("Select"),
                                                                "fal fa-arrow-left",
                                                                "var(--tss-primary-background-color)",
                                                                "a",
                                                                t("Select Node to Filter"),
                                                                async (items) =>
                                                                {
                                                                    nodeFilter.Value = items
                                                                        .Select(i => i.Node.UID)
                                                                        .First();
                                                                    md.Hide();
                                                                    return true;
                                                                }));
                                                }).S());

                                            md.Show();
                                        });

                                    // The same no-filter check as for users. Clearing sets
                                    // nodeFilter to null, which reloads the list and re-renders
                                    // this Defer.
                                    if (currentNodeFilter is not null && !currentNodeFilter.Equals((UID128)null))
                                    {
                                        return UI.VStack().Children(
                                            UI.HStack().Children(AuditView.UIDToTitleComponent(currentNodeFilter),
                                                UI.Button("")
                                                    .SetIcon(UIcons.Trash)
                                                    .OnClick((s, e) =>
                                                    {
                                                        nodeFilter.Value =
                                                            (UID128)null;
                                                    })
                                            ),
                                            setNodeBtn
                                        );
                                    }

                                    return setNodeBtn;
                                })
                            )
                        ),
                        UI.Empty().Grow(),
                        UI.Button("Download All").SetIcon(UIcons.Download)
                            .OnClickSpinWhile(async () =>
                            {
                                // Uses the same type, user, node and date filters as the list, but
                                // no paging window and no count. Any exception from parsing or the
                                // download is shown as an error toast.
                                try
                                {
                                    var types = typesDropdown.SelectedItems
                                        .Select(at => (AuditType)Enum.Parse(typeof(AuditType), at.Replace(" ", "")))
                                        .ToArray();
                                    await API.Audit.Download(
                                        new[] { userFilter.Value }.Where(uid => uid != null).ToArray(),
                                        new[] { nodeFilter.Value }.Where(uid => uid != null).ToArray(), types,
                                        fromDate.Value,
                                        toDate.Value);
                                }
                                catch
                                {
                                    UI.Toast().Error("Error when downloading audit log!");
                                }
                            })
                    ))
                .LeftIsSmaller(20.percent(), 300.px())
                .Right(
                    listView.S()
                ));

            mdlogs.Show();
        }

        /// <summary>
        /// Moves the query window past the entries already shown. When descending, the upper bound
        /// becomes the oldest loaded timestamp; for example, with entries from 10:00 to 12:00
        /// loaded and a range from 08:00 to 13:00, the next request covers 08:00 to 10:00. When
        /// ascending, the lower bound becomes the newest loaded timestamp. A null loaded timestamp
        /// falls back to the user's bound.
        /// </summary>
        private static (DateTimeOffset? from, DateTimeOffset? to) ToPaginatedTimestamps(DateTimeOffset? from,
            DateTimeOffset? to, DateTimeOffset? oldestCurrent, DateTimeOffset? latestCurrent, bool ascending)
        {
            if (ascending)
            {
                return (latestCurrent ?? from, to);
            }

            return (from, oldestCurrent ?? to);
        }

        /// <summary>
        /// Returns a compact button that previews the node on click. Its icon, colour, tooltip and
        /// label are filled in later by callbacks, so it starts out empty.
        /// </summary>
        private static Button UIDToTitleComponent(UID128 uid)
        {
            var result = UI.Button("").Ellipsis().WS().TextLeft()
                                .Compact()
                .OnClick(() => Components.NodePreview.For(uid));
            // The label lookup needs style.LabelField, so it can only start inside the style
            // callback.
            NodeRenderer.GetNodeStyle(uid, style =>
            {
                result.SetIcon(style.Icon.AppendStyle(), style.Color, false).Tooltip(style
                    .DisplayName);
                API.Aggregated.GetNodeLabel(uid, style.LabelField, label =>
                {
                    result.SetText(label);
                });
            });
            return result;
        }

        public H5.Core.dom.HTMLElement Render() => _content.Render();

        /// <summary>
        /// Enables auditing of the _FileEntry node type and four audit types, and sets retention to
        /// Never, sending all five requests together and awaiting them as one.
        /// CurrentlyEmptyDefaultSettings then returns false because types and a node type are
        /// enabled, even though retention is still Never.
        /// </summary>
        public static async Task EnableDefault(bool reloadCurrentPage = true)
        {
            // Enable some default auditing options

            await Task.WhenAll(
                API.Audit.SetAuditNodeType("_FileEntry", true),
                API.Audit.SetAuditType(AuditType.DirectlyAccessed, true),
                API.Audit.SetAuditType(AuditType.SearchedAndFound, true),
                API.Audit.SetAuditType(AuditType.FileOpened, true),
                API.Audit.SetAuditType(AuditType.DataDownloaded, true),
                API.Audit.SetRetentionPeriod(AuditLogRetention.Never)
            );

            if (reloadCurrentPage)
                window.location
                    .reload(); // because we are now enabled and want to refresh the possible state for future logic below
        }

        /// <summary>
        /// Four types have a real description. The listed others, and any unlisted value through
        /// the discard arm, map to the NotImplemented sentinel, which callers compare against to
        /// hide them.
        /// </summary>
        private static string AuditTypeDescription(AuditType type) => type switch
        {
            AuditType.DirectlyAccessed => "Triggered when a node or field is directly viewed",
            AuditType.SearchedAndFound => "Triggered when a node is returned during search",
            AuditType.FileOpened => "Triggered when a user actively opens a file or node",
            AuditType.DataDownloaded => "Triggered when a user downloads data",
            AuditType.AssociationAdded => NotImplemented,
            AuditType.AssociationRemoved => NotImplemented,
            AuditType.NodeEdited => NotImplemented,
            AuditType.UserCreated => NotImplemented,
            AuditType.UserChangedPassword => NotImplemented,
            AuditType.GroupCreated => NotImplemented,
            AuditType.GroupUpdated => NotImplemented,
            AuditType.UserChangedGroup => NotImplemented,
            _ => NotImplemented
        };

        /// <summary>
        /// Typically this means that we have never enabled auditing (via the audit module or here) and then have it enabled.
        /// </summary>
        public static async Task<bool> CurrentlyEmptyDefaultSettings()
        {
            // All three requests start before the first await, so they overlap; the sequential
            // awaits still wait for all three before the check.
            var getRetentionPeriod = API.Audit.GetRetentionPeriod();
            var getAuditTypes = API.Audit.GetAuditTypes();

            var initialAccessLoggedNodeTypesTask = API.Audit.GetAuditNodeTypes();

            var period = await getRetentionPeriod;
            var accessLoggedTypes = await getAuditTypes;
            var initialAccessLoggedNodeTypes = await initialAccessLoggedNodeTypesTask;

            return CurrentlyEmptyDefaultSettings(accessLoggedTypes, initialAccessLoggedNodeTypes, period);
        }

        /// <summary>
        /// True when no type is enabled (the dictionary is empty or every value is false), no node
        /// type is audited and retention is Never. For example, a single enabled type with
        /// retention Never gives false.
        /// </summary>
        private static bool CurrentlyEmptyDefaultSettings(Dictionary<AuditType, bool> accessLoggedTypes,
            ReadOnlyArray<string> accessLoggedNodeTypes, AuditLogRetentionResponse period) =>
            (!accessLoggedTypes.Values.Any() || accessLoggedTypes.Values.All((v) => !v)) &&
            !accessLoggedNodeTypes.Any() &&
            period.AuditLogRetention == AuditLogRetention.Never;

        /// <summary>
        /// The label is the enum name with spaces inserted before capitals. The checked state also
        /// requires a real description, so sentinel types never show as checked. Each toggle sends
        /// the new state in a background task that is not awaited.
        /// </summary>
        private static IComponent AuditTypeCheckbox(KeyValuePair<AuditType, bool> typeEnabled)
        {
            return UI.CheckBox(typeEnabled.Key.ToString().InsertSpaceBeforeUpperCase())
                .Checked(typeEnabled.Value && AuditTypeDescription(typeEnabled.Key) != NotImplemented)
                .OnChange((s, a) =>
                {
                    Task.Run(async () =>
                        {
                            await API.Audit.SetAuditType(typeEnabled.Key, s.IsChecked);
                        })
                        .FireAndForget();
                }).Tooltip(AuditTypeDescription(typeEnabled.Key));
        }

        /// <summary>
        /// One row of the log list showing the type icon, timestamp, user, details and target node;
        /// the row is built once in the constructor.
        /// </summary>
        class AuditActivityListItem : IComponent
        {
            public AuditActivity Activity { get; }
            private IComponent _content;

            /// <summary>
            /// Maps each audit type to an icon with the enum name as its tooltip. A value with no
            /// case throws ArgumentOutOfRangeException, so any new AuditType needs a case here
            /// before rows with it can render.
            /// </summary>
            private static IComponent AuditTypeToIcon(AuditType type)
            {
                switch (type)
                {
                    case AuditType.DirectlyAccessed:
                        return UI.Icon(UIcons.Eye, UIconsWeight.Regular)
                            .Tooltip(AuditType.DirectlyAccessed.ToString());
                    case AuditType.SearchedAndFound:
                        return UI.Icon(UIcons.MagnifyingGlassLocation, UIconsWeight.Regular)
                            .Tooltip(AuditType.SearchedAndFound.ToString());
                    case AuditType.AssociationAdded:
                        return UI.Icon(UIcons.Eye, UIconsWeight.Regular).Tooltip(AuditType.AssociationAdded.ToString());
                    case AuditType.FileOpened:
                        return UI.Icon(UIcons.File, UIconsWeight.Regular).Tooltip(AuditType.FileOpened.ToString());
                    case AuditType.DataDownloaded:
                        return UI.Icon(UIcons.Download, UIconsWeight.Regular).Tooltip(AuditType.DataDownloaded.ToString());
                    case AuditType.AssociationRemoved:
                        return UI.Icon(UIcons.UnlinkAlt, UIconsWeight.Regular)
                            .Tooltip(AuditType.AssociationRemoved.ToString());
                    case AuditType.NodeEdited:
                        return UI.Icon(UIcons.FileEdit, UIconsWeight.Regular).Tooltip(AuditType.NodeEdited.ToString());
                    case AuditType.UserCreated:
                        return UI.Icon(UIcons.UserAdd, UIconsWeight.Regular).Tooltip(AuditType.UserCreated.ToString());
                    case AuditType.UserChangedPassword:
                        return UI.Icon(UIcons.Key, UIconsWeight.Regular).Tooltip(AuditType.UserChangedPassword.ToString());
                    case AuditType.GroupCreated:
                        return UI.Icon(UIcons.Collaboration, UIconsWeight.Regular)
                            .Tooltip(AuditType.GroupCreated.ToString());
                    case AuditType.GroupUpdated:
                        return UI.Icon(UIcons.Collaboration, UIconsWeight.Regular)
                            .Tooltip(AuditType.GroupUpdated.ToString());
                    case AuditType.UserChangedGroup:
                        return UI.Icon(UIcons.Collaboration, UIconsWeight.Regular)
                            .Tooltip(AuditType.UserChangedGroup.ToString());
                    case AuditType.GroupDeleted:
                        return UI.Icon(UIcons.Collaboration, UIconsWeight.Regular)
                            .Tooltip(AuditType.GroupDeleted.ToString());
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            public AuditActivityListItem(AuditActivity activity)
            {
                // Fixed widths keep the columns aligned across rows, and only the target column
                // grows to fill the rest. The "s" format prints date and time to the second in
                // sortable order.
                _content = UI.HStack()
                    .Class("tss-default-component-no-margin")
                    .WS()
                    .PT(8).PB(8)
                    .Grow(0)
                    .AlignItemsCenter()
                    .Children(AuditTypeToIcon(activity.Type).W(16),
                        UI.TextBlock(activity.Timestamp.ToString("s"))
                            .XSmall()
                            .TextLeft()
                            .W(130),
                        AuditView.UIDToTitleComponent(activity.UserUID).W(150),
                        UI.TextBlock(activity.Details)
                            .Ellipsis()
                            .XSmall()
                            .Tooltip(activity.Details)
                            .TextLeft()
                            .W(200),
                        AuditView.UIDToTitleComponent(activity.TargetUID).W(10).Grow()
                    );

                this.Activity = activity;
            }

            public H5.Core.dom.HTMLElement Render()
            {
                return _content.Render();
            }
        }

        /// <summary>
        /// Opens the schema selector with the node types already in the list pre-marked as audited.
        /// On confirm, every returned type is set to true on the server, and then refreshIndexList
        /// reloads the list.
        /// </summary>
        void ShowAdd(ObservableList<SearchableAuditLoggingNodeTypeConfig> saveViewsOf,
            Func<Task> refreshIndexList)
        {
            var existing = new HashSet<string>(saveViewsOf.Value.Select(f => f.NodeType));

            SchemaSelectors.ShowForNodes((s) => existing.Contains(s.Name),
                t("Audit access to the following node types"), t("Audited"), t("Not Audited"),
                async (results) =>
                {
                    foreach (var nodeType in results)
                    {
                        // Awaiting inside the loop sends the requests one at a time, so
                        // refreshIndexList runs only after all of them have completed.
                        await API.Audit.SetAuditNodeType(nodeType.Name, true);
                    }

                    await refreshIndexList();
                });
        }
    }
}
