/*
 * Builds the data hub page and fills it with node types, edge types and virtual edge rules loaded
 * from the server. The constructor creates a section stack and starts RefreshSchemasAsync without
 * waiting for it. That method refills two observable lists, and on its first non-empty run it
 * appends a section of searchable lists that stay bound to them. Admins also get quick-action
 * buttons, buttons to create node types, edge types and inferencing rules, and delete menus. Every
 * create or delete path started here calls RefreshSchemasAsync again, so the existing lists update
 * in place rather than being rebuilt.
 */
using Mosaik.FrontEnd.Helpers;
using Mosaik.Helpers;
using Mosaik.Schema;
using Mosaik.Settings;
using static H5.Core.dom;

namespace Mosaik.Components.Data;

public class DataHub : IComponent
{
    /// <summary>
    /// The admin flag picks the hub routes, adds the quick-action section and later controls the
    /// creation buttons, the split view and the delete menus.
    /// </summary>
    public DataHub(bool isAdmin)
    {
        _isAdmin = isAdmin;

        if (isAdmin)
        {
            _stack = UI.HubStack(T.t("Data"), "#/admin/data", "#/admin/home").Class("tss-sectionstack-no-padding");
            // This section is added before the refresh can append the type lists, so in admin mode
            // the quick actions always sit above them.
            _stack.Section(UI.SettingsPage(UI.SettingArea(T.t("Quick actions"), UI.HStack().Wrap().Children(
                                UI.Button(T.t("Import data")).NoWrap().SetIcon(UIcons.FileImport).OnClick(() => Router.Navigate("#/data/import/csv/nodes")),
                                UI.Button(T.t("Import connections")).NoWrap().SetIcon(UIcons.FileImport).OnClick(() => Router.Navigate("#/data/import/csv/edges")),
                                UI.Button(T.t("Upload files")).NoWrap().SetIcon(UIcons.FileUpload).OnClick(() => new UploadModal().Show()),
                                UI.Button(T.t("Experiment & Capture")).NoWrap().SetIcon(UIcons.MagicWandSparkles).OnClick(ShowExperiments),
                                UI.Button(T.t("Train Synonyms")).NoWrap().SetIcon(UIcons.HeadSideBrain).OnClick(ShowTrainSynonyms),
                                UI.Button(T.t("Train Abbreviations")).NoWrap().SetIcon(UIcons.HeadSideBrain).OnClick(ShowTrainAbbreviations),
                                UI.Button(T.t("Train Similarity")).NoWrap().SetIcon(UIcons.HeadSideBrain).OnClick(ShowTrainSimilarity)))));

        }
        else
            _stack = UI.HubStack( T.t("Data"), "#/data", "#/" );

        // A constructor cannot await, so the load runs detached and Render may return the stack
        // before the type lists have been appended.
        RefreshSchemasAsync()
            .FireAndForget();
    }

    #region Fields

    /// <summary>
    /// Sections are appended both here and from RefreshSchemasAsync; the order of those appends
    /// fixes the layout.
    /// </summary>
    private readonly SectionStack _stack;
    /// <summary>
    /// Cleared and refilled on each refresh; the searchable list created from it is built only once
    /// and keeps showing its current contents.
    /// </summary>
    private readonly ObservableList<SearchableSchema> _searchableNodeTypes = new();
    /// <summary>
    /// Holds edge schemas followed by inferencing-rule entries, both shown in the edge-type list.
    /// </summary>
    private readonly ObservableList<SearchableSchema> _searchableEdgeTypes = new();
    /// <summary>
    /// Set once the list section has been appended, so later refreshes only repopulate the
    /// observable lists instead of adding a duplicate section.
    /// </summary>
    private bool _alreadyAddedExisting;
    private readonly bool _isAdmin;

    #endregion

    public HTMLElement Render()
    {
        return _stack.Render();
    }

