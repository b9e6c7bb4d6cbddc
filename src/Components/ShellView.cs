/*
 * Builds two admin screens: a shell where C# code is run against the graph in a simple or an
 * advanced mode, and a list of custom code indexes with live status. In the shell, a dropdown sets
 * an observable that drives a deferred page body. Each choice builds an editor through
 * ExecutableCodeViewRenderer with its own server endpoints, completion stub code and history
 * storage key. The index list loads into an observable list that drives its own deferred render,
 * and while mounted it polls index status with a five-second pause between requests.
 */
using System;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;
using static Mosaik.App;
using Mosaik.Schema;
using TNT;
using static Tesserae.UI;
using System.Collections.Generic;
using Tesserae;
using System.Linq;
using Mosaik.Helpers;
using Mosaik.FrontEnd.Helpers;

namespace Mosaik.Components
{
    public static class ShellView
    {
        /// <summary>
        /// Static, so it outlives each View call: it holds the last code the advanced editor sent
        /// for error checking, and that code becomes the starting text when the advanced editor is
        /// next built without explicit code.
        /// </summary>
        private static string _lastCodeAdvanced;
        
        /// <summary>
        /// Stub declarations given to completion and passed as extraCode, so the editor knows the
        /// names Graph, G and Run in simple mode; the bodies return null.
        /// </summary>
        internal const string extraCodeSimple = @"
Curiosity.Library.SimpleGraph Graph; 
Curiosity.Library.SimpleGraph G; 
Curiosity.Library.IQueryResults Run(Action<Curiosity.Library.IQuery> query) => null;
";

        /// <summary>
        /// Advanced-mode stub declarations; the same text is also removed from remembered code
        /// before that code is shown again.
        /// </summary>
        internal const string extraCodeAdvanced = @"
Mosaik.GraphDB.Safe.Graph Graph;
Mosaik.GraphDB.Safe.Graph G;
Mosaik.GraphDB.IQuery Query() => null;
Mosaik.GraphDB.IQuery Q() => null;
Mosaik.GraphDB.Safe.ChatAI ChatAI;
Mosaik.GraphDB.QueryTracker Tracker;
System.Threading.CancellationToken CancellationToken;
bool IsCancellationRequested;
System.Action ThrowIfCancellationRequested;
UID.UID128 UID(string uid) => default;
Microsoft.Extensions.Logging.ILogger Logger;
";

        /// <summary>
        /// A tab of "query" marks the simple item as selected and "code" marks the advanced one;
        /// any other value marks neither.
        /// </summary>
        public static void View(string tab, string code = null)
        {
            // A null tab defaults to "code" for users whose email contains that domain, and to
            // "query" for everyone else.
            if (tab is null)
                tab = CurrentUser.Email.Contains("vendor.example") ? "code" : "query";
            // sel holds the editor now shown. historyAction is handed to each editor, and the
            // History button calls whatever action it holds.
            var sel = new SettableObservable<IComponent>();
            var historyAction = new SettableObservable<Action>();
            
            // Each selection builds a new editor, and every selection starts from the same initial
            // code argument.
            Dropdown dropdown = Tesserae.UI.Dropdown().Items(
                Tesserae.UI.DropdownItem(
                    Tesserae.UI.TextBlock(T.t("Code")).TextLeft().Medium().Secondary().SemiBold().NoWrap().PR(16).PL(16)
                ).OnSelected(_ => sel.Value = CreateSimpleGraphView(code, historyAction)
                ).SelectedIf(tab == "query"),
                Tesserae.UI.DropdownItem(
                    Tesserae.UI.TextBlock(T.t("Code (Advanced)")).TextLeft().Medium().Secondary().SemiBold().NoWrap().PR(16).PL(16)
                ).OnSelected(_ => sel.Value = CreateAdvancedGraphView(code, historyAction)
                ).SelectedIf(tab == "code")
            ).NoBorder();

            Button historyBtn = Tesserae.UI.Button("History")
                .SetIcon(UIcons.History)
                .OnClick(() =>
                {
                    // The null check makes the button do nothing while no action has been set.
                    historyAction.Value?.Invoke();
                });

            var pageContent = Mosaik.UI.HubStack(
                T.t("Shell"),
                "#/admin/shell",
                "#/",
                new IComponent[] { dropdown },
                new IComponent[] { historyBtn }
            ).Section(
                Tesserae.UI.Defer(sel, s => (s ?? Tesserae.UI.Empty()).AsTask()).S()
            );

            ShowDefault(pageContent, "Shell");
        }

