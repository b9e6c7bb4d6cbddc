/*
 * Builds and shows a modal for editing one pipeline, with four tabs: the models it contains, what
 * it is used for, a live test on typed text, and deletion. Every tab reads the pipeline from one
 * shared settable observable. After a model is added or removed, RefreshPipelineInfo fetches the
 * pipeline again and writes it back into that observable, and the deferred Models and Used For
 * tabs are built from it. The caller's refresh callback runs after deletion and after each usage
 * toggle, so the caller can reload its own view. ShowFor is the only way in, since the constructor
 * is private.
 */
using H5;
using H5.Core;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Mosaik.Helpers.Documents;

namespace Mosaik.Settings
{
    class PipelineEditor
    {
        /// <summary>
        /// Shared with the caller, who passes it to ShowFor; the Models and Used For tabs are
        /// deferred on it, and RefreshPipelineInfo overwrites its value with the server's latest
        /// copy.
        /// </summary>
        private readonly SettableObservable<PipelineInfo> _pipelineInfo;
        /// <summary>
        /// Caller-supplied callback, invoked after deletion and after usage toggles; it may be
        /// null, hence the ?.Invoke at each call site.
        /// </summary>
        private readonly Action _refresh;
        /// <summary>
        /// The editor's own modal; the Delete tab hides it once the pipeline is gone.
        /// </summary>
        private readonly Modal _modal;
        /// <summary>
        /// Handle of the pending window.setTimeout for the test tab. Each input change clears it
        /// before scheduling a new one, so only the last change within 300 ms runs a test. For
        /// example, three keystrokes 100 ms apart run one test, 300 ms after the third key.
        /// </summary>
        private double _debounceAction;

        /// <summary>
        /// Builds the modal and its four tabs. Each tab is given as a method group, so its content
        /// comes from the factory method rather than from a component built here.
        /// </summary>
        private PipelineEditor(SettableObservable<PipelineInfo> pipelineInfo, Action refresh)
        {
            _pipelineInfo = pipelineInfo;
            _refresh = refresh;

            _modal = UI.Modal(T.t("Pipeline settings"));

            var tabs = UI.Pivot()
                .S()
                .Pivot("models",
                        UI.PivotTitle(T.t("Models"), UIcons.Cubes),
                        CreateModelsTab)
                .Pivot("used-for",
                        UI.PivotTitle(T.t("Used For"), UIcons.FileMedicalAlt),
                        CreateUsedForTab)
                .Pivot("test",
                        UI.PivotTitle(T.t("Test Pipeline"), UIcons.Rocket),
                        CreateTestsTab)
                .Pivot("delete",
                        UI.PivotTitle(T.t("Delete"), UIcons.Trash),
                        CreateDeleteTab);

            _modal.Content(tabs);
        }

        /// <summary>
        /// Creates a fresh editor for each call and shows its modal at 80% of the viewport in both
        /// directions; light dismiss lets a click outside close it.
        /// </summary>
        public static void ShowFor(SettableObservable<PipelineInfo> pipelineInfo, Action refresh)
        {
            var pipelineEditor = new PipelineEditor(pipelineInfo, refresh);
            pipelineEditor._modal
                .LightDismiss()
                .Width(80.vw())
                .Height(80.vh())
                .Show();
        }

        /// <summary>
        /// Lists the pipeline's current models, each with a remove button, plus an Add button that
        /// opens a second modal. The list is rebuilt from whatever PipelineInfo the observable
        /// holds, so a remove that ends in RefreshPipelineInfo is what makes the removed row
        /// disappear.
        /// </summary>
        private IComponent CreateModelsTab()
        {
            return UI.Defer(_pipelineInfo,
                            pipeInfo => Task.FromResult<IComponent>
                            (
                                UI.Stack()
                                .S()
                                .Children
                                (
                                    UI.SearchableList(pipeInfo.Models
                                                              .Select(modelInfo => new SearchableModel(modelInfo,
                                                                                                       () => RefreshPipelineInfo().FireAndForget(),
                                                                                                      UI.Button("").SetIcon(UIcons.Times, "var(--tss-danger-background-color)")
                                                                                                                   .Compact()
                                                                                                                   .OnClickSpinWhile(async () =>
                                                                                                                   {
                                                                                                                       // The spinner stays on the button while these three
                                                                                                                       // awaits run in order: remove on the server, then
                                                                                                                       // toast, then refetch, so the list only redraws
                                                                                                                       // after the server has dropped the model.
                                                                                                                       await NLP.RemoveModelFromPipeline(_pipelineInfo.Value.PipelineUID, modelInfo.ModelUID);
                                                                                                                       UI.Toast().Success(T.t("Removed model"));
                                                                                                                       await RefreshPipelineInfo();
                                                                                                                   } )
                                                                                            )
                                                    ).ToArray()
                                    ).Height(100.px()).Grow(),
                                    UI.Button(T.t("Add")).SetIcon(UIcons.Plus)
                                       .Primary()
                                       .OnClick(() => ShowAddModelAsync(pipeInfo).FireAndForget())
                                )
                            )
                   ).S();
        }