    /// <summary>
    /// Schemas are refreshed first so SchemaManager.Nodes and SchemaManager.Edges hold current data
    /// before filtering. The rule list comes back keyed by node type name.
    /// </summary>
    private async Task RefreshSchemasAsync()
    {
        await SchemaManager.RefreshSchemasAsync();
        var inferencingRules = await REQ.New("graph", "inferencing", "list").GetAsync<Dictionary<string, EdgeInferencingRule[]>>();

        _searchableNodeTypes.Clear();
        // Hidden types are dropped, and so are issue or ticket types when those features are off.
        // Internal types sort after the rest (key 1 versus 0), then by display name. For example,
        // with issues enabled, a user type "Person" comes before the internal "_Issue".
        _searchableNodeTypes.AddRange(SchemaManager.Nodes.Values.Where(n => !n.HideOnDataHub && ShouldShowForSignificantReason( n.Name ))
                                                   .OrderBy(n => n.IsInternal ? 1 : 0)
                                                   .ThenBy(n => NodeRenderer.GetDisplayName(n.Name))
                                                   .Select(n => new SearchableSchema(n, (b, schema, displayName) => ShowMenu(b, schema,
                                                                                                                             displayName))));

        _searchableEdgeTypes.Clear();
        // Edge schemas are ordered by their raw name rather than a display name.
        _searchableEdgeTypes.AddRange(SchemaManager.Edges.Values.Where(n => !n.HideOnDataHub && ShouldShowForSignificantReason( n.Name ))
                                                   .OrderBy(n => n.IsInternal ? 1 : 0)
                                                   .ThenBy(n => n.Name)
                                                   .Select(n => new SearchableSchema(n, (b, schema, displayName) => ShowMenu(b, schema,
                                                                                                                             displayName))));
        // Flattens each node type's rules into (nodeType, rule) pairs, ordered by resulting edge
        // type, and appends them after the edge schemas. For example, {"Person": [r1, r2]} yields
        // two entries that are both tied to "Person".
        _searchableEdgeTypes.AddRange(inferencingRules
                                      .SelectMany(kv => kv.Value.Select(v => (kv.Key, v)))
                                      .OrderBy( kv => kv.v.ResultingEdgeType)
                                      .Select(kv => new SearchableSchema(kv.Key, kv.v,
                                            (b, nodeType, rule) =>
                                            {
                                                // Clicking a rule entry opens a one-item menu;
                                                // deleting sends the rule as the body of a DELETE to
                                                // the node type's inferencing endpoint and then
                                                // reloads everything.
                                                UI.ContextMenu()
                                                  .Items(UI.ContextMenuItem(UI.Button(T.t("Delete Rule"))
                                                                .SetIcon(UIcons.Trash,
                                                                    "var(--tss-danger-background-color)"))
                                                      .OnClick(() => Task.Run(async () =>
                                                       {
                                                           var _ = await REQ.New("graph", "inferencing", "for", nodeType)
                                                                            .WithBody(rule)
                                                                            .DeleteAsync();

                                                           await RefreshSchemasAsync();
                                                       })
                                                                          .FireAndForget()))
                                                  .ShowFor(b);
                                            })
                                      ));

        // If both lists come back empty, nothing is appended and the flag stays false, so a later
        // refresh that finds data can still add the section.
        if (!_alreadyAddedExisting)
        {
            if (_searchableNodeTypes.Any() || _searchableEdgeTypes.Any())
            {
                // The second argument renders each group header as a full-width text block.
                var searchAreaNodes = UI.SearchableGroupedList(_searchableNodeTypes, g => UI.TextBlock(g).WS().PT(8).PB(4));
                if (_isAdmin)
                {
                    // An icon-only button placed beside the search box; its tooltip carries the
                    // label.
                    searchAreaNodes.AfterSearchBox(UI.Button("")
                                    .Tooltip(T.t( "New node type" ))
                                    .Primary()
                                    .SetIcon(UIcons.FileCirclePlus)
                                    .LessPadding()
                                    .OnClick(() => ShowNewSchema(true))
                                    .PL(8));
                }
                
                var searchAreaEdges = UI.SearchableGroupedList(_searchableEdgeTypes, g => UI.TextBlock(g).WS().PT(8).PB(4));

                if (_isAdmin)
                {
                    searchAreaEdges.AfterSearchBox(UI.Button("")
                                    .Tooltip(T.t( "New edge type" ))
                                    .Primary()
                                    .SetIcon(UIcons.FileCirclePlus)
                                    .LessPadding()
                                    .OnClick(() => ShowNewSchema(false))
                                    .PL(8));
                    
                    // Two buttons share the edge search box; only the edge-type one is styled
                    // primary.
                    searchAreaEdges.AfterSearchBox(UI.Button("")
                                    .Tooltip(T.t( "New virtual edge rule" ))
                                    .SetIcon(UIcons.FileCirclePlus)
                                    .LessPadding()
                                    .OnClick(ShowNewInferencingRule)
                                    .PL(8));
                }
                
                // Admins see node and edge types side by side; other users get only the node type
                // list.
                if( _isAdmin )
                    _stack.Section(UI.SplitView().SplitInMiddle()
                         .Left(UI.SettingsPage(UI.SettingArea(T.t("Node Types"), searchAreaNodes.H(10).Grow()).S())
                               .S())
                         .Right(UI.SettingsPage(UI.SettingArea(T.t("Edge Types"), searchAreaEdges.H(10).Grow()).S())
                                .S())
                         .S(), true);
                else
                    _stack.Section(UI.SettingsPage(UI.SettingArea(T.t("Node Types"), searchAreaNodes.H(10).Grow()).S())
                        .S(), true);
                
                _alreadyAddedExisting = true;
            }
        }
    }

