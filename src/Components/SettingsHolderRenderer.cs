/*
 * Builds two settings editors. One is a permissions row that shows whether the current member set
 * is public and opens a permission modal to change it. The other is a modal for editing a search
 * trigger's node types, value facets, facet display type, query and related facets. Each works on
 * its own copy of the incoming value and reports back through a callback. The permissions row
 * reports on every change; the search editor reports only when Save is clicked.
 */
using Mosaik.Schema;
using UID;
using Mosaik.API;

namespace Mosaik.Components;

internal static class SettingsHolderRenderer
{
    public static IComponent RenderPermissions(ReadOnlyArray<UID128> initialUserAndAccessGroupUIDs, bool isReadOnly, Action<ReadOnlyArray<UID128>> onChange)
    {
        // The spread builds a new array, so later reassignments by Set never touch the caller's
        // array; the deferred label reads this variable each time it is refreshed.
        var currentSelected = new ReadOnlyArray<UID128>([.. initialUserAndAccessGroupUIDs]);

        // Re-evaluated on each Refresh, which Set calls after every change.
        var label = UI.DeferSync(() =>
            PermissionModal.IsPublic(currentSelected) 
                ? (IComponent)UI.HStack().Children(
                    UI.Icon(UIcons.Solid.Unlock).PR(4),
                    UI.TextBlock("Public").SemiBold())
                : UI.HStack().Children(
                    UI.Icon(UIcons.Solid.Lock).PR(4),
                    UI.TextBlock("Restricted Access").SemiBold()));

        async Task Run()
        {
            // An empty selection is first replaced by the public group through Set, so onChange
            // fires and the label updates before the modal even opens.
            if(currentSelected.Length < 1)
            {
                Set(new[] { Nodes._AccessGroupRenderer.Public });
            }

            // All node fetches start at once; WhenAll awaits them, so reading Result below does
            // not block, and loadedNodes keeps the order of currentSelected.
            var loadAllTask = currentSelected.Select(u => API.Nodes.GetAsync(u)).ToArray();
            await Task.WhenAll(loadAllTask);
            var loadedNodes = loadAllTask
                .Select(t => t.Result)
                .ToArray();

            PermissionModal.ShowPermissionModal(loadedNodes, selectedMembers =>
            {
                Set(selectedMembers);
                return Task.CompletedTask;
            });
        }

        // Stores the selection before calling onChange and refreshing, so both the callback and
        // the label see the new value.
        void Set(ReadOnlyArray<UID128> uids)
        {
            currentSelected = uids;
            onChange(currentSelected);
            label.Refresh();
        }

        // Run is started from the button's click handler; when isReadOnly is true the button is
        // disabled and the selection cannot be changed here.
        return UI.HStack().AlignItemsCenter().Children(
            label,
            UI.Button(t("Edit Permissions")).SetIcon(UIcons.Regular.EditAlt)
                .Disabled(isReadOnly)
                .OnClickSpinWhile(Run));
    }