        /// <summary>
        /// Opens a modal listing only the models not already in the pipeline, each with an add
        /// button. Both the fetched model list and the exclusion set are snapshots taken when the
        /// modal opens.
        /// </summary>
        private async Task ShowAddModelAsync(PipelineInfo pipelineInfo)
        {
            var md = UI.Modal(T.t("Add model to pipeline"));

            // Fetches every model on the server; the modal is only shown after this returns.
            var allModels = await NLP.GetModels();

            // UIDs of models already in the pipeline, taken from the PipelineInfo passed in. For
            // example, if the pipeline holds A and B and the server has A, B and C, only C is
            // listed.
            var hs = new HashSet<UID.UID128>(pipelineInfo.Models.Select(m => m.ModelUID));

            // Shared by every row in this modal; it starts a refetch of the pipeline and does not
            // wait for it.
            Action refreshPipelineInfo = () => RefreshPipelineInfo().FireAndForget();

            md.Content(
                UI.SearchableList(allModels.Where(modelInfo => !hs.Contains(modelInfo.ModelUID))
                                           .Select(modelInfo => new SearchableModel(modelInfo,
                                                                                    refreshPipelineInfo,
                                                                                    UI.Button("").SetIcon(UIcons.Plus)
                                                                                      .Compact()
                                                                                      .Primary()
                                                                                      .OnClick((button, onClick) =>
                                                                                      {
                                                                                          // The add request, its toast and the refetch run in
                                                                                          // the background. The click handler does not wait
                                                                                          // for them, so the button below changes right away.
                                                                                          Task.Run(async () =>
                                                                                          {
                                                                                              // Uses the UID from the snapshot passed in; the
                                                                                              // model's own UID is captured per row by the
                                                                                              // enclosing lambda.
                                                                                              await NLP.AddModelToPipeline(pipelineInfo.PipelineUID, modelInfo.ModelUID);
                                                                                              UI.Toast().Success(T.t("Added model"));
                                                                                              await RefreshPipelineInfo();
                                                                                          }).FireAndForget();

                                                                                          // Switches the button to a green check at once,
                                                                                          // before the add request has finished, to mark the
                                                                                          // row as handled.
                                                                                          button.SetIcon(UIcons.Check, "")
                                                                                                .Success();
                                                                                      },
                                                                                      true)
                                                                                     )
                                                 ).ToArray()
                ).S()
            );

            // Same size as the editor modal, with a dark backdrop so it reads as stacked on top.
            md.LightDismiss()
              .Width(80.vw())
              .Height(80.vh())
              .Dark()
              .Show();
        }

        /// <summary>
        /// Fetches the pipeline again by the UID currently held and assigns the result to the
        /// observable. That assignment is what redraws the tabs that are deferred on it.
        /// </summary>
        private async Task RefreshPipelineInfo()
        {
            _pipelineInfo.Value = await NLP.GetPipeline(_pipelineInfo.Value.PipelineUID);
        }

