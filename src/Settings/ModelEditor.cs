/*
 * Model editing UI. A global ModelEditor class only forwards to the one in Mosaik.Settings.
 * ShowFor loads the models, finds the requested one and shows a pivot with a definition tab and a
 * pipelines tab. For pattern models the definition tab places a pattern editor beside a live test
 * area, and the pipelines tab has toggles that add or remove the model at once.
 * CreateExperimentsTab runs an experiment supplied by the caller, fetches its results by key and
 * lists the entities by frequency. ShowEntityAppearsIn lists the records where an entity was found
 * and opens the one that is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Components.NLP.PatternSpotter;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using UID;
using static H5.Core.dom;
using static Tesserae.UI;

/// <summary>
/// The model editor as the models list, the capture wizards and the entity lists name it: opens a
/// model, and carries the click on an entity found by an experiment. The editor itself is
/// <see cref="Mosaik.Settings.ModelEditor"/>.
/// </summary>
public static class ModelEditor
{
    /// <summary>A click on an entity in an experiment's results.</summary>
    public sealed class EntityClick
    {
        public string Entity { get; set; }
        public ReadOnlyArray<UID128> AppearsIn { get; set; }
        public int MouseX { get; set; }
        public int MouseY { get; set; }
    }

    public static void ShowFor(UID128 modelUID, Action onChange = null, string tab = null) => Mosaik.Settings.ModelEditor.ShowFor(modelUID, onChange, tab);

    public static void ShowEntityAppearsIn(EntityClick e) => Mosaik.Settings.ModelEditor.ShowEntityAppearsIn(e);
}

namespace Mosaik.Settings
{
    /// <summary>
    /// Edits one language model in a modal: its definition (the patterns of a pattern model, with
    /// a test box beside them), and the pipelines it is used in.
    /// </summary>
    public static class ModelEditor
    {
        /// <summary>One entity an experiment found, how often, and where.</summary>
        public sealed class ExperimentResult
        {
            public string Entity { get; set; }
            public int Count { get; set; }
            public UID128[] AppearsIn { get; set; }
        }

        /// <summary>
        /// Opens the model. <paramref name="tab"/> ("definition" or "used-in") is the tab shown
        /// first; <paramref name="onChange"/> runs when the editor closes.
        /// </summary>
        public static void ShowFor(UID128 modelUID, Action onChange = null, string tab = null)
        {
            var title = TextBlock(T.t("Model")).SemiBold();
            var modal = Modal(title)
                .W(80.vw()).H(80.vh())
                .ShowCloseButton()
                .LightDismiss();

            // onChange runs on every close so callers can reload whatever the edits affected.
            modal.OnHide(m => onChange?.Invoke());

            modal.Content(Defer(async () =>
            {
                // The model list is fetched each time the modal opens, and the model is looked up
                // by UID. A model that has been removed shows a message instead of tabs.
                var models = await NLP.GetModels();
                var model = models.FirstOrDefault(m => m.ModelUID == modelUID);
                if (model == null)
                    return TextBlock(T.t("This model no longer exists."));

                // The title starts generic and is set to the model's name only once the model has
                // loaded.
                title.Text = T.t($"Model: {model.Name}");

                var tabs = new List<(string id, string title, Func<IComponent> content)>
                {
                    ("definition", T.t("Definition"), () => CreateDefinitionTab(model)),
                    ("used-in", T.t("Used in Pipelines"), () => CreateUsedInTab(model)),
                };

                // The tab asked for comes first, so it is the one shown on opening.
                var first = tabs.FirstOrDefault(t => t.id == tab);
                // When tab matches no entry or is null, FirstOrDefault returns a default tuple
                // whose id is null, and the order stays as it is. For example, tab "used-in" moves
                // that entry to index 0.
                if (first.id != null)
                {
                    tabs.Remove(first);
                    tabs.Insert(0, first);
                }

                var pivot = Pivot().S();
                foreach (var t in tabs)
                {
                    var content = t.content;
                    pivot.Pivot(t.id, Mosaik.UI.PivotTitle(t.title), () => content());
                }
                return pivot;
            }).S());

            modal.Show();
        }

        /// <summary>
        /// Only these two categories get the pattern editor and the test area.
        /// </summary>
        static bool IsPatternModel(ModelInfo model) => model.ModelCategory == ModelCategory.PatternSpotter || model.ModelCategory == ModelCategory.PatternCS;

        static IComponent CreateDefinitionTab(ModelInfo model)
        {
            var details = VStack().WS().Children(
                Label(T.t("Name")).Inline().AutoWidth().SetContent(TextBlock(model.Name)),
                Label(T.t("Type")).Inline().AutoWidth().SetContent(TextBlock(model.ModelType)),
                Label(T.t("Captures")).Inline().AutoWidth().SetContent(TextBlock(string.IsNullOrEmpty(model.EntityType) ? T.t("Nothing") : model.EntityType)),
                Label(T.t("Language")).Inline().AutoWidth().SetContent(TextBlock(((Language)model.Language).ToString())));

            // Models other than pattern models show only their details; no editor or test area is
            // built for them.
            if (!IsPatternModel(model))
                return details.PT(16);

            // The editor receives the test's rerun action. The test reads the patterns stored on
            // the server, not the editor's unsaved state.
            var (testArea, runTest) = CreatePatternTestArea(model);
            var editor = new PatternEditor(model.ModelUID, runTest);

            // The test area takes the smaller right pane at 35% of the width, while the left pane
            // scrolls the details and patterns together.
            return SplitView().S().NoSplitter().RightIsSmaller(35.percent())
                .Left(VStack().S().Children(details.PB(16), HorizontalSeparator(TextBlock(T.t("Patterns")).Secondary().SemiBold()).Left(), editor).ScrollY())
                .Right(testArea);
        }

        /// <summary>
        /// A text box whose text is parsed with the model's saved patterns. The returned action
        /// runs the test again, e.g. after the patterns were saved.
        /// </summary>
        static (IComponent, Action) CreatePatternTestArea(ModelInfo model)
        {
            var showTokens = new SettableObservable<bool>(false);
            var docContainer = Raw();
            docContainer.Content(TextBlock(T.t("The parsed text, with any captured entities marked, will appear here as you type in the box above.")).XSmall());
            var textArea = TextArea("").SetPlaceholder(T.t("Type any text to try the model's patterns here."));
            // Holds the id of the scheduled test timer so that the next keystroke can cancel it.
            double pending = 0;

            async Task TestAsync(string text)
            {
                // Blank text sends no request, and the last result stays on screen.
                if (string.IsNullOrWhiteSpace(text))
                    return;

                // Patterns are fetched on every run and wrapped in a temporary model of the
                // model's language, so each test uses what is stored at that moment.
                var patterns = (await NLP.GetPatternsFor(model.ModelUID)).ToArray();
                var request = new TemporaryModelTestRequest
                {
                    Data = text,
                    Language = model.Language,
                    Model = new TemporaryModel { PatternSpotterPatterns = patterns }
                };
                var doc = await NLP.TestTemporaryModel(request);

                // A reply for text that has changed since is dropped; a newer one follows.
                if (textArea.Text != text)
                    return;

                // Clicking an entity that resolves to an existing record opens its preview;
                // clicking a new entity, or one with a null UID, does nothing.
                docContainer.Content(Documents.RenderWithToggle(doc, showTokens, data =>
                {
                    if (!data.IsNewEntity && !UID128.IsNull(data.UID))
                        NodePreview.For(data.UID);
                }, 5000));
            }

            void Run()
            {
                // Each call cancels the pending test and schedules a new one 300 ms later. Typing
                // "abc" quickly therefore sends one request for "abc" instead of three.
                window.clearTimeout(pending);
                pending = window.setTimeout(_ => TestAsync(textArea.Text).FireAndForget(), 300);
            }

            textArea.OnInput((ta, e) => Run());

            var area = VStack().S().Children(
                HorizontalSeparator(TextBlock(T.t("Test the model")).Secondary().SemiBold()).Left(),
                textArea.WS().Height(30.percent()),
                HorizontalSeparator(TextBlock(T.t("Parsed text")).Secondary().SemiBold()).Left(),
                docContainer.WS());

            // Run is returned so that other code can start the same delayed test.
            return (area, Run);
        }

        /// <summary>One toggle per pipeline of the model's language: on means the model is in it.</summary>
        static IComponent CreateUsedInTab(ModelInfo model)
        {
            return Defer(async () =>
            {
                var pipelines = await NLP.GetPipelines();
                // Pipelines in the model's language or in Language.Any are offered. If none match,
                // every pipeline is listed instead.
                var sameLanguage = pipelines.Where(p => (Language)p.Language == (Language)model.Language || (Language)p.Language == Language.Any).ToArray();
                var list = sameLanguage.Length > 0 ? sameLanguage : pipelines.ToArray();

                var stack = VStack().WS().PT(16).Children(
                    TextBlock(T.t("Pipelines parse text with the models they contain. Switch a pipeline on to add this model to it.")).Secondary().PB(16));

                if (list.Length == 0)
                {
                    stack.Add(TextBlock(T.t("There are no pipelines yet. Create one on the Pipelines page.")));
                    return stack;
                }

                foreach (var pipeline in list.OrderBy(p => p.Name))
                {
                    // A pipeline with a null model list counts as not containing the model.
                    var isIn = pipeline.Models != null && pipeline.Models.Any(m => m.ModelUID == model.ModelUID);
                    var toggle = Toggle(T.t("Used"), T.t("Not used")).Checked(isIn);
                    toggle.OnChange((tg, e) => SetUsedInAsync(pipeline, model, tg).FireAndForget());
                    stack.Add(Label(pipeline.Name).Inline().AutoWidth(1, true).SetContent(toggle));
                }
                return stack;
            }).WS();
        }

        static async Task SetUsedInAsync(PipelineInfo pipeline, ModelInfo model, Toggle toggle)
        {
            // The toggle's new state is read once, before any await, and decides between adding
            // and removing.
            var add = toggle.IsChecked;
            try
            {
                if (add)
                {
                    await NLP.AddModelToPipeline(pipeline.PipelineUID, model.ModelUID);
                    Toast().Success(T.t($"Added {model.Name} to {pipeline.Name}"));
                }
                else
                {
                    await NLP.RemoveModelFromPipeline(pipeline.PipelineUID, model.ModelUID);
                    Toast().Success(T.t($"Removed {model.Name} from {pipeline.Name}"));
                }
            }
            catch (Exception ex)
            {
                // On failure the toggle is set back to its state before the click, so it keeps
                // matching the pipeline.
                toggle.IsChecked = !add;
                Toast().Error(T.t("Failed to update pipeline"), ex.Message);
            }
        }

        /// <summary>
        /// The experiments tab of the capture wizards: runs the model as it is now defined over the
        /// workspace's data and lists the entities found, how often, and where.
        /// </summary>
        public static IComponent CreateExperimentsTab<TExperiment>(string id, Pivot pivot, Func<Task<TExperiment>> createExperiment, Action<global::ModelEditor.EntityClick> onEntityClick)
        {
            var results = Raw();
            results.Content(TextBlock(T.t("Run an experiment to see which entities the model finds in your data.")).Secondary());

            var btnRun = Button(T.t("Run Experiment")).Primary().SetIcon(UIcons.Play);
            btnRun.OnClickSpinWhile(async () =>
            {
                TExperiment experiment;
                try
                {
                    // If creating the experiment fails, an error is shown and the previous results
                    // stay in place.
                    experiment = await createExperiment();
                }
                catch (Exception e)
                {
                    Toast().Error(T.t("Failed to run the experiment"), e.Message);
                    return;
                }

                // The key that identifies the results is the UID converted to a string when the
                // experiment is a UID128; otherwise it is ToString(), and a null experiment gives
                // a null key.
                var experimentUID = experiment as UID128;
                string key = experimentUID is not null ? (string)experimentUID : experiment?.ToString();
                var found = await REQ.New("nlp", "experiments", key).GetAsync<ExperimentResult[]>();

                // An empty result replaces the list with a message rather than an empty list.
                if (found.Length == 0)
                {
                    results.Content(TextBlock(T.t("The model found nothing in your data.")));
                    return;
                }

                // For example, results with counts 3 and 5 show "2 entities found, 8 times in
                // total", and the entity with 5 is listed first.
                results.Content(VStack().S().Children(
                    TextBlock(T.t($"{found.Length} entities found, {found.Sum(f => f.Count)} times in total")).SemiBold().PB(8),
                    SearchableList(found.OrderByDescending(f => f.Count)
                        .Select(f => new SearchableEntityResult(f.Entity, f.Count, onEntityClick, new ReadOnlyArray<UID128>(f.AppearsIn ?? Array.Empty<UID128>())))
                        .ToArray()).S()));
            });

            return VStack().S().PT(16).Children(btnRun.PB(16), results.S());
        }

        /// <summary>Lists the records an experiment's entity was found in; each opens its editor.</summary>
        public static void ShowEntityAppearsIn(global::ModelEditor.EntityClick e)
        {
            // A null AppearsIn is treated as an empty list.
            var uids = e.AppearsIn?.ToArray() ?? Array.Empty<UID128>();
            var modal = Modal(TextBlock(T.t($"Where '{e.Entity}' was found")).SemiBold())
                .ShowCloseButton()
                .LightDismiss()
                .MinWidth(500.px());

            modal.Content(Defer(async () =>
            {
                if (uids.Length == 0)
                    return TextBlock(T.t("No matching records."));

                var stack = VStack().WS();
                // Records are fetched one after another, so the list appears only once every
                // lookup has finished.
                foreach (var uid in uids)
                {
                    string label = uid;
                    try
                    {
                        var node = await API.Nodes.GetAsync(uid);
                        // The label is the node type followed by the value of the schema's key
                        // field, for example "City: Lisbon". The UID is used instead when the type
                        // has no schema or the key value is blank.
                        var key = SchemaManager.Nodes.TryGetValue(node.Type, out var schema) ? node.GetString(schema.Key) : null;
                        label = $"{node.Type}: {(string.IsNullOrWhiteSpace(key) ? (string)uid : key)}";
                    }
                    catch
                    {
                        // A record that cannot be read is still listed by its identifier.
                    }
                    // The UID is captured as a string for the handler, which hides the modal
                    // before it navigates to that record's edit route.
                    var target = (string)uid;
                    stack.Add(Button(label).SetIcon(UIcons.File).TextLeft().OnClick(() =>
                    {
                        modal.Hide();
                        Router.Navigate("#/edit/" + target);
                    }));
                }
                return stack;
            }).WS());

            modal.Show();
        }
    }
}