    /// <summary>
    /// Mutable form state that the dialog's dropdown observers write into; the Add handler copies
    /// it into an EdgeInferencingRule.
    /// </summary>
    private sealed class NewInferencingRule
    {
        public string NodeType { get; set; }
        public string FirstEdgeType { get; set; }
        public string SecondEdgeType { get; set; }
        public string ResultsInEdgeType { get; set; }
        public bool IsRecursive { get; set; }
    }

    /// <summary>
    /// Shows a modal for defining a rule that derives a resulting edge type from a first and second
    /// edge on a node type.
    /// </summary>
    private void ShowNewInferencingRule()
    {
        // One validator is shared by the four dropdowns, and each must have a selection before Add
        // will send anything.
        var validator = new Validator();

        var nodeTypes = UI.NodeTypesSingleSelectDropdown()
                          .Validation(_ => _.SelectedItem.HasValue ? null : T.t("must have a value"), validator);
        
        var firstEdgeType = UI.EdgeTypesSingleSelectDropdown()
                          .Validation(_ => _.SelectedItem.HasValue ? null : T.t("must have a value"), validator);
        var secondEdgeType = UI.EdgeTypesSingleSelectDropdown()
                          .Validation(_ => _.SelectedItem.HasValue ? null : T.t("must have a value"), validator);
        var resultingEdgeType = UI.EdgeTypesSingleSelectDropdown()
                          .Validation(_ => _.SelectedItem.HasValue ? null : T.t("must have a value"), validator);
        
        var recursive = UI.Toggle(UI.Raw(), UI.Raw()); 

        var formState = new NewInferencingRule();

        // The observers mirror each control's value into formState, which the Add handler reads
        // instead of querying the controls.
        nodeTypes.AsObservable()
                 .ObserveFutureChanges(value => formState.NodeType = value.GetValueOrDefault());
        firstEdgeType.AsObservable()
                 .ObserveFutureChanges(value => formState.FirstEdgeType = value.GetValueOrDefault());
        secondEdgeType.AsObservable()
                 .ObserveFutureChanges(value => formState.SecondEdgeType = value.GetValueOrDefault());
        resultingEdgeType.AsObservable()
                 .ObserveFutureChanges(value => formState.ResultsInEdgeType = value.GetValueOrDefault());
        recursive.AsObservable()
                 .ObserveFutureChanges(value => formState.IsRecursive = value);
        
        var md = UI.Modal(UI.TextBlock(T.t("New virtual edge rule")).SemiBold())
                   .ShowCloseButton()
                   .LightDismiss()
                   .Content(UI.VStack()
                              .WS()
                              .Children(UI.Label(T.t("Node Type")).AutoWidth().Inline().WS().SetContent(nodeTypes),
                                  UI.Label(T.t("First Edge")).AutoWidth().Inline().WS().SetContent(firstEdgeType),
                                  UI.Label(T.t("Second Edge")).AutoWidth().Inline().WS().SetContent(secondEdgeType),
                                  UI.Label(T.t("Resulting Edge")).AutoWidth().Inline().WS().SetContent(resultingEdgeType),
                                  UI.Label(T.t("Recursive")).AutoWidth().Inline().WS().SetContent(recursive)));

        // The button spins while the handler runs. An invalid form returns without a request.
        // Success sends a PUT, shows a toast, reloads the lists and closes the modal. Any
        // exception shows an error toast and leaves the modal open so the user can retry.
        md.SetFooterCommands(UI.Button(T.t("Add")).SetIcon(UIcons.FileCirclePlus)
            .OnClickSpinWhile(async () =>
             {
                 if (!validator.IsValid)
                     return;
                 
                 try
                 {
                     var _ = await REQ.New("graph", "inferencing", "for", formState.NodeType)
                                      .WithBody(new EdgeInferencingRule
                                       {
                                           EdgeType = formState.FirstEdgeType,
                                           SecondEdgeType = formState.SecondEdgeType,
                                           ResultingEdgeType = formState.ResultsInEdgeType,
                                           Recursive = formState.IsRecursive
                                       })
                                      .PutAsync();
                     UI.Toast().Success(T.t("Created new inferencing rule"));
                     
                     await RefreshSchemasAsync();
                     
                     md.Hide();
                 }
                 catch
                 {
                     UI.Toast().Error( T.t( "Failed to create new inferencing rule" ) );
                 }
             }));
        md.Show();
    }

