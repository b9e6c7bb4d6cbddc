/*
 * Lists the node types whose inferenced edges are computed during facet calculation, and lets an
 * admin enable more. The view and the add dialog share one observable list and a refresh routine
 * that reloads it from the search service, sorted by display name. Each chosen type is enabled by
 * its own service call, and the UI settings are not reloaded afterwards.
 */
namespace Mosaik.Settings
{
    using Mosaik.API;
    using Mosaik.ClientUtilities;
    using Mosaik.Schema;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Tesserae;
    using static Tesserae.UI;
    using static TNT.T;

    internal sealed class InferencingForFacetsSettings : ISettingsPage
    {
        public string Path => "inferencing-for-facets";

        public string Name => "Inferencing for Facets";

        public string Title => Name;

        public string Description => "View and manage inferencing settings to be used during facets calculation";

        public UIcons Icon => UIcons.Dashboards;

        public async Task<Tesserae.IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);

            ObservableList<SearchableInferencedFacetConfig> configuredNodeTypes = [];

            async Task refreshList()
            {
                var nodeTypes = await API.Search.GetNodeTypesEnabledForInferencingForFacets();

                configuredNodeTypes.Clear();
                configuredNodeTypes.AddRange(
                    nodeTypes.OrderBy(n => NodeRenderer.GetDisplayName(n))
                    .Select(n => new SearchableInferencedFacetConfig(n, true))
                );
            }

            // Not awaited, so the view is returned before the list has loaded.
            refreshList().FireAndForget();

            return SearchableList(configuredNodeTypes).S()
                .AfterSearchBox(
                    Button(t("Add more"))
                    .SetIcon(UIcons.AddCircle)
                    .OnClick(() => ShowAdd(configuredNodeTypes, refreshList))
                );
        }

        private void ShowAdd(
            ObservableList<SearchableInferencedFacetConfig> configuredNodeTypes,
            Func<Task> refreshList)
        {
            // Names already enabled when the dialog opens, which the selector uses to tell
            // configured types from the rest.
            var existing = new System.Collections.Generic.HashSet<string>(
                configuredNodeTypes.Value.Select(f => f.NodeType));

            SchemaSelectors.ShowForNodes(
                s => existing.Contains(s.Name),
                t("Compute inferenced edges for facets for these node types"),
                t("Compute for facets"),
                t("Do not compute for facets"),
                async results =>
                {
                    // Types are enabled one call at a time, in selection order. If a call throws,
                    // the types after it are not enabled and the refresh is skipped.
                    foreach (var s in results)
                    {
                        await API.Search.EnableInferencingForFacetsForNodeType(s.Name);
                    }

                    // Reloads so the list shows what the server now holds.
                    await refreshList();
                });
        }
    }
}
