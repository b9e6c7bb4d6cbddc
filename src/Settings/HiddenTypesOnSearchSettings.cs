/*
 * Shows the node types that the normal search leaves out of results by default, and lets an admin
 * add more. The list view and the add dialog share one observable list and one refresh routine.
 * The dialog writes the picked names into the stored facet settings and then calls that refresh,
 * which reloads the list sorted by display name and also reloads the app's UI settings, including
 * advanced ones.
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

    internal class HiddenTypesOnSearchSettings : ISettingsPage
    {
        public string Path => "hidden";

        public string Name => t("Hidden Types");

        public string Title => Name;

        public string Description => t("Add node types to the list here if you don't want your users "
            + "to see specific data types on their search results by default. "
            + "This applies to the normal search, not to customized UIs that use the search service, "
            + "like SearchArea(...) or Neighbors(...).");

        public UIcons Icon => UIcons.Configuration;

        public Task<Tesserae.IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            // The page adds itself to the caller's list of visible pages before building its view.
            visibleSettings.Add(this);

            return CreateHiddenTypesSearch().AsTask();
        }

        private Tesserae.IComponent CreateHiddenTypesSearch()
        {
            ObservableList<SearchableHiddenTypeConfig> hiddenTypes = [];

            async Task refreshList()
            {
                var defaultIgnoreTypes = (await API.Search.GetOnlyFacetSettings()).DefaultIgnoreTypes;

                // Clearing first makes each refresh replace the entries instead of appending to
                // them.
                hiddenTypes.Clear();
                hiddenTypes.AddRange(
                    defaultIgnoreTypes.OrderBy(n => NodeRenderer.GetDisplayName(n))
                    .Select(n => new SearchableHiddenTypeConfig(n, true))
                );

                await Mosaik.App.RefreshUISettings(includeAdvanced: true);
            }

            // The first load is not awaited, so the list shows empty until the settings arrive.
            refreshList().FireAndForget();

            return SearchableList(hiddenTypes).S()
                .AfterSearchBox(
                    Button(t("Add more"))
                    .SetIcon(UIcons.AddCircle)
                    .OnClick(() => ShowAddHiddenTypes(hiddenTypes, refreshList))
                );
        }

        private void ShowAddHiddenTypes(
            ObservableList<SearchableHiddenTypeConfig> hiddenTypes,
            Func<Task> refreshList)
        {
            // Names listed when the dialog opens, which the selector uses to mark types that are
            // already hidden.
            var existing = new System.Collections.Generic.HashSet<string>(
                hiddenTypes.Value.Select(f => f.NodeType));

            SchemaSelectors.ShowForNodes(
                s => existing.Contains(s.Name),
                t("Add to hidden types on search"),
                t("Hidden from default search"),
                t("Not hidden by default"),
                async results =>
                {
                    // Settings are fetched again here so the write starts from the latest stored
                    // values.
                    var facetSettings = await API.Search.GetOnlyFacetSettings();

                    // Merges old and picked names, and Distinct drops repeats: [A, B] plus [B, C]
                    // saves [A, B, C].
                    facetSettings.DefaultIgnoreTypes = facetSettings.DefaultIgnoreTypes.Concat(results.Select(s => s.Name))
                        .Distinct().ToArray();

                    await API.Search.SetFacetSettings(facetSettings);

                    await refreshList();
                });
        }
    }
}