        /// <summary>
        /// Starting text comes from the explicit code first, then the remembered code with the stub
        /// block stripped, then a default query over _User.
        /// </summary>
        private static IComponent CreateAdvancedGraphView(string initialCode, SettableObservable<Action> historyAction)
        {
            return ExecutableCodeViewRenderer.CreateView(
                historyAction,
                CodeLanguage.CSharp,
                "Code Execution Problem",
                initialCode ?? _lastCodeAdvanced?.Replace(extraCodeAdvanced, "") ?? "return Q().StartAt(\"_User\").Emit(\"N\");",
                (m, p) => Helpers.CodeEditor.DefaultCSharpCompletion(m, p, extraCodeAdvanced),
                async code =>
                {
                    // The code is stored before the request, so it is remembered even when
                    // compilation reports errors.
                    _lastCodeAdvanced = code;
                    // The advanced editor uses the "code" routes: geterrors for diagnostics, the
                    // base route to run, and resultsonly to download results.json.
                    return await REQ.New("code", "geterrors").WithStringBody(code).PostAsync<ReadOnlyArray<CompileError>>();
                },
                code => REQ.New("code").WithStringBody(code),
                code => REQ.New("code", "resultsonly").WithStringBody(code).TryToDownloadViaPostAsync("results.json"),
                extraCode: extraCodeAdvanced,
                localStorageKeyForHistory: "CodeView-History");
        }

        /// <summary>
        /// The simple editor uses the "query" routes, query-mode completion and its own history
        /// key, and it does not remember the last code.
        /// </summary>
        private static IComponent CreateSimpleGraphView(string initialCode, SettableObservable<Action> historyAction)
        {
            return ExecutableCodeViewRenderer.CreateView(
                historyAction,
                CodeLanguage.CSharp,
                "Unable to execute query",
                initialCode ?? "return Run(q => q.StartAt(\"_User\").Emit(\"Users\", new [] { \"UserName\" }));",
                (m, p) => Helpers.CodeEditor.DefaultCSharpCompletion(m, p, extraCodeSimple, isQuery: true),
                code => REQ.New("query", "geterrors").WithStringBody(code).PostAsync<ReadOnlyArray<CompileError>>(),
                code => REQ.New("query").WithStringBody(code),
                code => REQ.New("query", "resultsonly").WithStringBody(code).TryToDownloadViaPostAsync("results.json"),
                extraCode: extraCodeSimple,
                localStorageKeyForHistory: "QueryView-History",
                simpleGraphQueryResults: true);
        }
    }


