/*
 * Builds settings wizards that walk a user through configuring synonym, abbreviation and
 * data-similarity models, each shown as a timeline of numbered steps. Each entry point returns a
 * stack with a selector (a language dropdown or a data-type dropdown) whose observable feeds a
 * deferred component, so changing the selection rebuilds the whole step list. Each step is a
 * two-column section, with the title and description on the left and controls on the right, and
 * most steps load their controls asynchronously from the API (pipelines, models, indexes and their
 * status). Every train and retrain button goes through RecreateIndex. The similarity-threshold
 * step keeps a shared observable of search settings, which is reloaded after each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Mosaik.FrontEnd.Desktop;
using Mosaik.Schema;
using Mosaik.Settings;
using Tesserae;
using UID;
using static H5.Core.dom;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Components.Data
{
    /// <summary>
    /// A static factory of UI components that holds no state of its own; each call builds fresh
    /// components, observables and deferred loaders.
    /// </summary>
    internal static class DataHubActions
    {
        /// <summary>
        /// Builds the synonyms wizard: a language dropdown above a synchronous defer that rebuilds
        /// nine steps, or ten when showGoToSettings is true, whenever the selected language
        /// changes. onDone reaches only the optional last step.
        /// </summary>
        internal static IComponent MachineLearningSynonymsConfig(bool showGoToSettings = false, Action onDone = null)
        {
            // The observable starts at English and is written only from the dropdown's change
            // handler, which exists once the async language list has loaded.
            var (selectedLanguage, languagesDefered) = GetLanguageDropdown();
            return CreateStack(
                // Language dropdown - common to all the models
                Label(t("Language:")).Inline().SetContent(languagesDefered),
                DeferSync(selectedLanguage, language =>
                {
                    // Post-increment numbers the steps 1 to 9 in array order. The Union argument
                    // is evaluated after the array, so the optional "Go To Settings" step is
                    // numbered 10.
                    int steps = 1;
                    // Else, return the steps instead, so the UI updates only the defered step!
                    return Timeline().SameSide().Children(new IComponent[] {
                        Step_IngestData(steps++, t("Synonyms")),
                        Step_ConfigurePipelines(steps++, language),
                        StepSynonyms_TrainWord2Sense(steps++, language),
                        Step_TrainAbbreviations(steps++, language),
                        Step_AddModelsToPipelines(steps++, language, true, true),
                        Step_ReparseData(steps++, forSynonyms: true),
                        StepSynonyms_TrainWordEmbeddings(steps++, language),
                        StepSynonyms_SimilarityThreshold(steps++, language),
                        StepSynonyms_TestArea(steps++, language)
                    }.Union(showGoToSettings ? new IComponent[] {
                        StepSynonyms_GoToSettings(steps++, onDone)
                        } : Array.Empty<IComponent>()
                    ).ToArray());
                }).WS()
            );
        }

        /// <summary>
        /// Builds the abbreviations wizard with five steps. It uses the async Defer, so the
        /// timeline is wrapped with AsTask. The model step passes showAbbreviations true and
        /// showSense false, so only abbreviation models are listed.
        /// </summary>
        internal static IComponent AbbreviationsConfig(bool showGoToSettings = false, Action onDone = null)
        {
            var (selectedLanguage, languagesDefered) = GetLanguageDropdown();
            return CreateStack(
                // Language dropdown - common to all the models
                Label(t("Language:")).Inline().SetContent(languagesDefered),
                Defer(selectedLanguage, language =>
                {
                    // The five steps are numbered 1 to 5 in argument order.
                    int steps = 1;
                    // Else, return the steps instead, so the UI updates only the defered step!
                    return Timeline().S().SameSide().Children(
                        Step_IngestData(steps++, t("Abbreviations")),
                        Step_ConfigurePipelines(steps++, language),
                        Step_TrainAbbreviations(steps++, language),
                        Step_AddModelsToPipelines(steps++, language, true, false),
                        Step_ReparseData(steps++, forSynonyms: false)).AsTask();
                }).WS()
            );
        }

        /// <summary>
        /// Builds the data-similarity wizard for one node type chosen from a dropdown. With no
        /// selection it shows a prompt; otherwise it shows an intro and two numbered steps for the
        /// selected type.
        /// </summary>
        internal static IComponent SimilarityForDataConfig(bool showGoToSettings = false, Action onDone = null)
        {
            var nodeTypesDropdown = UI.NodeTypesSingleSelectDropdown();
            // Declared before it is assigned so that the lambda can capture it and hand it to the
            // add-index step. The lambda runs only after the assignment, so the captured value is
            // no longer null by then.
            IDefer defer = null;

            defer = Defer(nodeTypesDropdown.AsObservable(), async nodeType =>
            {
                // The dropdown value is nullable, and a cleared selection falls through to the
                // prompt text.
                if (nodeType.HasValue) {
                    var displayName = NodeRenderer.GetDisplayName(nodeType.Value);
                    // The intro section takes no number, so the add-index step is 1 and the train
                    // step is 2.
                    var step = 1;
                    return Timeline().S().SameSide().Children(
                        StepDataSimilarity_Explain(nodeType.Value, displayName),
                        StepDataSimilarity_AddIndex(step++, nodeType.Value, displayName, defer),
                        StepDataSimilarity_TrainIndex(step++, nodeType.Value, displayName)
                    );
                }
                return TextBlock(t("Select a data type to start"));
            });

            return CreateStack(
                Label(t("Data Type:")).Inline().SetContent(nodeTypesDropdown),
                defer.WS()
            );
        }

        /// <summary>
        /// Returns a language observable together with a deferred dropdown. The dropdown offers
        /// only languages that have at least one NLP pipeline. Null selections are ignored, so the
        /// observable keeps its last language.
        /// </summary>
        private static (SettableObservable<Language> selectedLanguage, IDefer languagesDefered) GetLanguageDropdown()
        {
            var selectedLanguage = new SettableObservable<Language>(Language.English);
            var languagesDefered = Defer(async () =>
            {
                // First load the dropdown
                var pipelines = await API.NLP.GetPipelines();
                // One entry per distinct pipeline language. For example, pipelines in English,
                // German and German give the set {English, German}.
                var supportedLangs = new HashSet<Language>(pipelines.Select(p => (Language)p.Language));
                var defaultLang = Language.English;
                // The default is the first non-English pipeline language. For example, pipelines
                // [English, German, French] give German, while only English pipelines, or no
                // pipelines at all, leave null and keep English as the default.
                var firstNotEnglish = pipelines.FirstOrDefault(pi => pi.Language != (LanguageDTO)Language.English)?.Language;
                if (firstNotEnglish != null)
                    defaultLang = (Language)firstNotEnglish;
                var dropdown = UI.LanguagesSingleSelectDropdown(supportedLangs, defaultLang);
                dropdown.AsObservable().Observe(lang =>
                    {
                        if (lang.HasValue)
                            selectedLanguage.Value = lang.Value;
                    });
                return dropdown;
            });
            return (selectedLanguage, languagesDefered);
        }

        /// <summary>
        /// A centered, wrapping horizontal row with auto margin, used as the right-hand side of
        /// sections and as the container for per-index rows.
        /// </summary>
        static IComponent CenteredStack(params IComponent[] children)
        {
            return HStack()
                    .Margin(UnitSize.Auto())
                    .JustifyContent(ItemJustify.Center)
                    .AlignItemsCenter()
                    .Wrap()
                    .Children(children);
        }

        /// <summary>
        /// The outer container of each wizard: full width, 16px padding, on the secondary
        /// background colour.
        /// </summary>
        static IComponent CreateStack(params IComponent[] children)
        {
            return VStack()
                    .WS()
                    .P(16)
                    .Background("var(--tss-secondary-background-color)")
                    .Children(children);
        }

        /// <summary>
        /// Lays out a step as title plus description on the left and controls on the right. With no
        /// children the left side gets 100% of the width, so the description spans the row;
        /// otherwise it gets 50%.
        /// </summary>
        static IComponent Section(string title, string description, params IComponent[] children)
        {
            return UI.SplitView()
                .LeftIsSmaller(children.Length > 0 ? 50.percent() : 100.percent())
                .PT(8)
                .PB(8)
                .NoSplitter()
                .Left(Stack().S().Children(
                    UI.TextBlock(title.ToUpper()).SemiBold().Primary(),
                    UI.TextBlock(description).Secondary().XSmall().PT(8)
                ))
                .Right(CenteredStack(children));
        }

        /// <summary>
        /// Same layout as Section, but the right side is a Defer over the generator, so its content
        /// is loaded asynchronously; the left side is always 50%.
        /// </summary>
        static IComponent SectionAsync(string title, string description, Func<Task<IComponent>> generator)
        {
            return UI.SplitView()
                .LeftIsSmaller(50.percent())
                .PT(8)
                .PB(8)
                .NoSplitter()
                .Left(Stack().S().Children(
                    UI.TextBlock(title.ToUpper()).SemiBold().Primary(),
                    UI.TextBlock(description).Secondary().XSmall().PT(8)
                ))
                .Right(Defer(generator).Margin(UnitSize.Auto()));
        }

        /// <summary>
        /// The unnumbered introduction for the similarity wizard. It has no children, so Section
        /// gives the text the full width.
        /// </summary>
        static IComponent StepDataSimilarity_Explain(string nodeType, string displayName)
        {
            return Section(
                t("Training Data Similarity"),
                t($@"You can configure here a data similarity index for {displayName} using graph embeddings. This type of model will improve the more relevant relationships you add or create for your data. You can filter the data types and edge types used for training on the index settings below. For other types of embedding models, consult the documentation.")
            );
        }

        /// <summary>
        /// Shows one "Configure index" button per similarity index available for the node type, or
        /// a single "Create Index" button when there are none. After a create, it refreshes the
        /// outer defer from SimilarityForDataConfig, so the whole timeline is rebuilt and shows the
        /// configure buttons.
        /// </summary>
        static IComponent StepDataSimilarity_AddIndex(int step, string nodeType, string displayName, IDefer defer)
        {
            return SectionAsync(t($"{step}. Configure Embeddings Index"), t($@"Nuvira uses special indexes for training and consuming similarity models. You can add and configure it here, and retrain it in the next step."), async () =>
            {
                var indexesForType = await API.Indexes.AvailableSimilarityIndicesFor(nodeType);
                if (indexesForType.Any())
                {
                    var stack = VStack().WS();
                    var indexButtons = indexesForType.Select(e =>
                        UI.Button(t($"Configure index: {e.Description}")).OnClickSpinWhile(async () =>
                        {
                            // Looks the clicked index up by UID among all incremental
                            // graph-embedding indexes to get its full info before loading its
                            // settings for this node type.
                            var indexes = await API.Indexes.OfType(IndexTypes.IncrementalGraphEmbedding);
                            var index = indexes.Where(i => i.IndexUID == e.UID).First();
                            var settingsIndex = await API.Indexes.GetSettings(nodeType, e.UID);
                            // The modal's close callback completes this source, so the button's
                            // spinner keeps running until the editor is closed.
                            var tcs = new TaskCompletionSource<bool>();
                            new IndexEditor(index.Type, index, settingsIndex).ShowModal(() => tcs.SetResult(true));
                            await tcs.Task;

                        }));
                    return stack.Children(indexButtons.ToArray());
                }
                else
                {
                    return UI.Button(t("Create Index"))
                        .NoWrap()
                        .SetIcon(UIcons.Circle_plus)
                        .OnClickSpinWhile(async () =>
                        {
                            await Mosaik.Settings.IndexEditor.NewIndexOfTypeAsync(IndexTypes.IncrementalGraphEmbedding, nodeType);
                            // Re-runs the defer that owns the whole similarity timeline, not just
                            // this section.
                            defer.Refresh();
                        });
                }
            });
        }
        /// <summary>
        /// Lists the incremental graph-embedding indexes whose node type matches, each with a Train
        /// or Retrain button and its training queue size. When none match, an empty text block is
        /// returned.
        /// </summary>
        static IComponent StepDataSimilarity_TrainIndex(int step, string nodeType, string displayName)
        {
            return SectionAsync(t($"{step}. Train Model"), t($@"Once you have an index, you can train (or retrain) the existing similarity model. As you add new data after training, it will use the existing model for generating embeddings. If you add a significant new volume of data, or new relationships in the graph (for example using a data connector or natural processing models), we recomend you to retrain the model."), async () =>
            {
                var indexes = await API.Indexes.OfType(IndexTypes.IncrementalGraphEmbedding);
                // A lazy query; Count, the foreach and the Select each re-run the filter over the
                // same fetched list.
                var indexesForType = indexes.Where(i => i.NodeType == nodeType);
                if (indexesForType.Count() > 0)
                {
                    // Keyed by index UID. A status value of exactly "Trained" makes alreadyTrained
                    // true; a missing "Status" key or any other value makes it false.
                    var indexesStatus = new Dictionary<UID64, (bool alreadyTrained, long inQueue)>();
                    foreach (var indexForType in indexesForType)
                    {
                        // Status is requested one index at a time, so the section waits for every
                        // request before it renders.
                        IndexStatus status = await API.Indexes.GetStatusAsync(indexForType.NodeType, indexForType.IndexUID);
                        indexesStatus[indexForType.IndexUID] =
                            (status.Values.TryGetValue("Status", out var x) && x == "Trained", status.QueueSize);
                    }

                    return CenteredStack(
                        indexesForType.Select(info =>
                        {
                            var (alreadyTrained, inQueue) = indexesStatus[info.IndexUID];
                            return HStack()
                                .AlignItemsCenter()
                                .Wrap()
                                .Children(
                                    TextBlock(t($"PageSpace Embeddings Index")).NoWrap(),
                                    Button(alreadyTrained ? t("Retrain") : t("Train")).NoWrap()
                                        .SetIcon(UIcons.Rotate_right)
                                        .OnClickSpinWhile(() => RecreateIndex(info)),
                                    TextBlock(t($"{inQueue} items in queue for training")).XSmall().Ellipsis()
                                );
                        }).ToArray()
                    );
                }
                else
                    return TextBlock(t(""));
            });
        }

        /// <summary>
        /// A search box that writes the full box text into an observable on every keystroke; the
        /// Defer then re-runs GetSynonyms with that term.
        /// </summary>
        static IComponent StepSynonyms_TestArea(Language value)
        {
            var termForSynonyms = new SettableObservable<string>("");
            return CreateStack(
                new SearchBox("").Underlined().SetPlaceholder(t("Enter a search query...")).SearchAsYouType().WS()
                    .OnSearch((SearchBox searchBox, string e) =>
                    {
                        termForSynonyms.Value = searchBox.Text;
                    }),
                Defer(termForSynonyms, GetSynonyms)
            );

            // Parses the term through the search API and turns every returned synonym group into
            // list rows of term and score, sorted by score.
            async Task<IComponent> GetSynonyms(string term)
            {
                var s = await API.Search.ParseAsync(new SearchRequest(term));
                SynonymsSettings.SynonymListItem[] synonymsForTerm;

                // Each value in the synonyms map is a collection of (Value, Score) entries, and
                // SelectMany flattens them. For example, groups with 2 and 3 entries give 5 rows.
                // A null response or null Synonyms gives no rows.
                if (s?.Synonyms != null)
                    synonymsForTerm = s.Synonyms.Synonyms.Values
                                        .SelectMany(s => s.Select(s2 => new SynonymsSettings.SynonymListItem(s2.Value, s2.Score)).ToArray())
                                        .ToArray();
                else
                    synonymsForTerm = Array.Empty<SynonymsSettings.SynonymListItem>();

                return DetailsList<SynonymsSettings.SynonymListItem>(
                    DetailsListColumn(t("Synonym"), 300.px(), isSortable: true, sortByValueProperty: nameof(SynonymsSettings.SynonymListItem.Term)),
                    DetailsListColumn(t("Score"), 100.px(), isSortable: true, sortByValueProperty: nameof(SynonymsSettings.SynonymListItem.Score))
                    )
                .Compact()
                .WS()
                .Height(300.px())
                .WithListItems(synonymsForTerm)
                .SortedBy(nameof(SynonymsSettings.SynonymListItem.Score))
                .WithEmptyMessage(() =>
                {
                    // An empty list reads as "enter a term" for a blank or whitespace term, and as
                    // "no synonyms found" otherwise.
                    return UI.TextBlock(string.IsNullOrWhiteSpace(term) ? t("Enter a term to search for synonyms!") : t("No synonyms found for the given term"));
                });
            }
        }

        /// <summary>
        /// Numbered header and explanation stacked above the test area, built with a VStack instead
        /// of Section so that the test list gets the full width.
        /// </summary>
        static IComponent StepSynonyms_TestArea(int step, Language value)
        {
            return VStack().Children(
                TextBlock(t($"{step}. Test Synonyms").ToUpper()).SemiBold().Primary(),
                TextBlock(t("You can test how a search query will be expanded here. This will include synonyms from word embeddings, as well as abbreviations and other query expansions.")).Secondary().XSmall().PT(8),
                StepSynonyms_TestArea(value)
            );
        }

        /// <summary>
        /// Explains ingestion, using dataType as the plural subject of the sentence. It offers
        /// three entry points: the upload modal, the CSV node import modal, and the
        /// workspace-integrations route opened in a new window.
        /// </summary>
        static IComponent Step_IngestData(int step, string dataType)
        {
            return Section(
                t($"{step}. Ingest Data"),
                t($"{dataType} are trained on your data, so to get started, it's necessary to import your data first. Files or custom data types can be imported, and the more text you add, the better your models will be."),
                Button(t("Upload files")).NoWrap().SetIcon(UIcons.File).OnClick(() => new UploadModal().Show()),
                Button(t("Import data")).NoWrap().SetIcon(UIcons.File_csv).OnClick(() => NodeCsvImportNodeData.ShowAsModal()),
                Button(t("Data Sources")).NoWrap().SetIcon(UIcons.Link).OnClick(() => ElectronBridge.OpenNewWindow("#/admin/workspace-integrations"))
            );
        }

        /// <summary>
        /// Lists every NLP pipeline whose language equals the selected one, as a flag plus a name
        /// button that opens the pipeline editor. A null pipeline name shows as an empty label.
        /// </summary>
        static IComponent Step_ConfigurePipelines(int step, Language value)
        {
            return SectionAsync(
                t($"{step}. Configure Pipelines"),
                t(@$"Before the data can be used for anything, you have to configure how it is going to be tokenized, split into sentences, and have entities recognized. This is done using Natural Language Processing (NLP) pipelines, and you have to configure it for each data type you would like to parse. As files can be in multiple languages, {App.Name} will automatically detect the file language and call the appropriate pipeline for the detected language, as long as you configure it here. For other data types, you need to specify one pipeline per text field that should be parsed."),
                async () =>
                {
                    var pipelines = await API.NLP.GetPipelines();
                    var pipelinesForLanguage = pipelines.Where(p => p.Language == (LanguageDTO)value).ToArray();
                    return CenteredStack(VStack().WS().Children(
                        pipelinesForLanguage.Select(pipe =>
                          {
                              // The pipeline is wrapped in an observable because the editor is
                              // opened with an observable; the close callback does nothing.
                              var pipeInfo = SettableObservable.For(pipe);
                              var button = UI.Button(pipeInfo.Value.Name?.Trim() ?? "")
                                        .OnClick(() => PipelineEditor.ShowFor(pipeInfo, () => { }))
                                        .TextLeft()
                                        .Ellipsis()
                                        .SemiBold()
                                        .Compact();

                              return HStack()
                                .WS()
                                .AlignItemsCenter()
                                .Children(
                                // Icon
                                Languages.GetFlagComponent((Language)pipeInfo.Value.Language).PT(4).Width(24.px()),
                                  // Name
                                  button.WS().Width(10.px()).Grow(1)
                              );
                          })
                        .ToArray())
                    );
                });
        }

        /// <summary>
        /// Lists the Word2Sense indexes for the language, each with a Retrain button and its queue
        /// size. Word2Sense is not one of the embedding types in RecreateIndex, so retraining takes
        /// the plain recreate path.
        /// </summary>
        static IComponent StepSynonyms_TrainWord2Sense(int step, Language value)
        {
            return SectionAsync(
                t($"{step}. Train Word Sense (optional)"),
                t("Word Sense models are used to capture multi-word concepts (such as 'machine learning') that appear frequent enough in your text data and probably have a meening of their own (i.e. 'machine learning' and 'learning' is not the same as 'machine learning').  Usually you don't have to retrain these models, they will run automatically as you add data to the system."),
                async () =>
                {
                    var infos = await API.Indexes.OfType(IndexTypes.Word2Sense);
                    var indexesStatus = new Dictionary<UID64, long>();

                    // The same language filter is used here and for the rows below, so every
                    // rendered index has a queue-size entry in the dictionary.
                    foreach (var info in infos.Where(s => s.Language == (LanguageDTO)value))
                    {
                        var status = await API.Indexes.GetStatusAsync(info.NodeType, info.IndexUID);
                        indexesStatus[info.IndexUID] = status.QueueSize;
                    }

                    return CenteredStack(infos
                        .Where(s => s.Language == (LanguageDTO)value)
                        .Select(info => HStack().AlignItemsCenter().Wrap().Children(
                            Languages.GetFlagComponent((Language)info.Language),
                            TextBlock(t($"{(Language)info.Language} Model")).NoWrap(),
                            Button(t("Retrain")).NoWrap().SetIcon(UIcons.Rotate_right).OnClickSpinWhile(() => RecreateIndex(info)),
                            TextBlock($"{indexesStatus[info.IndexUID]} documents in queue for training").XSmall().Ellipsis()
                        )
                    ).ToArray());
                });
        }

        /// <summary>
        /// Same layout as the word-sense step, over abbreviation-model indexes. These also take
        /// RecreateIndex's default recreate path.
        /// </summary>
        static IComponent Step_TrainAbbreviations(int step, Language value)
        {
            return SectionAsync(
                t($"{step}. Train Acronyms & Abbreviations (optional)"),
                t("Because we know every data has their own jargon, we built special models that learn your abbreviations and acronyms for you. Usually you don't have to retrain these models, they will run automatically as you add data to the system."),
                async () =>
                {
                    var infos = await API.Indexes.OfType(IndexTypes.AbbreviationModel);
                    var indexesStatus = new Dictionary<UID64, long>();

                    foreach (var info in infos.Where(s => s.Language == (LanguageDTO)value))
                    {
                        var status = await API.Indexes.GetStatusAsync(info.NodeType, info.IndexUID);
                        indexesStatus[info.IndexUID] = status.QueueSize;
                    }

                    return CenteredStack(infos
                        .Where(s => s.Language == (LanguageDTO)value)
                        .Select(info => HStack().AlignItemsCenter().Wrap().Children(
                            Languages.GetFlagComponent((Language)info.Language),
                            TextBlock(t($"{(Language)info.Language} Model")).NoWrap(),
                            Button("Retrain").NoWrap().SetIcon(UIcons.Rotate_right).OnClickSpinWhile(() => RecreateIndex(info)),
                            TextBlock(t($"{indexesStatus[info.IndexUID]} documents in queue for training")).XSmall().Ellipsis()
                        )
                    ).ToArray());
                });
        }

        /// <summary>
        /// Lists the NLP models of the selected language that match the flags: an EntityType prefix
        /// "_Token" when showSense is set, "_Abbreviation" when showAbbreviations is set. With both
        /// flags false the list is empty. Each name button opens the model editor on its "used-in"
        /// tab.
        /// </summary>
        static IComponent Step_AddModelsToPipelines(int step, Language value, bool showAbbreviations, bool showSense)
        {
            return SectionAsync(
                t($"{step}. Add Models to Pipelines (optional)"),
                t("Once you trained the models, you need to add them to the data & search query parsing pipelines."),
                async () =>
                {
                    var models = await API.NLP.GetModels();
                    var list = VStack().WS();
                    var components = models
                        .Where(s => s.Language == (LanguageDTO)value && (
                            (showSense && s.EntityType.StartsWith("_Token")) ||
                            (showAbbreviations && s.EntityType.StartsWith("_Abbreviation"))
                        ))
                        .Select(model =>
                        {
                            var button = UI.Button(model.Name?.Trim() ?? "").OnClick(() => ModelEditor.ShowFor(model.ModelUID, tab: "used-in"))
                                .Ellipsis().TextLeft().Compact().SemiBold();
                            return HStack()
                                .WS()
                                .AlignItemsCenter()
                                .Children(
                                // Icon
                                Languages.GetFlagComponent((Language)model.Language).PT(4).Width(24.px()),
                                  // Name
                                  button.WS().Width(10.px()).Grow(1)
                              );
                        })
                        .ToArray();
                    return list.Children(components);
                });
        }

        /// <summary>
        /// The description depends on which wizard uses the step. The button opens a large modal
        /// holding the reparsing list.
        /// </summary>
        static IComponent Step_ReparseData(int step, bool forSynonyms)
        {
            var descr = forSynonyms ?
                t(@"This is the last step before you train the embedding models, and it is important if this is the first time you train synonyms, or if you've re-trained any of the models above - as it will capture any abbreviations or concepts using the newly trained models. This should improve the quality of your word embeddings and provide more useful synonyms.") :
                t(@"Once you have your abbreviation models initialized, we recomend you reparse all your data to capture any abbreviations now learned by the model.");
            return Section(
                t($"{step}. Reparse Data"),
                descr,
                UI.Button(t("Open Reparse")).SetIcon(UIcons.Rotate_right).OnClick((Button _, MouseEvent __) =>
                {
                    var modal = UI.Modal(TextBlock(t("Reparse Data")).SemiBold().Primary())
                        .ShowCloseButton()
                        .LightDismiss();

                    // onTrigger hides the modal, so starting a reparse from the list also closes
                    // the dialog.
                    modal.Content(UI.CenteredCardWithBackground(ReparsingSettings.CreateList(shouldShow: null, onTrigger: () => modal.Hide()).Scroll().MaxHeight(60.vh())));

                    modal
                        .Height(90.vh())
                        .Width(90.vw())
                        .Show();
                }, preventDefaultClick: true)
            );
        }

        /// <summary>
        /// Lists the word-embedding indexes for the language with Train or Retrain buttons and
        /// queue sizes. The label is "Retrain" only when the status is exactly "Trained".
        /// Embeddings is an embedding type, so RecreateIndex shows the training progress modal.
        /// </summary>
        static IComponent StepSynonyms_TrainWordEmbeddings(int step, Language value)
        {
            return SectionAsync(
                t($"{step}. Train Word Embeddings"),
                t(@"Once you performed all the steps above, all you need to do is to trigger the training of the word embedding models. This might take a while to finish, depending on how much data you've ingested, and on your available CPU & memory."),
                async () =>
                {
                    var indexes = await API.Indexes.OfType(IndexTypes.Embeddings);
                    var indexesStatus = new Dictionary<UID64, (bool alreadyTrained, long inQueue)>();

                    foreach (var info in indexes.Where(s => s.Language == (LanguageDTO)value))
                    {
                        IndexStatus status = await API.Indexes.GetStatusAsync(info.NodeType, info.IndexUID);
                        indexesStatus[info.IndexUID] =
                            (status.Values.TryGetValue("Status", out var x) && x == "Trained", status.QueueSize);
                    }

                    return CenteredStack(indexes.Where(s => s.Language == (LanguageDTO)value).Select(info =>
                        {
                            var (alreadyTrained, inQueue) = indexesStatus[info.IndexUID];
                            return HStack()
                                .AlignItemsCenter()
                                .Wrap()
                                .Children(
                                    Languages.GetFlagComponent((Language)info.Language),
                                    TextBlock(t($"{(Language)info.Language} Model")).NoWrap(),
                                    Button(alreadyTrained ? t("Retrain") : t("Train")).NoWrap()
                                        .SetIcon(UIcons.Rotate_right)
                                        .OnClickSpinWhile(() => RecreateIndex(info)),
                                    TextBlock(t($"{inQueue} documents in queue for training")).XSmall().Ellipsis()
                                );
                        }).ToArray()
                    );
                });
        }

        /// <summary>
        /// The button runs the caller's onDone, if given, before navigating to the synonyms view of
        /// the search admin route.
        /// </summary>
        static IComponent StepSynonyms_GoToSettings(int step, Action onDone)
        {
            return Section(
                t($"{step}. Manually edit Synonyms"),
                t("Manually review and edit Synonyms settings"),
                UI.Button(t("Go To Settings")).OnClick((b, e) =>
                {
                    onDone?.Invoke();
                    Router.Navigate("#/admin/search?show=synonyms");
                }
                )
            );
        }

        /// <summary>
        /// Edits the two similarity thresholds through a shared settings observable. Each slider
        /// maps 0–100 to a 0–1 float, writes the whole settings object to the server, then reloads
        /// it. A toggle switches the thresholds between restored defaults and 0.999.
        /// </summary>
        static IComponent StepSynonyms_SimilarityThreshold(int step, Language value)
        {
            // Starts with no value until the first GetSearchSettings call fills it in.
            var settings = new SettableObservable<SettingsHolder>();
            var similarityToleranceLowSlider = UI.Slider();
            var similarityToleranceHighSlider = UI.Slider();
            // Runs only on later changes, not on the current value, so the sliders are positioned
            // once settings have loaded and after each reload that changes them.
            settings.ObserveFutureChanges((newSettings) =>
            {
                // Handle fields when settings change from outside
                UpdateFieldsFromSettings(newSettings);
            });

            similarityToleranceLowSlider.OnChange((similarityToleranceLow, e) =>
            {
                settings.Update(s =>
                {
                    // For example, a slider value of 75 is stored as the string of 0.75 with type
                    // "float".
                    s.AddProperty("SimilarityToleranceLow", (similarityToleranceLow.Value / 100.0f).ToString(), "float");
                });
                // Saving sends the whole settings object, then reloads it so that the labels
                // reflect what the server holds.
                Task.Run(async () =>
                {
                    await API.Search.SetSearchParameters(settings.Value);
                    await GetSearchSettings(settings);
                }).FireAndForget();
            });

            similarityToleranceHighSlider.OnChange((similarityToleranceHigh, e) =>
            {
                settings.Update(s =>
                {
                    s.AddProperty("SimilarityToleranceHigh", (similarityToleranceHigh.Value / 100.0f).ToString(), "float");
                });
                Task.Run(async () =>
                {
                    await API.Search.SetSearchParameters(settings.Value);
                    await GetSearchSettings(settings);
                }).FireAndForget();
            });

            var similarityToleranceLowLabel = UI.Label("Similarity Tolerance Low")
                   .SetContent(
                        UI.HStack().Children(
                        similarityToleranceLowSlider.WS(),
                        UI.Defer(settings, s =>
                        {
                            // Shows the stored string as it is; before the first load, or when the
                            // key is missing, the label is empty.
                            if (s != null && s.TryGet("SimilarityToleranceLow", out var val))
                            {
                                return UI.TextBlock(val.Value).AsTask();
                            }
                            else
                                return UI.TextBlock("").AsTask();
                        }))
                   );
            var similarityToleranceHighLabel = UI.Label("Similarity Tolerance High")
                   .SetContent(
                        UI.HStack().Children(
                        similarityToleranceHighSlider.WS(),
                        UI.Defer(settings, s =>
                        {
                            if (s != null && s.TryGet("SimilarityToleranceHigh", out var val))
                            {
                                return UI.TextBlock(val.Value).AsTask();
                            }
                            else
                                return UI.TextBlock("").AsTask();
                        }))
                   );

            // Start by fetching these values

            GetSearchSettings(settings).FireAndForget();

            // Positions both sliders only when both thresholds exist and parse as floats. The int
            // cast truncates, so 0.85 gives 85 and 0.999 gives 99.
            void UpdateFieldsFromSettings(SettingsHolder newSettings)
            {
                if (settings.Value != null && settings.Value.TryGet("SimilarityToleranceLow", out var s1Setting) && settings.Value.TryGet("SimilarityToleranceHigh", out var s2Setting) && float.TryParse(s1Setting.Value, out var s1) && float.TryParse(s2Setting.Value, out var s2))
                {
                    similarityToleranceLowSlider.SetMin(0);
                    similarityToleranceLowSlider.SetMax(100);
                    similarityToleranceLowSlider.SetValue((int)(s1 * 100.0f));
                    similarityToleranceLowSlider.SetStep(1);
                    similarityToleranceHighSlider.SetMin(0);
                    similarityToleranceHighSlider.SetMax(100);
                    similarityToleranceHighSlider.SetValue((int)(s2 * 100.0f));
                    similarityToleranceHighSlider.SetStep(1);
                }
            }

            // Both threshold fields start disabled and are enabled when the toggle starts or is
            // switched on.
            similarityToleranceLowLabel.Disabled();
            similarityToleranceHighLabel.Disabled();

            // The generator awaits a fresh settings load before building the toggle, so the
            // initial toggle state reflects the server values.
            return SectionAsync(t($"{step}. Configure word similarity thresholds"),
                t(@"Synonyms can be automatically added to users queries depending on the similarity threshold and how close they are in the word embedding space
Terms that has a similarity score above the value of 'Similarity Tolerance High' will be added automatically as synonyms to the search.
Terms between 'Similarity Tolerance High' and 'Similarity Tolerance Low' are suggested as posssible alternates terms, and anythinb bellow 'Similarity Tolerance Low' will not be shown to users."),
                async () =>
                {
                    await GetSearchSettings(settings);
                    // The toggle starts checked unless the low threshold parses to a value above
                    // 0.99. For example, "0.8" or a missing key leaves it checked, and "0.999"
                    // leaves it unchecked.
                    return CenteredStack(UI.VStack().Children(
                        UI.Toggle(t("Enable word-embedding synonyms"), t("Disable word-embeddings synonyms"))
                        .Checked(!(settings.Value.TryGet("SimilarityToleranceLow", out var simTolLowSetting) && float.TryParse(simTolLowSetting.Value, out var simTolLow)) || !(simTolLow > 0.99))
                        .Do(tg => similarityToleranceLowLabel.IsEnabled = similarityToleranceHighLabel.IsEnabled = tg.IsChecked)
                        .OnChange((t, e) =>
                        {
                            // Switching on restores each threshold from its setting's Default
                            // field, falling back to 0.8 for low and 0.9 for high when that
                            // Default is missing or does not parse, then saves and reloads.
                            if (t.IsChecked)
                            {
                                Task.Run(async () =>
                                {
                                    similarityToleranceLowLabel.IsEnabled = true;
                                    similarityToleranceHighLabel.IsEnabled = true;

                                    if (!settings.Value.TryGet("SimilarityToleranceLow", out var settingLow) || !float.TryParse(settingLow.Default, out var toleranceLow))
                                        toleranceLow = 0.8f;

                                    if (!settings.Value.TryGet("SimilarityToleranceHigh", out var settingHigh) || !float.TryParse(settingHigh.Default, out var toleranceHigh))
                                        toleranceHigh = 0.9f;

                                    settings.Value.AddProperty("SimilarityToleranceLow", toleranceLow.ToString(), "float");
                                    settings.Value.AddProperty("SimilarityToleranceHigh", toleranceHigh.ToString(), "float");

                                    await API.Search.SetSearchParameters(settings.Value);
                                    await GetSearchSettings(settings);
                                }).FireAndForget();
                            }
                            else
                            {
                                // Switching off sets both thresholds to 0.999. This is above the
                                // 0.99 test used for the toggle's initial state, so the section
                                // reopens unchecked.
                                Task.Run(async () =>
                                {
                                    similarityToleranceLowLabel.Fade();
                                    similarityToleranceHighLabel.Fade();

                                    settings.Value.AddProperty("SimilarityToleranceLow", "0.999", "float");
                                    settings.Value.AddProperty("SimilarityToleranceHigh", "0.999", "float");

                                    await API.Search.SetSearchParameters(settings.Value);
                                    await GetSearchSettings(settings);
                                }).FireAndForget();
                            }
                        }),
                        similarityToleranceHighLabel,
                        similarityToleranceLowLabel
                    ));
                });
        }

        /// <summary>
        /// Trains or recreates an index, then reports the outcome with a toast. For the six
        /// embedding types it shows a progress modal while training runs; every other type is
        /// recreated by a single server call. Any exception from either path shows the error toast
        /// instead.
        /// </summary>
        internal static async Task RecreateIndex(IndexInfo indexInfo)
        {
            try
            {
                switch (indexInfo.Type)
                {
                    case IndexTypes.Embeddings:
                    case IndexTypes.SentenceEmbeddings:
                    case IndexTypes.GraphEmbeddings:
                    case IndexTypes.IncrementalGraphEmbedding:
                    case IndexTypes.ImageEmbeddings:
                    case IndexTypes.AudioEmbeddings:
                        // The training history fills the left side. The status text sits on a
                        // right side that starts 1px wide and widens to 30vw once a non-empty
                        // status arrives.
                        var th = new TrainingHistoryComponent();
                        TextBlock message = UI.TextBlock("").TextLeft().AlignCenter();
                        var sv = UI.SplitView().NoSplitter().Width(90.vw()).Left(th).Right(message).RightIsSmaller(1.px());
                        var btnClose = Button(t("Close")).SetIcon(UIcons.Xmark).Tooltip(t("Training will continue in the background"));
                        var pm = UI.ProgressModal()
                        .Title(t("Training, please wait..."))
                        .Message(
                            UI.VStack().WS().Children(sv, btnClose)
                        )
                        .ProgressIndeterminated()
                        .Show();

                        // Closing only hides the modal; the await below keeps running and still
                        // ends with the success toast.
                        btnClose.OnClick((_, __) => { pm.Hide(); });
                        // The status element is rendered and passed along, and two callbacks
                        // stream training history into the chart and status text into the message.
                        await API.Indexes.TrainIndex(indexInfo.IndexUID, message.Render(),
                            trainingHistory => th.Update(trainingHistory),
                            statusFunc: status =>
                            {
                                message.Text = status;
                                if (!string.IsNullOrEmpty(status))
                                {
                                    sv.RightIsSmaller(30.vw());
                                }
                            });
                        pm.Hide();
                        break;

                    default:
                        await API.Indexes.RecreateIndex(indexInfo.NodeType, indexInfo.IndexUID);
                        break;
                }
                UI.Toast().Success(t("Index Recreated"));
            }
            catch
            {
                UI.Toast().Error(t("Error while trying to recreate index"));
            }
        }

        /// <summary>
        /// Fetches search parameters and assigns them only when the response is non-null and not
        /// equal, under SettingsHolder's Equals, to the current value, so unchanged reloads do not
        /// trigger the observers.
        /// </summary>
        static async Task GetSearchSettings(SettableObservable<SettingsHolder> settings)
        {
            var sh = await API.Search.GetSearchParameters();
            if (sh != null && !sh.Equals(settings.Value))
            {
                settings.Value = sh;
            }
        }
    }
}