    /// <summary>
    /// After the editor saves a new schema, the lists are reloaded. Only node schemas then navigate
    /// to the admin node view with the import panel open; the name is URI-encoded so spaces and
    /// symbols survive in the query.
    /// </summary>
    private void ShowNewSchema(bool isNodeSchema)
    {
        SchemaEditor.ShowNewSchema(isNodeSchema,async schemaDefinition =>
                                   {
                                       await RefreshSchemasAsync();
                                       if (isNodeSchema)
                                           Router.Navigate(
                                               $"#/admin/data/nodes?schema={JS.EncodeURIComponent(schemaDefinition.Name)}&show=import");
                                   });
    }

    /// <summary>
    /// Opens the synonym training configuration in a modal 80% of the viewport wide; the callback
    /// lets the embedded content close its own modal.
    /// </summary>
    private static void ShowTrainSynonyms()
    {
        var modal = UI.Modal(UI.TextBlock(T.t("Train Synonyms")).SemiBold().Primary()).ShowCloseButton().LightDismiss().Width(80.vw()).NoContentPadding();
        modal.Content(DataHubActions.MachineLearningSynonymsConfig(true, () => modal.Hide()));
        modal.Show();
    }

    private static void ShowTrainAbbreviations()
    {
        var modal = UI.Modal(UI.TextBlock(T.t("Train Abbreviations")).SemiBold().Primary()).ShowCloseButton().LightDismiss().Width(80.vw()).NoContentPadding();
        modal.Content(DataHubActions.AbbreviationsConfig(true, () => modal.Hide()));
        modal.Show();
    }

    /// <summary>
    /// When the license lacks the similarity feature, the license check modal is shown instead and
    /// no training modal opens.
    /// </summary>
    private static void ShowTrainSimilarity()
    {
        if ( !App.InterfaceSettings.Features.Similarity)
        {
            LicenseFeatureFlagCheckModal.ShowLicenseCheck("Similarity");
            
            return;
        }

        var modal = UI.Modal(UI.TextBlock(T.t("Train Similarity")).SemiBold().Primary()).ShowCloseButton().LightDismiss().Width(80.vw()).NoContentPadding();
        modal.Content(DataHubActions.SimilarityForDataConfig(true, () => modal.Hide()));
        modal.Show();
    }

    /// <summary>
    /// Opens a chooser with two capture modes. Each card hides the chooser before opening the next
    /// dialog, so the two modals never stack.
    /// </summary>
    private static void ShowExperiments()
    {
        var firstModal = UI.Modal(UI.TextBlock(T.t("Experiment & Capture")).SemiBold().Primary())
                            .ShowCloseButton()
                            .LightDismiss()
                            .Width(600.px())
                            .Height(400.px())
                            .NoContentPadding();

        var area = UI.BackgroundArea(UI.HStack()
                                       .Children(UI.ClickableCard(T.t("Capture from a list"), UIcons.WandMagicSparkles)
                                                    .OnClick((_, _) =>
                                                     {
                                                         firstModal.Hide();
                                                         QuickActions.SpotterCapture.Show();
                                                     }, true),
                                           UI.ClickableCard(T.t("Capture using patterns"), UIcons.GemstoneSparkles)
                                           .OnClick((_, _) =>
                                            {
                                                firstModal.Hide();
                                                QuickActions.PatternSpotterCapture.ShowSpotterExperiments();
                                            }, true))
                                       .PT(32).PL(16).PB(32).PR(16)).S();

        firstModal.Content(area);
        firstModal.Show();
    }