        /// <summary>
        /// Shows a warning and a delete button. The button opens a confirmation dialog, and
        /// deletion happens only after OK.
        /// </summary>
        private IComponent CreateDeleteTab()
        {
            // centered: prompt and button
            return UI.BackgroundArea(UI.Card(UI.Stack()
                                               .AlignItemsCenter()
                                               .Children(UI.TextBlock(T.t("Careful: Deleting a pipeline cannot be undone. Associated models will not be deleted."))
                                                            .AlignCenter()
                                                            .TextCenter(),
                                                         UI.Button(T.t("Delete Pipeline")).SetIcon(UIcons.Trash)
                                                           .AlignCenter()
                                                           .Danger()
                                                           .OnClick(() =>
                                                           {
                                                               // OK starts the deletion in the background. Cancel
                                                               // has no handler (null), and the last lambda
                                                               // restyles the OK button as a red Delete button.
                                                               UI.Dialog(T.t("Confirm deleting this pipeline?"))
                                                                 .OkCancel(() =>
                                                                 {
                                                                     Task.Run(async () =>
                                                                     {
                                                                         // Deletes first, and only then toasts, closes the
                                                                         // editor and tells the caller to refresh, so the
                                                                         // caller reloads a list that no longer holds this
                                                                         // pipeline.
                                                                         await NLP.DeletePipeline(_pipelineInfo.Value.PipelineUID);
                                                                         UI.Toast().Success(T.t("Pipeline deleted"));
                                                                         _modal.Hide();
                                                                         _refresh?.Invoke();
                                                                     }).FireAndForget();
                                                                 },
                                                                 null,
                                                                 b => b.SetText("Delete").SetIcon(UIcons.Trash).Danger());
                                                           })
                                                        )
                                            ).P(32)
               ).S();
        }

        /// <summary>
        /// Builds the test tab asynchronously, because CreateTestsTabAsync must first load
        /// entities, models and linkings.
        /// </summary>
        private IComponent CreateTestsTab() => UI.Defer(CreateTestsTabAsync).Height(95.percent());