    /// <summary>
    /// Admin page listing C# custom indexes, with a create action and periodic status updates for
    /// each entry.
    /// </summary>
    public sealed class CustomIndexesView : IComponent
    {
        IComponent _content;
        ObservableList<SearchableCustomIndex> _indexes = new ObservableList<SearchableCustomIndex>();
        public HTMLElement Render() => _content.Render();
        public CustomIndexesView()
        {
            // Re-renders whenever _indexes changes. An empty list shows an onboarding panel, and a
            // list with entries shows a searchable grouped list; group headers whose name contains
            // the bug emoji are styled as danger.
            _content = Tesserae.UI.Defer(_indexes, async indexes => 
            {
                if (indexes.Count > 0)
                    return Mosaik.UI.HubStack(T.t("Custom Indexes"), "#/admin/custom-indexes", "#/admin/home")
                        .Section(
                            Tesserae.UI.SearchableGroupedList(_indexes, groupBy: (string g) => Tesserae.UI.HorizontalSeparator(
                                Tesserae.UI.TextBlock(g).XSmall().Secondary().SemiBold().Do(tb => { if (g.Contains("🐞")) tb.Danger(); })).Left())
                                    .AfterSearchBox(
                                        Tesserae.UI.Button("")
                                            .NoWrap()
                                            .Primary()
                                            .LessPadding()
                                            .SetIcon(UIcons.Add)
                                            .OnClickSpinWhile(() => OpenNewCustomIndexAsync())
                                            .Tooltip(T.t("Create custom index"))
                                    ).HS()
                ); 

                return Mosaik.UI.CenteredWithBackground(
                    Mosaik.UI.EmptyBenefits(T.t("Custom Indexes"), "./assets/img/icons/tools.svg",
                        T.t("Run custom code on data changes"),
                        T.t("Create derived data as needed"),
                        T.t("Call external services"),
                        null,
                        Tesserae.UI.Class(Tesserae.UI.Button(T.t("Create a custom index")), "onboarding-action").MinWidth(180.px()).Primary().OnClickSpinWhile(() => OpenNewCustomIndexAsync()),
                        UIcons.Code,
                        UIcons.Code,
                        UIcons.Code,
                        UIcons.Code,
                        "var(--tss-success-background-color)",
                        "var(--tss-success-background-color)",
                        "var(--tss-success-background-color)",
                        "var(--tss-success-background-color)")
                ).S(); 
            }).S();

            // Loading is not awaited, so the empty-state panel shows until the first load fills
            // the list.
            LoadIndexesAsync().FireAndForget();
            // Each mount starts its own polling loop with a fresh token source, and the loop is
            // cancelled when the component is removed.
            _content.WhenMounted(() => {
                var cts = new System.Threading.CancellationTokenSource();
                RefreshStatusForever(cts).FireAndForget();
                _content.WhenRemoved(() => cts.Cancel());
            });
        }
        /// <summary>
        /// Replaces the whole list; each entry gets a callback that reloads every index.
        /// </summary>
        async Task LoadIndexesAsync()
        {
            var codeIndexes = await Mosaik.API.Indexes.OfType(IndexTypes.CSharp);
            _indexes.Clear();
            _indexes.AddRange(codeIndexes.Select(e => new SearchableCustomIndex(e, () => LoadIndexesAsync().FireAndForget())));
        }
        async Task RefreshStatusForever(System.Threading.CancellationTokenSource cts)
        {
            // Cancellation is checked only here, so a request or delay already under way finishes
            // before the loop stops.
            while (!cts.IsCancellationRequested)
            {
                var newStatus = await Mosaik.API.Indexes.GetStatusAsync(IndexTypes.CSharp);
                foreach (var i in _indexes)
                {
                    // Indexes missing from the status response keep their previous status.
                    if (newStatus.Status.TryGetValue(i.IndexInfo.IndexUID, out var status))
                        i.UpdateStatus(status);
                }
                await Task.Delay(5000);
            }
        }
        async Task OpenNewCustomIndexAsync()
        {
            // Creating an index requires the CustomAPI feature; after the editor call completes,
            // the list is reloaded so the new index appears.
            if (App.InterfaceSettings.Features.CustomAPI)
            {
                await Mosaik.Settings.IndexEditor.NewIndexOfTypeAsync(IndexTypes.CSharp);
                await LoadIndexesAsync();
            }
            else
            {
                // Without the feature, a license check dialog for CustomAPI is shown instead.
                LicenseFeatureFlagCheckModal.ShowLicenseCheck("CustomAPI");
            }
        }
    }
}