    /// <summary>
    /// Deletion needs two confirmations; only OK on the second dialog sends a request. A Type of
    /// "Node" selects the node endpoint, and any other value selects the edge endpoint.
    /// </summary>
    internal static void ShowDeleteSchema(SchemaDefinition value, Func<Task> refreshList)
    {
        UI.Dialog(
                UI.TextBlock(T.t("All data of this schema will also be deleted. THIS OPERATION CANNOT BE UNDONE!"))
              , UI.TextBlock(T.t($"Delete schema: {value.Name}")).Danger().SemiBold()
              , true
          )
          .OkCancel(() =>
           {
               UI.Dialog(
                       UI.TextBlock(T.t("Are you sure? THIS OPERATION CANNOT BE UNDONE!"))
                     , UI.TextBlock(T.t($"Delete schema: {value.Name}")).Danger().SemiBold()
                     , true
                 )
                 .OkCancel(() =>
                  {
                      // Runs detached so the dialog callback returns at once. If the delete
                      // throws, the refresh and the success toast are skipped.
                      Task.Run(async () =>
                              {
                                  if (value.Type == "Node")
                                  {
                                      var _ = await REQ.New("schema", "node", value.Name).DeleteAsync();
                                  }
                                  else
                                  {
                                      var _ = await REQ.New("schema", "edge", value.Name).DeleteAsync();
                                  }

                                  // The caller supplies the refresh, so the list it owns updates
                                  // before the success toast appears.
                                  await refreshList();

                                  UI.Toast().Success(T.t("Schema deleted"));
                              })
                          .FireAndForget();
                  }, null, b => b.Danger().SetIcon(UIcons.TrashCan).SetText(T.t("I'M SURE, DELETE IT")));
           }, null, b => b.Danger().SetIcon(UIcons.TrashCan).SetText(T.t("DELETE SCHEMA AND DATA")));
    }
    
    /// <summary>
    /// Edge entries never navigate: admins get a delete menu for non-internal edges, and everyone
    /// else gets no response to the click. Node entries open the node view, under the admin or
    /// public route depending on mode.
    /// </summary>
    private void ShowMenu(Button b, SchemaDefinition schema, string displayName)
    {
        if (schema.Type == "Edge")
        {
            if (_isAdmin && !schema.IsInternal)
            {
                UI.ContextMenu()
                  .Items(
                          UI.ContextMenuItem(UI.Button(T.t("Delete Schema")).SetIcon(UIcons.Trash, "var(--tss-danger-background-color)")).OnClick(() =>
                                                                                                                         {
                                                                                                                             ShowDeleteSchema(schema
                                                                                                                                            , () => RefreshSchemasAsync());
                                                                                                                         }))
                  .ShowFor(b);
            }
            
            return;
        }

        // For example, schema "My Type" becomes "?schema=My%20Type" after encoding.
        if (_isAdmin)
            Router.Navigate($"#/admin/data/nodes?schema={JS.EncodeURIComponent(schema.Name)}");
        else
            Router.Navigate($"#/data/nodes?schema={JS.EncodeURIComponent(schema.Name)}");
    }
    
        /// <summary>
        /// Returns the matching feature setting for issue and ticket type names, so those types
        /// appear only when the feature is enabled. Any other name returns true.
        /// </summary>
        internal static bool ShouldShowForSignificantReason( string name )
        {
            switch ( name )
            {
                case "_Issue":
                case "_IssueLabel":
                case "_IssueUser":
                case "_IssueComment":
                    return App.InterfaceSettings.HasIssues;

                case "_Ticket":
                case "_TicketLabel":
                case "_TicketComment":
                    return App.InterfaceSettings.HasTickets;
                    
                default:
                    return true;
            }
        }
}