        /// <summary>
        /// Builds a split view with input text on the left and the parsed result on the right.
        /// Typing or picking a data type triggers a debounced test run. Clicking an entity in the
        /// result shows either a tooltip about how it would link or a preview of the node it maps
        /// to. The lookups built at the start serve those click explanations.
        /// </summary>
        private async Task<IComponent> CreateTestsTabAsync()
        {
            // Runs the three requests together and unpacks their results in the same order.
            var (allEntities, allModels, allEntityLinkings) = await Tesserae.TaskExtensions.WhenAll(NLP.GetEntities(), NLP.GetModels(), NLP.GetAllLinking());
            // Grouping by name and keeping the first entry means repeated entity names map to one
            // entity instead of making ToDictionary throw.
            var entityTypeLookupByName = allEntities
                                       .GroupBy(e => e.Name)
                                       .ToDictionary(e => e.Key, e => e.First());
            var modelLookupByUID = allModels.ToDictionary(m => m.ModelUID);
            // Keeps only linkings whose entity type belongs to a formal knowledge model, keyed by
            // (entity type, node type, field name). GetModelCategory is a local function declared
            // further down, which C# allows. The two lookups it reads are already filled by this
            // point.
            var entityLinkingLookup = allEntityLinkings
                                     .Where(l => GetModelCategory(l.EntityType) == ModelCategory.FormalKnowledgeModel)
                                     .ToDictionary(l => (l.EntityType, l.IndexOf.NodeType, l.IndexOf.FieldName));
            var textArea = UI.TextArea("");
            // Item1 is the dropdown component and Item2 the observable holding the selected (node
            // type, field name) pair.
            var nodeTypeAndFieldDropdown = Mosaik.UI.NodeTypesAndFieldNamesSingleSelectDropdown();
            var docContainer = UI.Raw().S();
            // Created once per tab build, so the token-display toggle keeps its state across
            // re-renders of the parsed document.
            var showTokensProminentObservable = new SettableObservable<bool>(false);

            // Text edits and data type changes both go through the same debounced handler.
            // ObserveFutureChanges does not fire for the initial value.
            textArea.OnInput((a, _) => OnTestInputChanged());
            nodeTypeAndFieldDropdown.Item2.ObserveFutureChanges(_ => OnTestInputChanged());

            // Cancels any scheduled test and schedules a new one 300 ms later. The scheduled
            // action reads the text and data type when it fires, not when the change happened.
            void OnTestInputChanged()
            {
                Action action = () =>
                                {
                                    Task.Run(async () =>
                                    {
                                        var uid = _pipelineInfo.Value.PipelineUID;
                                        var input = textArea.Text;
                                        // Sends a field only when a value is selected and both of
                                        // its parts are non-null. For example, ("Person", "Name")
                                        // is sent, while no selection or (null, "Name") sends
                                        // null.
                                        var field = nodeTypeAndFieldDropdown.Item2.Value is { } x && x.Item1 != null && x.Item2 != null ? (ValueTuple<string, string>?) x : null;
                                        var doc = await NLP.TestPipeline(uid,
                                                                         input,
                                                                         field
                                                                        );

                                        // Replaces the previous result. The click handler reads
                                        // the dropdown at click time, so a later change of data
                                        // type affects the tooltip for an existing result.
                                        docContainer.Content(
                                                RenderWithToggle(doc,
                                                                 showTokensProminentObservable,
                                                                 data => OnEntityClick(data, nodeTypeAndFieldDropdown.Item2.Value),
                                                                 5000
                                                                )
                                            );
                                    }).FireAndForget();
                                };

                window.clearTimeout(_debounceAction);
                _debounceAction = window.setTimeout(_ => action(), 300);
            }

            // Explains a clicked entity from the test output. Pattern-spotter matches, and
            // entities without a node UID, get a tooltip; every other entity opens a preview of
            // its node.
            void OnEntityClick(EntityClickEvent data, Optional<ValueTuple<string, string>> selectedField)
            {
                // Entities flagged as new are ignored on click.
                if (data.IsNewEntity)
                {
                    return;
                }

                // An entity whose type belongs to a formal knowledge model, or that has a null
                // UID, has no node to preview, so it gets a tooltip instead.
                if (GetModelCategory(data.EntityType) == ModelCategory.FormalKnowledgeModel || UID.UID128.IsNull(data.UID))
                {
                    string info;
                    // There are three messages: no data type chosen, no linking configured for
                    // this entity type and data type, or the full linking description.
                    if (!selectedField.HasValue)
                    {
                        info = T.t($"This was matched by the '{data.EntityType}' pattern spotter but no information about possible links to nodes can be displayed until you select a Data Type");
                    }
                    else
                    {
                        // Looks up by the same triple used as the key when entityLinkingLookup was
                        // built.
                        if (!entityLinkingLookup.TryGetValue((data.EntityType, selectedField.Value.Item1, selectedField.Value.Item2), out var linking))
                        {
                            info = T.t($"This was matched by the '{data.EntityType}' pattern spotter but no linking information is configured for the current data type");
                        }
                        else
                        {
                            info = string.Join("\n",
                                               T.t($"This was matched by the '{data.EntityType}' pattern spotter but it does not map to a node"),
                                               "",
                                               T.t($"Would link to node type: {NodeRenderer.GetDisplayName(linking.NodeType)}"),
                                               T.t($"Via edge type: {linking.EdgeTypeToNode.InsertSpaceBeforeUpperCase()}"),
                                               "",
                                               T.t($"When linking, case sensitivity is {(linking.IgnoreCase ? T.t("disabled") : T.t("enabled"))} and new nodes may {(linking.AddIfNotFound ? "" : T.t("not"))} be automatically added")
                                              );
                        }
                    }

                    // Anchors the tooltip on the first element of the clicked entity and hides it
                    // 3000 ms later through the hide action returned in the out parameter.
                    Tippy.ShowFor(UI.Raw(data.Elements[0]), UI.TextBlock(info), out var hide);
                    window.setTimeout(_ => hide(), 3000);
                }
                else
                {
                    NodePreview.For(data.UID);
                }
            }

            // Maps an entity type name to its model's category. Returns null when the name is
            // unknown or its model UID is not among the loaded models, and null never equals
            // FormalKnowledgeModel in the checks above.
            ModelCategory? GetModelCategory(string entityType)
            {
                return entityTypeLookupByName.TryGetValue(entityType, out var entity)
                           ? modelLookupByUID.TryGetValue(entity.ModelUID, out var model)
                                 ? model.ModelCategory
                                 : (ModelCategory?) null
                           : null;
            }

            // SplitView
            var splitView = UI.SplitView()
                              .SplitInMiddle()
                              .NoSplitter()
                              .Left(UI.Stack()
                                      .S()
                                      .Children(UI.HorizontalSeparator(UI.TextBlock(T.t("Input Text"))
                                                                          .SemiBold()
                                                                          .Secondary())
                                                  .Left(),
                                                textArea.S()
                                      )
                           )
                              .Right(UI.Stack()
                                      .S()
                                       .PaddingLeft(8.px())
                                       .Children(
                                                 UI.HorizontalSeparator(UI.TextBlock(T.t("Output"))
                                                                           .SemiBold()
                                                                           .Secondary())
                                                   .Left(),
                                                 UI.Label(T.t("Data Type:"))
                                                   .Inline()
                                                   .AutoWidth(1)
                                                   .SetContent(nodeTypeAndFieldDropdown.Item1),
                                                 UI.TextBlock(T.t(
                                                                     "A data type is required for accurately identifying how the entities would links in the graph (for some types of models) but you can still test the capturing without it."))
                                                   .XSmall()
                                                   .Secondary()
                                                   .PaddingBottom(16.px()),
                                                 UI.HorizontalSeparator(UI.TextBlock(T.t("Parsed Document"))
                                                                           .SemiBold()
                                                                           .Secondary()
                                                                    )
                                                   .Left(),
                                                 docContainer
                                                )
                               );

            // The left half holds the text area. The right half holds the data type dropdown, a
            // hint about it, and the container that shows each test result.
            return splitView.S();
        }

