/*
 * Runs a five-step wizard in a modal: the user pastes a list of terms, picks a data type, chooses
 * where and how to capture, and on review the terms are imported as nodes and a spotter model is
 * requested for them. `CreateSteps` holds the current page in an observable and rebuilds the whole
 * view each time it changes. Each page builder returns content, header and footer, and takes a
 * callback that moves to the next page. Two observables carry state across pages: `modelDataObs`
 * holds the term list, language and case option from the first page, and `dataObs` holds the
 * schema and settings shared with the `CaptureComponents` pages. The Capture and Review steps read
 * the schema chosen on the Data Type step, so they depend on it having been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Core;
using Tesserae;
using TNT;
using UID;

namespace Mosaik.Components.QuickActions;

public static class SpotterCapture {
    /// <summary>
    /// Choices from the terms page, read back when the review step builds the model request.
    /// `IgnoreCase` starts true, so the case toggle starts checked.
    /// </summary>
    private class EntityCaptureData : CaptureComponents.EntityCaptureBaseData {

        public string[] SpotterValues = Array.Empty<string>();
        public Language Language = Language.eng;

        public bool IncludeAlias = false;
        public bool IgnoreCase = true;

    }

    /// <summary>
    /// Returns null when every node imports, and also for null input, in which case no progress
    /// modal is shown. Otherwise it returns one message listing the collected errors. Values are
    /// sent in batches of 100, so 250 values go as 100, 100 and 50.
    /// </summary>
    private static async Task<String> ImportDataAsync(string[] spotterValues, Schema.SchemaDefinition schema) {
        if (spotterValues == null)
            return null;

        string error = null;

        var pm = UI.ProgressModal()
           .Title("Import")
           .Message("Loading content...")
           .ProgressSpin();
        pm.Show();

        var imported = new List<UID128>();
        var errors = new List<string>();

        // Each non-blank value becomes one node whose only field is the schema key. A batch made
        // only of blank lines sends no request. UIDs are collected only to show a running count,
        // and errors from every batch accumulate.
        async Task StepImport(string[] spotterValuesChunk) {
            var values = spotterValuesChunk.Where(value => !String.IsNullOrWhiteSpace(value)).ToArray();
            if(values.Any()){
                Schema.DataImport.NodesData importData = new Schema.DataImport.NodesData() {
                    NodeType = schema.Name,
                    Nodes = spotterValuesChunk
                        .Where(v => !String.IsNullOrWhiteSpace(v))
                        .Select(v => new Dictionary<string, string> { { schema.Key, v } }).ToArray(),
                    IgnoreInvalid = false
                };

                pm.Message($"Importing {importData.Nodes.Length} nodes");
                var data = await Mosaik.API.Nodes.ImportNodes(importData);
                imported.AddRange(data.UIDs);
                pm.Message($"Imported {imported.Count} nodes so far");
                errors.AddRange(data.Errors);
            }
        }

        // The finally block hides the progress modal even when a batch throws. In that case the
        // exception propagates, and the error string is built but never returned.
        try {
            List<string> spotterValuesChunk = new List<string>();
            foreach (var sptterValue in spotterValues) {
                spotterValuesChunk.Add(sptterValue);

                // Checked after adding, so a batch is flushed as soon as it reaches exactly 100
                // values.
                if (spotterValuesChunk.Count < 100)
                    continue;

                await StepImport(spotterValuesChunk.ToArray());

                spotterValuesChunk.Clear();
            }

            // Sends the remainder that did not fill a batch, for example the last 50 of 250.
            if (spotterValuesChunk.Any())
                await StepImport(spotterValuesChunk.ToArray());
        } finally {
            pm.Hide();

            if (errors.Count > 0) {
                error = "Error importing data: " + string.Join("\n", errors);
            }
        }

        return error;
    }

    /// <summary>
    /// Language and case changes are written to `modelDataObs` as soon as they happen, but the text
    /// area is copied there only when Next is clicked.
    /// </summary>
    static (IComponent, IComponent, IComponent) WordsExplorationPage(SettableObservable<EntityCaptureData> modelDataObs,
        Action onDone) {
        var lang = UI.LanguagesSingleSelectDropdown(selected: modelDataObs.Value.Language);
        // Future changes only, so the initial value does not trigger an update. A cleared
        // selection falls back to `eng`.
        lang.AsObservable().ObserveFutureChanges(langOpt =>
            modelDataObs.Update(data => data.Language = langOpt.GetValueOrDefault(Language.eng))
        );

        var toggleIgnoreCase = UI.Toggle(T.t("Treat all variations as lower-case"),
                T.t("Differentiate between cases"))
            .Checked(modelDataObs.Value.IgnoreCase);

        toggleIgnoreCase.AsObservable().ObserveFutureChanges(ignoreCase =>
            modelDataObs.Update(data => data.IgnoreCase = ignoreCase)
        );

        // The page is rebuilt whenever the wizard returns to it, so saved values are joined back
        // one per line to restore what was entered.
        var textArea = UI.TextArea("")
            .SetPlaceholder(T.t("Add your list of items to capture here, one per line." +
                            "\n\n" +
                            "Example:\n\n" +
                            "New York\n" +
                            "Berlin\n" +
                            "Tokyo"))
            .SetText(modelDataObs.Value.SpotterValues == null
                ? null
                : string.Join("\n", modelDataObs.Value?.SpotterValues))
            .Validation(Validation.NotEmpty);

        return (
            CaptureComponents.CreateTestView(
                UI.Stack(Stack.Orientation.Vertical).S()
                    .Children(
                        UI.Stack(Stack.Orientation.Vertical)
                            .Children(
                            UI.Label(T.t("Language:"))
                                .Inline()
                                .AutoWidth()
                                .SetContent(lang),
                            UI.Label(T.t("Letter Case:"))
                                .Inline()
                                .AutoWidth()
                                .SetContent(toggleIgnoreCase),
                            UI.Label(T.t("Items to capture"))
                                .PT(16),
                                textArea
                                .Height(100.px())
                                .Grow(1)
                            ).PT(16)
                            .Height(100.px()).Grow(1)
                            .Scroll()
                    ), request => {
                    // The test request is built from the live controls rather than from
                    // `modelDataObs`, so unsaved text can be tested. An empty language selection
                    // falls back to the enum's default value.
                    request.Language = (Schema.LanguageDTO)lang.SelectedItem.GetValueOrDefault();
                    request.Model = new Schema.TemporaryModel {
                        SpotterModel = new Schema.TemporarySpotterModel {
                            IgnoreCase = toggleIgnoreCase.IsChecked,
                            Values = textArea.Text.Split(new[] { '\n', '\r' },
                                StringSplitOptions.RemoveEmptyEntries)
                        }
                    };
                }),
            UI.HStack()
                .AlignItemsCenter()
                .JustifyContent(ItemJustify.Start)
                .Children(UI.TextBlock(T.t("Read more about the different model types")).Tiny().PR(8),
                    UI.Link("https://docs.vendor.example", UI.Button(T.t("on our docs")).Link().NoMargin().NoPadding().Tiny())
                        .MarginRight(UnitSize.Auto())),
            UI.Defer(textArea.AsObservable(), textAreaUpdated =>
                UI.Button(T.t("Next")).Disabled(string.IsNullOrWhiteSpace(textAreaUpdated)).SetIcon(UIcons.Forward)
                    .Primary().Primary().TextRight().MarginLeft(UnitSize.Auto()).OnClick((b, e) => {
                        // The values must be stored before `onDone`, because `onDone` switches the
                        // page and the review step reads `SpotterValues` from this observable.
                        modelDataObs.Update(oldData =>
                            oldData.SpotterValues = textArea.Text.Split(new[] { '\n', '\r' },
                                StringSplitOptions.RemoveEmptyEntries));
                        onDone();
                    }).AsTask())
        );
    }

    /// <summary>
    /// The modal takes 90% of the viewport width and 80% of its height. Finishing the wizard hides
    /// it.
    /// </summary>
    internal static void Show() {
        var md = UI.Modal(T.t("Capture entities from list"))
            .W(90.vw()).H(80.vh());

        md.Content(CreateSteps(() => md.Hide()));

        md.Show();
    }

    /// <summary>
    /// Declaration order matches the wizard flow used by the breadcrumb and by the Next callbacks.
    /// </summary>
    private enum NodeSpotterQuickActionPages {
        Words,
        Schema,
        Capture,
        SearchSettings,
        Review
    }

    private static IComponent CreateSteps(Action onDone) {

        var flowPages = new[] {
            NodeSpotterQuickActionPages.Words,
            NodeSpotterQuickActionPages.Schema,
            NodeSpotterQuickActionPages.Capture,
            NodeSpotterQuickActionPages.SearchSettings,
            NodeSpotterQuickActionPages.Review
        };

        // Tracks which steps the breadcrumb may jump to. The first page is marked by hand, because
        // `ObserveFutureChanges` does not fire for the initial value.
        var visitedSteps = flowPages.ToDictionary(p => p, p => false);

        var selectedPage = new SettableObservable<NodeSpotterQuickActionPages>(flowPages.First());
        visitedSteps[flowPages.First()] = true;

        // Entries are never reset to false, so a step stays reachable once visited.
        selectedPage.ObserveFutureChanges(currentSelectedPage => visitedSteps[currentSelectedPage] = true);

        // Both observables are created outside `Defer`, so entered data survives each page
        // rebuild.
        var modelDataObs = new SettableObservable<EntityCaptureData>(new EntityCaptureData());

        var dataObs = new SettableObservable<CaptureComponents.EntityCaptureBaseData>(new CaptureComponents.EntityCaptureBaseData());

        // Everything inside is rebuilt on every page change, including the breadcrumb and the
        // chosen page's components.
        return UI.Defer(selectedPage, currentSelectedPage => {
            var breadcrumb = UI.Breadcrumb()
                .Items(flowPages.Select(p => {
                    var b = UI.Button("");

                    switch (p) {
                        case NodeSpotterQuickActionPages.Words:
                            b.SetText(T.t("Capture Terms"));
                            break;
                        case NodeSpotterQuickActionPages.Schema:
                            b.SetText(T.t("Data Type"));
                            break;
                        case NodeSpotterQuickActionPages.Capture:
                            b.SetText(T.t("Where to Capture"));
                            break;
                        case NodeSpotterQuickActionPages.SearchSettings:
                            b.SetText(T.t("Search Settings"));
                            break;
                        case NodeSpotterQuickActionPages.Review:
                            b.SetText(T.t("Review"));
                            break;
                        default:
                            break;
                    }

                    // The current page shows as a link with no click handler, other visited pages
                    // jump back when clicked, and unvisited pages are disabled.
                    if (visitedSteps[p]) {
                        if (p == currentSelectedPage)
                            b.Link();
                        else
                            b.OnClick((b, e) => { selectedPage.Value = p; });
                    } else {
                        b.Disabled();
                    }

                    return b;
                }).ToArray());

            // Placeholders that each page case overwrites with its own components.
            IComponent viewContent = UI.Raw();
            IComponent viewHeader = UI.Raw();
            IComponent viewFooter = UI.Button("").Disabled();

            switch (currentSelectedPage) {
                case NodeSpotterQuickActionPages.Words: {
                    (viewContent, viewHeader, viewFooter) = WordsExplorationPage(modelDataObs,
                        () => selectedPage.Value = NodeSpotterQuickActionPages.Schema);
                    break;
                }
                case NodeSpotterQuickActionPages.Schema: {
                    (viewContent, viewHeader, viewFooter) = CaptureComponents.SchemaCreationPage(dataObs,
                        () => selectedPage.Value = NodeSpotterQuickActionPages.Capture);
                    break;
                }
                case NodeSpotterQuickActionPages.Capture: {
                    // Reads the schema name set on the Data Type step. Matches link mentions to
                    // existing nodes of that type through the "_Mentions" and "_AppearsIn" edges,
                    // without adding missing nodes.
                    var linkingInfo = new Settings.LinkingInfoRule() {
                        NodeType = dataObs.Value.Schema.Name,
                        AddIfNotFound = false,
                        EdgeTypeToEntity = "_Mentions",
                        EdgeTypeToNode = "_AppearsIn",
                        IgnoreCase = false
                    };

                    (viewContent, viewHeader, viewFooter) = CaptureComponents.CapturePage(
                    dataObs, linkingInfo,
                    () => selectedPage.Value = NodeSpotterQuickActionPages.SearchSettings);
                    break;
                }
                case NodeSpotterQuickActionPages.SearchSettings: {
                    (viewContent, viewHeader, viewFooter) = CaptureComponents.SearchSettingsPage(dataObs,
                        () => selectedPage.Value = NodeSpotterQuickActionPages.Review);
                    break;
                }
                case NodeSpotterQuickActionPages.Review: {
                    // Passed to the review page, which supplies the progress modal. Nodes are
                    // imported before the model is requested, and the id the model call returns is
                    // passed on to that page.
                    async Task<UID128> CreateModel(ProgressModal modal) {
                        // first import the actual search terms as Nodes with type Name
                        // then create model
                        modal.Message(T.t("Creating Nodes from List...")).ProgressSpin();

                        // Terms rejected by the import are reported, and the model is still created
                        // from the accepted ones. An exception from an import batch aborts
                        // CreateModel before the model request is sent.
                        var importError = await ImportDataAsync(modelDataObs.Value.SpotterValues, dataObs.Value.Schema);
                        if (importError != null)
                            Alert.Error(T.t("Import"), importError);

                        modal.Message(T.t("Creating Model...")).ProgressSpin();

                        // Uses the same schema name and key field that `ImportDataAsync` used to
                        // create the nodes, together with the language and case choices from the
                        // first page.
                        var spotterReq = new Schema.SpotterFromGraphInfo {
                            NodeType = dataObs.Value.Schema.Name,
                            FieldName = dataObs.Value.Schema.Key,
                            Language = (Schema.LanguageDTO)modelDataObs.Value.Language,
                            IncludeAlias = modelDataObs.Value.IncludeAlias,
                            IgnoreCase = modelDataObs.Value.IgnoreCase
                        };

                        return await API.NLP.CreateSpotterModel(spotterReq);
                    }

                    (viewContent, viewHeader, viewFooter) = CaptureComponents.ReviewPage(
                    CreateModel, dataObs, () => onDone());
                    break;
                }
                default: {
                    viewContent = UI.BackgroundArea(UI.Card(UI.TextBlock(T.t("Action not defined"))));
                    viewHeader = UI.TextBlock("");
                    viewFooter = UI.Button("").Disabled();
                    break;
                }
            }

            // Lays out the breadcrumb, then the page content, then a bottom row in which the
            // header text sits in a growing collapsible tooltip beside the footer button.
            return UI.VStack().S()
                .Children(breadcrumb, viewContent.S(), UI.HStack()
                    .Children(new CollapsableTooltip(viewHeader.WS()).W(10.px()).Grow(1), viewFooter)).AsTask();
        }).S();
    }
}
