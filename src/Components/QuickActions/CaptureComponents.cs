/*
 * Builds the pages of a wizard that defines an entity type, captures its values and tests a model,
 * and then runs the setup that the wizard's answers describe. Every page reads and writes one
 * shared SettableObservable of EntityCaptureBaseData, so choices made on earlier pages are visible
 * to later ones. Most page builders return an editor part, a preview part and a next button, and
 * call onDone when the user moves on. The review page's button runs the setup in order: create the
 * schema, create the model through a caller-supplied action, add it to pipelines, set linking,
 * change search and facet settings, and reparse if asked, with a progress modal throughout. A
 * separate test view sends typed text to a temporary model with a debounce and renders the parsed
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using H5;
using Mosaik.Settings;
using Mosaik.Schema;
using Mosaik.Helpers;
using Mosaik.Components.NodeRendering;
using UID;
using static H5.Core.dom;

namespace Mosaik.Components.QuickActions;

using UI = Tesserae.UI;

public static class CaptureComponents
{
    /// <summary>
    /// Runs every setup step after the schema exists, using the modal and progress counter handed
    /// over by RunSetup. The steps are sequential awaits, so each server change finishes before the
    /// next starts. Any exception thrown here propagates to the caller before the modal is hidden
    /// or onDone is called.
    /// </summary>
    static async Task RunSetupAfterSchemaDone(Func<ProgressModal, Task<UID128>> setupAction, SettableObservable<EntityCaptureBaseData> dataObs, Action onDone, ProgressModal modal, int progress, int totalSteps)
    {
        modal.Message("Creating Model...").Progress((float)progress++ / totalSteps);
        // The UID returned by setupAction identifies the new model and is used for the pipeline,
        // linking and lookup steps below.
        var modelUID = await setupAction(modal);
        modal.Message("Adding Model to Pipeline...").Progress((float)progress++ / totalSteps);
        // Pipelines are added one at a time; an empty selection skips this step but the model is
        // still created and linked.
        foreach (var pipeline in dataObs.Value.AddToPipelines)
        {
            await API.NLP.AddModelToPipeline(pipeline.PipelineUID, modelUID);
        }
        modal.Message("Linking node to entities in parsed text...").Progress((float)progress++ / totalSteps);
        //Get the entity type using the Model info
        ModelInfo modelInfo = (await API.NLP.GetModels()).FirstOrDefault(m => m.ModelUID == modelUID);
        // The entity type is not returned by setupAction, so it is found by fetching the full
        // model list and matching on the new UID.
        if (modelInfo == null)
        {
            console.error($"Model info for model with uid {modelUID} not found!");
            throw new ArgumentException($"Model info for model with uid {modelUID} not found!");
        }
        // Each selected linking entry takes its edge types, node type and matching flags from the
        // shared rule, and its entity type from the model, before being saved on the server.
        foreach (var linkingInfo in dataObs.Value.LinkingInfos)
        {
            linkingInfo.EdgeTypeToNode = dataObs.Value.LinkingInfoRule.EdgeTypeToNode;
            linkingInfo.EdgeTypeToEntity = dataObs.Value.LinkingInfoRule.EdgeTypeToEntity;
            linkingInfo.NodeType = dataObs.Value.LinkingInfoRule.NodeType;
            linkingInfo.AddIfNotFound = dataObs.Value.LinkingInfoRule.AddIfNotFound;
            linkingInfo.IgnoreCase = dataObs.Value.LinkingInfoRule.IgnoreCase;
            linkingInfo.EntityType = modelInfo.EntityType;
            await API.NLP.SetLinking(linkingInfo);
        }
        // Searchable controls an EntityValue index plus the schema's place in the facet ignore
        // list; related facets are handled in the next block.
        modal.Message("Configure Search...").Progress((float)progress++ / totalSteps);
        if (dataObs.Value.Searchable)
        {
            //Create search index
            var settings = await API.Indexes.DefaultSettingsForType(Mosaik.Schema.IndexTypes.EntityValue);
            // The index is told which schema field holds the value, so it indexes the schema key
            // field under the schema name.
            settings.AddProperty("FieldName", dataObs.Value.Schema.Key, "string");
            await API.Indexes.CreateIndex(Mosaik.Schema.IndexTypes.EntityValue, dataObs.Value.Schema.Name, settings);
            var currentSetttings = await API.Search.GetOnlyFacetSettings();

            // A searchable type must not stay in the default ignore list, so its name is dropped;
            // if it is not listed, no settings are written and the UI is not refreshed.
            if (currentSetttings.DefaultIgnoreTypes.Contains(dataObs.Value.Schema.Name))
            {
                currentSetttings.DefaultIgnoreTypes = currentSetttings.DefaultIgnoreTypes.Remove(dataObs.Value.Schema.Name).Distinct().ToArray();
                await API.Search.SetFacetSettings(currentSetttings);
                await App.RefreshUISettings();
            }
        }
        else
        {
            // Facet settings are fetched fresh before each change, so this write builds on any
            // earlier write instead of overwriting it. Distinct keeps the name from being listed
            // twice.
            var currentSetttings = await API.Search.GetOnlyFacetSettings();
            //Add to ignore types
            currentSetttings.DefaultIgnoreTypes = currentSetttings.DefaultIgnoreTypes.Concat(new[] { dataObs.Value.Schema.Name }).Distinct().ToArray();
            await API.Search.SetFacetSettings(currentSetttings);
            await App.RefreshUISettings();
        }

        // Turning related facets on appends the schema name to the default related facets,
        // deduplicated, and refreshes UI settings after saving.
        if (dataObs.Value.RelatedFacets)
        {
            var currentSetttings = await API.Search.GetOnlyFacetSettings();
            //Add to default related facets
            currentSetttings.DefaultRelatedFacets = currentSetttings.DefaultRelatedFacets.Concat(new[] { dataObs.Value.Schema.Name }).Distinct().ToArray();
            await API.Search.SetFacetSettings(currentSetttings);
            await App.RefreshUISettings();
        }
        else
        {
            // Turning related facets off only writes settings when the name is actually present in
            // the list.
            var currentSetttings = await API.Search.GetOnlyFacetSettings();
            //Remove from default related facets
            if (currentSetttings.DefaultRelatedFacets.Contains(dataObs.Value.Schema.Name))
            {
                currentSetttings.DefaultRelatedFacets = currentSetttings.DefaultRelatedFacets.Remove(dataObs.Value.Schema.Name).Distinct().ToArray();
                await API.Search.SetFacetSettings(currentSetttings);
                await App.RefreshUISettings();
            }

        }

        //Trigger Reingest of the pipeline
        if (dataObs.Value.ReparseData)
        {
            // This step only advances the progress counter when reparse is enabled, so Finishing
            // shows 6/8 with reparse and 5/8 without.
            modal.Message("Triggering Reparse of the Data...").Progress((float)progress++ / totalSteps);
            foreach (var pipeline in dataObs.Value.AddToPipelines)
            {

                // A pipeline used for files triggers a file reparse; one used for several node
                // fields triggers a separate reparse for each node type and field pair.
                if (pipeline.UsedForFiles)
                {
                    await API.NLP.ReparseFiles();
                }
                foreach (var fieldtype in pipeline.UsedForNodes)
                {
                    await API.NLP.ReparseNodeAndField(fieldtype.NodeType, fieldtype.FieldName);
                }
            }
        }
        //Everything done, hide the modal

        modal.Message("Finishing...").Progress((float)progress++ / totalSteps);
        // The modal is hidden and onDone runs before the success alert and before schemas are
        // refreshed, so the next page can appear while the refresh is still in flight.
        modal.Hide();
        onDone();
        Alert.Success("Experiment & Capture", "All done!\nIt might take a few moments until your data is indexed and captured in other data types.");
        await SchemaManager.RefreshSchemasAsync();
    }

    /// <summary>
    /// Shows the progress modal, tries to create the schema and only continues with the remaining
    /// setup when that succeeds.
    /// </summary>
    static async Task RunSetup(Func<ProgressModal, Task<UID128>> setupAction, SettableObservable<EntityCaptureBaseData> dataObs, Action onDone)
    {
        var modal = UI.ProgressModal()
            .Title("Creating Spotter and Node from List");
        int progress = 0;
        // Eight steps are counted: schema, model, pipelines, linking, search, reparse, finishing,
        // plus one; each message shows progress divided by eight, e.g. Creating Model at 1/8.
        int totalSteps = 8;
        modal.Message("Creating Schema...").Progress((float)progress / totalSteps).Show();
        // The increment comes after Show so the schema step displays 0/8 and the next step starts
        // from 1.
        progress++;

        bool schemaCreated = await SchemaEditor.TryCreateSchema(dataObs.Value.Schema);
       
        // If schema creation fails, no model, linking or index is created; the modal is hidden and
        // onDone is still called.
        if (!schemaCreated)
        {
            modal.Hide();
            onDone();
            return;
        }
        // progress is an int passed by value, so increments inside the callee do not change it
        // here.
        await RunSetupAfterSchemaDone(setupAction, dataObs, onDone, modal, progress, totalSteps);
    }
    /// <summary>
    /// Builds the last page: pipeline toggles and a reparse checkbox on the editor side,
    /// explanatory text as the preview, and a button that runs the full setup while showing a
    /// spinner.
    /// </summary>
    internal static (IComponent editorSide, IComponent previewSide, Button nextButton) ReviewPage(Func<ProgressModal, Task<UID128>> setupAction, SettableObservable<EntityCaptureBaseData> dataObs, Action onDone)
    {
        var reparseCheckbox = UI.CheckBox("Reparse data").Checked(dataObs.Value.ReparseData);
        // The checkbox writes straight into the shared data, so its state at click time is what
        // RunSetupAfterSchemaDone reads.
        reparseCheckbox.AsObservable().Observe(isChecked => dataObs.Update(data => data.ReparseData = isChecked));
        return
            (
            UI.BackgroundArea(
                UI.Card(
                    UI.VStack().Children(
                        UI.TextBlock("Add Model to Pipelines"),
                        SelectPipelines(dataObs),
                        reparseCheckbox
                        )
                    )
                ),
            UI.TextBlock("In order to spot values in data sources the data source has to be reparsed. Reasons for not repasing: " +
            "* It is an expensive operation, and it's planned to do it on a schedule at night " +
            "* Planning to add more models to the pipeline and only reparsing once"
            ),
            UI.Button("Ingest & Next").Success().OnClickSpinWhile(() => RunSetup(setupAction, dataObs, onDone))
            );
    }
    /// <summary>
    /// Renders one toggle per pipeline once the pipeline list has loaded; the list is fetched
    /// inside a deferred component so the page appears before the request finishes.
    /// </summary>
    private static IComponent SelectPipelines(SettableObservable<EntityCaptureBaseData> dataObs)
    {
        return UI.Defer(GetPipelineToggles);

        async Task<IComponent> GetPipelineToggles()
        {
            var pipelines = await API.NLP.GetPipelines();
            // Whenever this loads, the selection is replaced with every pipeline used for files or
            // for at least one node field, discarding any earlier selection.
            dataObs.Update(data =>
            data.AddToPipelines = new HashSet<PipelineInfo>(
                pipelines.Where(p => p.UsedForFiles || p.UsedForNodes.Any())
                )
            );

            // Toggles are created for all pipelines, including ones not preselected, inside a
            // scrolling stack capped at half the viewport height.
            return UI.Stack(Stack.Orientation.Vertical).MinWidth(400.px())
                .MaxHeight(50.vh()).Scroll().Children(pipelines.Select(ToggleForPipeline));
        }

        IDefer ToggleForPipeline(PipelineInfo p)
        {
            // The toggle is rebuilt on every data change. It is checked when the pipeline is in the
            // selection, whether or not it has models yet.
            return UI.Defer(dataObs, data => UI.Toggle($"{p.Name} [{Languages.EnumToCode(p.Language)}]").Checked(data.AddToPipelines.Contains(p))
                .OnChange((t, __) =>
                {

                    // Checking adds this pipeline to the shared selection and unchecking removes
                    // it; each update re-renders every deferred toggle.
                    if (t.IsChecked)
                    {
                        dataObs.Update(dataUpdated =>
                        {
                            dataUpdated.AddToPipelines.Add(p);
                        });
                    }
                    else
                    {
                        dataObs.Update(dataUpdated =>
                        {
                            dataUpdated.AddToPipelines.Remove(p);
                        });
                    }
                }
                ).AsTask());
        }
    }
    
    /// <summary>
    /// Builds the search page with two toggles whose initial state comes from the shared data; it
    /// has no preview content and its button only calls onDone.
    /// </summary>
    internal static (IComponent root, IComponent previewSide, Button nextButton) SearchSettingsPage(SettableObservable<EntityCaptureBaseData> dataObs, Action onDone)
    {
        var root = Mosaik.UI.CenteredCardWithBackground(
                    UI.VStack().Children(

                        UI.HorizontalSeparator(UI.TextBlock("Search (should this data appear on search results)").Secondary().SemiBold()).Left(),
                        UI.Toggle("Searchable").Var(out var searchableToggle).Checked(dataObs.Value.Searchable),
                        UI.HorizontalSeparator(UI.TextBlock("Related Facet (should this appear as a related facet for other data types where it will be captured)").Secondary().SemiBold()).Left(),
                        UI.Toggle("Related Facet").Var(out var relatedFacetsToggle).Checked(dataObs.Value.RelatedFacets)
                        )
                    );
        // Each toggle change is written into the shared data at once, so RunSetupAfterSchemaDone
        // sees the latest values without a separate save.
        searchableToggle.AsObservable().Observe(seachable => dataObs.Update(data => data.Searchable = seachable));
        relatedFacetsToggle.AsObservable().Observe(relatedFacets => dataObs.Update(data => data.RelatedFacets = relatedFacets));

        // An empty text block fills the preview slot of the tuple.
        return (root, new TextBlock(""), UI.Button("Next").SetIcon(UIcons.ArrowRight).Primary().OnClick((b, e)=>onDone()));
    }
    /// <summary>
    /// Builds the page that chooses which indexed fields will be linked to the new type, and
    /// prepares the linking rule the setup step copies into each entry.
    /// </summary>
    internal static (IComponent editorSide, IComponent preview, Button nextButton) CapturePage(SettableObservable<EntityCaptureBaseData> dataObs, LinkingInfoRule defaultLinkingInfo, Action onDone)
    {
        // Shared by all checkbox handlers below: each entry pairs a checkbox with the linking
        // entries it stands for.
        List<(LinkingInfo[] link, CheckBox checkBox)> fields = new();

        dataObs.Update(data =>
        {
            // Without a rule the default is used; an existing rule gets its node type reset to the
            // current schema name, so renaming the schema after this page ran is still picked up
            // here.
            if (data.LinkingInfoRule == null)
            {
                data.LinkingInfoRule = defaultLinkingInfo;
            }
            else
            {
                data.LinkingInfoRule.NodeType = data.Schema.Name;
            }
        });

        return (UI.BackgroundArea(UI.Card(UI.Defer(ContentPreview))),
            new TextBlock(""),
            UI.Button("Next").SetIcon(UIcons.ArrowRight).Primary().OnClick((b, e) =>{
                onDone();
            }));

        // Loads linking indexes, groups file and web page indexes behind one Files checkbox and
        // gives every other index its own checkbox.
        async Task<IComponent> ContentPreview()
        {
            // The linking index list is requested three times, once per filter, rather than
            // reused.
            var fileIndexes = (await API.NLP.GetLinkingIndexes()).Where(i => i.NodeType == "_FileEntry");
            var fileIndexesToLink = fileIndexes.Select(fileIndex => new LinkingInfo { IndexUID = fileIndex.IndexUID, IndexOf = new NodeTypeAndField() { NodeType = fileIndex.NodeType, FieldName = fileIndex.FieldName } });
            var webPageIndexes = (await API.NLP.GetLinkingIndexes()).Where(i => i.NodeType == "_WebPage");
            var webPageIndexesToLink = webPageIndexes.Select(wpi => new LinkingInfo { IndexUID = wpi.IndexUID, IndexOf = new NodeTypeAndField { NodeType = wpi.NodeType, FieldName = wpi.FieldName } });

            // Both groups become one array so checking Files links file entry and web page indexes
            // together.
            var fileAndWebPageLinks = fileIndexesToLink.Union(webPageIndexesToLink).ToArray();
            var fileIndexesUIDs = fileAndWebPageLinks.Select(li => li.IndexUID);
            // The Files checkbox starts checked when any saved linking entry has an index UID from
            // this group; the other checkboxes always start unchecked.
            fields.Add((fileAndWebPageLinks, 
                UI.CheckBox("Files").Checked(dataObs.Value.LinkingInfos != null && dataObs.Value.LinkingInfos.Select(li => li.IndexUID).Any(indexUID => fileIndexesUIDs.Contains(indexUID)))
                .OnChange((cb, e) =>
                dataObs.Update(data =>
                {
                    // Any checkbox change rebuilds LinkingInfos from scratch as the flattened
                    // links of every checked entry, e.g. Files with two indexes plus one node
                    // field gives three entries.
                    data.LinkingInfos = fields
                    .Where(field => field.checkBox.IsChecked)
                    .Select(field => field.link)
                    .SelectMany(li => li)
                    .ToArray();
                }))
                ));
            // Every index that is neither a file entry nor a web page gets its own checkbox,
            // labelled with the node type's display name and the field name.
            var indexesToLink = (await API.NLP.GetLinkingIndexes()).Where(i => i.NodeType != "_FileEntry" && i.NodeType != "_WebPage");

            fields.AddRange(indexesToLink.Select(info => (new LinkingInfo[] { new LinkingInfo { IndexUID = info.IndexUID, IndexOf = new NodeTypeAndField { NodeType = info.NodeType, FieldName = info.FieldName } } },
            UI.CheckBox($"{NodeRenderer.GetStyle(info.NodeType).DisplayName} > {info.FieldName}").OnChange((cb, e) =>
            dataObs.Update(data =>
            {
                data.LinkingInfos = fields
                    .Where(field => field.checkBox.IsChecked)
                    .Select(field => field.link)
                    .SelectMany(li => li)
                    .ToArray();
            }
            )))));

            return UI.VStack().Children(
                    UI.TextBlock("Data Sources to Capture").SemiBold(),

                    UI.VStack().Children(fields.Select(field => field.checkBox).ToArray()).PB(),
                    UI.Button("Advance linking options").NoWrap().SetIcon(UIcons.Settings).OnClick((b, e) =>
                    {
                        UI.Toast().Information("Not yet implemented");
                    })
                );
        }
    }

    /// <summary>
    /// Builds the first page: a validated schema name box, a button that opens the full schema
    /// editor, and a next button enabled only for a valid schema.
    /// </summary>
    internal static (IComponent editorside, IComponent preview, IComponent nextButton) SchemaCreationPage(SettableObservable<EntityCaptureBaseData> dataObs, Action onDone)
    {
        var validatorSchema = UI.Validator();
        
        // Schemas are loaded in the background without awaiting so the schema editor has them when
        // opened.
        SchemaManager.GetAllSchemasAsync(false).FireAndForget();//Preload the schemas for schema editor
        // A missing schema starts as an empty-named Node schema with key Value and no fields, so
        // the handlers below can read its name.
        if (dataObs.Value.Schema == null)
        {
            dataObs.Value.Schema = new SchemaDefinition("", "Node", "Value", Array.Empty<FieldDefinition>());
        }
        // The name must pass the schema creation validator and is required; both feed
        // validatorSchema, which the next button checks.
        var schemaNameTextBox = UI.TextBox("").SetPlaceholder(TNT.T.t("Schema Name")).Validation(Mosaik.Settings.SchemaEditor.ValidSchemaNameForCreation, validatorSchema).Required().OnInput((tb, e) =>
        {
            // Skipping updates when the name is unchanged stops the observer below, which sets the
            // text, from triggering another update.
            if (dataObs.Value.Schema.Name != tb.Text)
            {
                dataObs.Update(data =>
                {
                    if (data.Schema == null)
                    {
                        data.Schema = new SchemaDefinition(tb.Text, "Node", "Value", Array.Empty<FieldDefinition>());
                    }
                    else
                    {
                        // Schema definitions are replaced rather than edited; the new one keeps
                        // the type, key, fields and deleted field names and only changes the name.
                        data.Schema = new SchemaDefinition(tb.Text, data.Schema.Type, data.Schema.Key, data.Schema.Fields, data.Schema.DeletedFieldNames);
                    }
                });
            }
        });
        // Keeps the text box in step with schema changes made elsewhere, such as in the schema
        // editor.
        dataObs.Observe(data =>
        {
            if (data.Schema != null)
            {
                schemaNameTextBox.SetText(data.Schema.Name);
            }
        });

        return (UI.BackgroundArea(UI.Card(UI.VStack().Children(
                    UI.Label("Schema Name").Inline().SetContent(schemaNameTextBox),
                    UI.Button("Define Complex Schema").SetIcon(UIcons.File_Edit).MarginTop(UnitSize.Auto()).OnClick((b, e) =>
                    {
                        if (dataObs.Value.Schema != null)
                        {
                            // The editor's result replaces the whole schema in the shared data,
                            // which also updates the name box through the observer.
                            SchemaEditor.ShowSchemaEditor(dataObs.Value.Schema, true, true, false, async updatedSchema =>
                            {
                                dataObs.Update(data => data.Schema = updatedSchema);
                            }, false);
                        }
                        else
                        {
                            SchemaEditor.ShowSchemaEditor(SchemaDefinition.GetEmpty("Node"), true, false, false, async updatedSchema =>
                            {
                                dataObs.Update(data => data.Schema = updatedSchema);
                            }, false);
                        }
                    }
                    ))
                )),
                new TextBlock(""),
                UI.Defer(dataObs, data =>
                {
                    // The button is rebuilt on each data change, so validity is only checked again
                    // when the shared data changes.
                    var next = UI.Button("Next").SetIcon(UIcons.ArrowRight).OnClick(async (b, e) =>
                    {

                        onDone();

                    });
                    // A null schema or a failing name validation leaves the button disabled;
                    // otherwise it is shown as primary.
                    if (data.Schema == null || !validatorSchema.IsValid)
                    {
                        next.Disabled();
                    }
                    else
                    {
                        next.Primary();
                    }
                    return next.AsTask();
                })
                );
    }

    /// <summary>
    /// Builds a two-tab view: the definition tab pairs the editor with a live test area, and the
    /// experiments tab runs trainings on the temporary model.
    /// </summary>
    internal static Pivot CreateTestView(IComponent editorSide, Action<TemporaryModelTestRequest> modelSetter)
    {
        Pivot pivot;
        // pivot is assigned by Var before either tab factory runs, so the experiments tab lambda
        // can capture it.
        return UI.Pivot().S().Var(out pivot)
                    .Pivot("definition", Mosaik.UI.PivotTitle("Definition"), () => CreateDefinitionsTab(editorSide, modelSetter), badge: true)
                    .Pivot("experiments", Mosaik.UI.PivotTitle("Experiments"), () => CreateExperimentsTab(pivot, modelSetter), badge: true);
    }
    private static IComponent CreateDefinitionsTab(IComponent editorSide, Action<TemporaryModelTestRequest> modelSetter)
    {
        // The test area takes the smaller right side at 30 percent, with no draggable splitter.
        return UI.SplitView().RightIsSmaller(30.percent()).S().NoSplitter().Right(CreateTestsArea(modelSetter)).Left(editorSide);
    }
    /// <summary>
    /// Each experiment run builds a new request, lets modelSetter fill in the current model
    /// definition and starts a training for it.
    /// </summary>
    private static IComponent CreateExperimentsTab(Pivot pivot, Action<TemporaryModelTestRequest> modelSetter)
    {
        return Mosaik.Settings.ModelEditor.CreateExperimentsTab(
            "experiment-spotter",
            pivot,
            () =>
            {
                var request = new TemporaryModelTestRequest();
                modelSetter(request);
                return API.NLP.CreateTrainingForTemporaryModel(request);
            },
            e => ShowEntityActionsFromExperiment(e)
        );
    }

    /// <summary>
    /// Clicking an entity in an experiment opens a context menu at the mouse position with one item
    /// to list the documents it appears in.
    /// </summary>
    private static void ShowEntityActionsFromExperiment(ModelEditor.EntityClick e)
    {
        UI.ContextMenu().Items(
        UI.ContextMenuItem(UI.Button("View matching documents").SetIcon(UIcons.Search)).OnClick(() =>  ModelEditor.ShowEntityAppearsIn(e))
        ).ShowAt(e.MouseX, e.MouseY);
    }

    /// <summary>
    /// Builds a text box that sends its text to the temporary model after typing pauses, and
    /// renders the parsed result below it.
    /// </summary>
    private static IComponent CreateTestsArea(Action<TemporaryModelTestRequest> modelSetter)
    {
        // Holds the current timer handle; each keystroke cancels the previous timer, so only the
        // last input within 300 ms sends a request.
        double debounceAction = 0;
        var showTokensProminentObservable = new SettableObservable<bool>(false);
        var docContainer = UI.Raw();
        var textArea = UI.TextArea("").SetPlaceholder("Type any text to try your model here. If you changed your model definition, you need to save any pending changes first to see the effects here.");
        textArea.OnInput((tb, e) =>
        {
            var text = tb.Text;
            // The request is built at keystroke time with that moment's text and model definition,
            // not when the timer fires.
            var request = new TemporaryModelTestRequest() { Data = text };
            modelSetter(request);
            Action action = () =>
            {
                API.NLP.TestTemporaryModel(request).ContinueWith(d =>
                {
                    //If the text is the same as the text in the textarea, update the preview
                    if (tb.Text == text)
                    {
                        // A reply is shown only if the box still holds the text it was made for,
                        // so slower replies for older text never replace newer results.
                        docContainer.Content(Documents.RenderWithToggle(d.Result, showTokensProminentObservable,
                        data =>
                        {
                            // Clicks on entities marked as new do nothing; clicks on entities with
                            // a non-null UID open that node's preview.
                            if (data.IsNewEntity)
                            {
                                return;
                            }
                            if (!UID128.IsNull(data.UID))
                            {
                                NodePreview.For(data.UID);
                            }

                        }, 5000));

                    }
                }
                ).FireAndForget();
            };

            debouceHandle(action);
        });
        docContainer.Content(UI.TextBlock("The tokenized results, with any captured entities marked, will appear here as you type on the box above...").XSmall());

        // Restarts the 300 ms delay; the first call clears a handle of 0, which has no timer.
        void debouceHandle(Action action)
        {
            window.clearTimeout(debounceAction);
            debounceAction = window.setTimeout(t=>action(),300);
        }

        return UI.Stack(Stack.Orientation.Vertical).S().Children(
                UI.HorizontalSeparator(UI.TextBlock("Test your model here").Secondary().SemiBold()).Left(),
                textArea.WS().Height(40.percent()),
                UI.HorizontalSeparator(UI.TextBlock("Parsed Document").Secondary().SemiBold()).Left(),
                docContainer.WS().Height(40.percent())
            );
    }

    /// <summary>
    /// Wizard state shared by every page and read by the setup; defaults make the new type
    /// searchable, a related facet and reparsed, with no links and no pipelines.
    /// </summary>
    internal class EntityCaptureBaseData
    {
        /// <summary>
        /// Stays null until the schema page creates a default or the user defines one.
        /// </summary>
        public SchemaDefinition Schema = null;
        public bool Searchable = true;
        public bool RelatedFacets = true;
        /// <summary>
        /// Set by the capture page; its edge types, node type and flags are copied into every
        /// linking entry during setup.
        /// </summary>
        public LinkingInfoRule LinkingInfoRule = null;
        /// <summary>
        /// Rebuilt from checked checkboxes on the capture page; entity type is filled in only
        /// during setup.
        /// </summary>
        public LinkingInfo[] LinkingInfos = Array.Empty<LinkingInfo>();
        /// <summary>
        /// Replaced by the pipeline list's preselection when it loads, then edited by the toggles.
        /// </summary>
        public HashSet<PipelineInfo> AddToPipelines = new HashSet<PipelineInfo>();
        public bool ReparseData = true;
    }


}