        /// <summary>
        /// Shows toggles for where the pipeline is used. The choices depend on whether any model in
        /// the pipeline is a document parsing model. If one is, the tab offers file parsing, node
        /// fields that have a parsing index, and an on-demand list of all other string fields. If
        /// none is, it offers only search query parsing. The tab is rebuilt from the observable, so
        /// every rebuild fetches the possible targets again.
        /// </summary>
        private IComponent CreateUsedForTab()
        {
            return UI.Defer(_pipelineInfo,
                            async pipeInfo =>
                            {
                                // Node type and field pairs offered as parsing targets; the
                                // section below is only shown when the list is non-empty.
                                var allNodeTypesAndFields = await NLP.GetPossibleTargets();

                                var stack = UI.Stack();

                                // A single document parsing model is enough for the document
                                // branch.
                                bool usedForDocuments = pipeInfo.Models.Any(m => m.ModelCategory == ModelCategory.DocumentParsing);

                                if (usedForDocuments)
                                {
                                    stack.Add(
                                        UI.HorizontalSeparator(
                                              UI.TextBlock("Base")
                                                  .SemiBold()
                                                  .Primary()
                                          )
                                          .Left()
                                         .PT(16)
                                         .PB(8)
                                    );

                                    stack.Add(UI.Toggle("Files and Web Pages parsing")
                                                .Checked(pipeInfo.UsedForFiles)
                                                .OnChange((toggle, _) =>
                                                {
                                                    // Here the caller's refresh runs inside the task,
                                                    // only after the register or unregister request and
                                                    // its toast have finished. This differs from the
                                                    // node and search toggles below.
                                                    Task.Run(async () =>
                                                    {
                                                        if (toggle.IsChecked)
                                                        {
                                                            await NLP.RegisterForFiles(pipeInfo.PipelineUID)
                                                                     .ToastOutcome(T.t("Pipeline registered for files and web pages parsing"));
                                                        }
                                                        else
                                                        {
                                                            await NLP.UnregisterForFiles(pipeInfo.PipelineUID)
                                                                     .ToastOutcome(T.t("Pipeline removed from files and web pages parsing"));
                                                        }

                                                        _refresh?.Invoke();
                                                    });
                                                })
                                                .PL(16)
                                         );

                                    if (allNodeTypesAndFields.Any())
                                    {
                                        stack.Add(
                                            UI.HorizontalSeparator(
                                                  UI.TextBlock(T.t("Nodes with configured parsing index"))
                                                    .SemiBold()
                                                    .Primary()
                                              )
                                              .Left()
                                              .PT(32)
                                              .PB(8)
                                        );

                                        // Each loop pass captures its own ntfLocal and display
                                        // name, so every toggle acts on its own node type and
                                        // field.
                                        foreach (var ntfLocal in allNodeTypesAndFields)
                                        {
                                            string dn = NodeRenderer.GetStyle(ntfLocal.NodeType)
                                                                    .DisplayName;

                                            stack.Add
                                            (
                                                    UI.Toggle(T.t($"Parsing {dn} > {ntfLocal.FieldName}"))
                                                      .Checked(pipeInfo.UsedForNodes.Any(n => n.NodeType == ntfLocal.NodeType && n.FieldName == ntfLocal.FieldName))
                                                      .OnChange((toggle, _) =>
                                                      {
                                                          if (toggle.IsChecked)
                                                          {
                                                              // The caller's refresh runs right away, without
                                                              // waiting for the request, so it can run before the
                                                              // server has applied the change; the toast waits for it.
                                                              NLP.RegisterForNodeAndField(pipeInfo.PipelineUID, ntfLocal.NodeType, ntfLocal.FieldName)
                                                                 .ToastOutcome(T.t($"Pipeline registered for parsing {dn} > {ntfLocal.FieldName}"))
                                                                 .FireAndForget();
                                                          }
                                                          else
                                                          {
                                                              NLP.UnregisterForNodeAndField(pipeInfo.PipelineUID, ntfLocal.NodeType, ntfLocal.FieldName)
                                                                 .ToastOutcome(T.t($"Pipeline removed from parsing {dn} > {ntfLocal.FieldName}"))
                                                                 .FireAndForget();
                                                          }

                                                          // Runs right after the request is started, for both
                                                          // register and unregister.
                                                          _refresh?.Invoke();
                                                      }
                                                     )
                                                    .PL(16)
                                            );
                                        }
                                    }

                                    stack.Add(
                                        UI.HorizontalSeparator(
                                              UI.TextBlock(T.t("Other Nodes"))
                                                  .SemiBold()
                                                  .Primary()
                                          )
                                          .Left()
                                          .PT(32)
                                          .PB(8)
                                    );

                                    // Holds only the button at first. Clicking replaces the button
                                    // with the deferred list, so the schema fetch happens only on
                                    // demand.
                                    var otherContainer = UI.Raw().WS();
                                    // Loads all node schemas, sorts them by display name and keeps
                                    // only fields whose type is "string" in any letter case. Each
                                    // field becomes a searchable entry bound to this pipeline and
                                    // the caller's refresh.
                                    async Task<IComponent> CreateAllOtherNodes()
                                    {
                                        var nodeSchemaResponse = await SchemaManager.GetAllSchemasAsync();

                                        var ntfs = nodeSchemaResponse.Nodes.OrderBy(n => NodeRenderer.GetStyle(n.Name)
                                                                                                     .DisplayName)
                                                                     .SelectMany
                                                                     (
                                                                      n => n.Fields.Where(f => f.Type.ToLower() == "string")
                                                                            .Select(f => new SearchableNodeTypeForPipelineSettings(n.Name,
                                                                                                                                   f.Name,
                                                                                                                                   pipeInfo,
                                                                                                                                   _refresh))
                                                                     );

                                        return UI.SearchableList(ntfs.ToArray()).S();
                                    }

                                    var showAllBtn = UI.Button(T.t("Show all node types"))
                                       .OnClick((a, _) =>
                                                {
                                                    // Swapping the container's content removes the
                                                    // button, so the list is built once per render of
                                                    // this tab.
                                                    otherContainer.Content(UI.Defer(CreateAllOtherNodes)
                                                                             .Height(30.vh())
                                                                             .WS()
                                                                          );
                                                },
                                                true
                                               );
                                    otherContainer.Content(showAllBtn);
                                    stack.Add(otherContainer);
                                }
                                else
                                {
                                    // A pipeline with no document parsing model can only be used
                                    // for search queries, so this toggle is the whole tab in that
                                    // case.
                                    stack.Add(
                                        UI.Toggle(T.t("Search Query parsing"))
                                          .Checked(pipeInfo.UsedForSearch)
                                          .OnChange((toggle, _) =>
                                          {
                                              if (toggle.IsChecked)
                                              {
                                                  NLP.RegisterForSearch(pipeInfo.PipelineUID)
                                                     .ToastOutcome(T.t("Pipeline registered for search query parsing"))
                                                     .FireAndForget();
                                              }
                                              else
                                              {
                                                  NLP.UnregisterForSearch(pipeInfo.PipelineUID)
                                                     .ToastOutcome(T.t("Pipeline removed from search query parsing"))
                                                     .FireAndForget();
                                              }

                                              _refresh?.Invoke();
                                          })
                                         .PL(16)
                                    );
                                }

                                // The cast makes the async lambda return Task<IComponent>, which
                                // the deferred builder expects.
                                return (IComponent) stack.S();
                            }
                           ).S();
        }
    }
}