    private static void ShowSerializableSearchEditor(SearchTrigger oldSearch, Action<SearchTrigger> onSave)
    {
        // Every control below writes into this clone, and only the clone is handed to onSave.
        var search = oldSearch.Clone();

        // Unset arrays start the controls empty rather than null.
        var nodeTypes = Mosaik.UI.NodeTypesMultiSelectDropdown(null, search.NodeTypes ?? []);
        nodeTypes.AsObservable().Observe(selectedNodeTypes =>
        {
            search.NodeTypes = selectedNodeTypes.ToArray();
        });

        var relatedFacetSelection = new ObservableList<UID128>(search.RelatedFacet ?? []);
        relatedFacetSelection.Observe(selectedNodes =>
        {
            search.RelatedFacet = selectedNodes.ToArray();
        });
        var nodeSelector = Mosaik.UI.NodeSelector(relatedFacetSelection).MinHeight(500.px()).S();

        // The observer copies the list back into search after each add or remove, keeping
        // search.ValueFacets in step.
        var valueFacets = new ObservableList<SearchTrigger.ValueFacetTrigger>(search.ValueFacets ?? []);
        valueFacets.Observe(selectedValueFacets =>
        {
            search.ValueFacets = selectedValueFacets.ToArray();
        });

        // Re-renders the card list whenever valueFacets changes; a trash button removes its own
        // facet, which triggers that re-render.
        var valueFacetsSelector = UI.Defer(valueFacets, async updatedValueFacets =>
            UI.ItemsList(updatedValueFacets.Select(valueFacet => UI.Card(UI.HStack().Children(
                UI.Button("").SetIcon(UIcons.Solid.Trash).Danger().Compact().OnClick((s, e) => valueFacets.Remove(valueFacet)),
                UI.TextBlock($"{valueFacet.NodeType}.{valueFacet.Field}").PR(16),
                UI.TextBlock(string.Join(",", valueFacet.Values ?? [])).Ellipsis().PR(8)))).ToArray()));

        var addValueFacetBtn = UI.Button("Add Value Facet").Primary().SetIcon(UIcons.Light.Plus).OnClick((valueFacetsBtn, evnt) =>
        {
            var addValueFacetModal = UI.Modal("Add Value Facet");
            // A fresh facet per click, so each Add Value Facet modal fills its own object.
            var valueFacet = new SearchTrigger.ValueFacetTrigger();

            var (nodeTypeAndFieldDropdown, nodeTypeAndField) = Mosaik.UI.NodeTypesAndFieldNamesSingleSelectDropdown(null, null);
            nodeTypeAndField.Observe(v =>
            {
                // NodeType and Field are set only when both parts are non-empty; otherwise both
                // are reset to null together.
                if (!string.IsNullOrEmpty(v.Item1) && !string.IsNullOrEmpty(v.Item2))
                {
                    valueFacet.NodeType = v.Item1;
                    valueFacet.Field = v.Item2;
                }
                else
                {
                    valueFacet.NodeType = null;
                    valueFacet.Field = null;
                }
            });

            // The text area splits on either line-break character and drops empty entries, so
            // "a\r\nb" yields ["a","b"].
            addValueFacetModal.Content(
                UI.VStack().Children(
                    UI.Label("Node Type & Field: ").SetContent(nodeTypeAndFieldDropdown),
                    UI.Label("Values").SetContent(UI.TextArea("").SetPlaceholder("One Value per line...").MinHeight(500.px()).MinWidth(500.px()).S()
                        .OnChange((ta, a) => valueFacet.Values = ta.Text.Split(["\n", "\r"], StringSplitOptions.RemoveEmptyEntries))),
                    UI.Button("Add").SetIcon(UIcons.Light.Plus).OnClick((b, a) => 
                    {
                        // Appending fires the observer that copies the list into
                        // search.ValueFacets.
                        valueFacets.Add(valueFacet);
                        addValueFacetModal.Hide();
                    })
                )
            );
            addValueFacetModal.Show();
        });

        var facetDisplayTypeDropdown = Mosaik.UI.EnumDropdown(search.FacetDisplayType, options => search.FacetDisplayType = options);

        var queryTextBox = UI.TextBox("")
            .SetText(search?.Query)
            .OnChange((s, e) => search.Query = s.Text);

        // The controls are built once above and each pivot lambda only places them, so edits
        // persist when switching tabs.
        var modal = UI.Modal("Edit preconfigured Search")
            .Width(90.vw())
            .Height(80.vh())
            .Content(UI.Pivot().S()
                .Pivot("node-type-facets", Mosaik.UI.PivotTitle("Node Type Facets"), 
                    () => UI.Label("Node Type").SetContent(nodeTypes))
                .Pivot("value-facets", Mosaik.UI.PivotTitle("Value Facets"),
                    () => UI.VStack().Children(valueFacetsSelector, addValueFacetBtn))
                .Pivot("show-search-facets", Mosaik.UI.PivotTitle("Show Facets on Search"),
                    () => UI.Label("Facets Type: ").SetContent(facetDisplayTypeDropdown))

                .Pivot("search-query", Mosaik.UI.PivotTitle("Show Results only For Query"),
                    () => UI.Label("Search Query").SetContent(queryTextBox))
                .Pivot("related-facets", Mosaik.UI.PivotTitle("Related Facets"),
                    () => nodeSelector.S()))
            .S();

        modal.SetFooterCommands(UI.Button("Save").SetIcon(UIcons.Light.DiskAlt)
            .OnClick((s, e) =>
            {
                // Closing the modal any other way leaves oldSearch's owner uninformed of the
                // edits.
                onSave(search);
                modal.Hide();
            }));

        modal.Show();
    }
}
