/*
 * Lists the node types that are excluded from the default time facet, read from the facet settings
 * through Search. The list is loaded without awaiting when the view is built. Adding opens a
 * schema node picker with the current exclusions preselected. The chosen names are appended to the
 * server's current list without duplicates and saved, and the same load function then reloads the
 * view and refreshes the app's UI settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Schema;
using Tesserae;
using TNT;

namespace Mosaik.Settings
{
    class SearchTimestampSettings : ISettingsPage
    {
        public string Path => "search-timestamp";

        public string Name => T.t("Excluded from Time");

        public string Title => Name;

        public string Description => T.t("View types that are excluded from the default time facet");

        public UIcons Icon => UIcons.Calendar;


        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);

            return CreateSearchTimestampConfig().AsTask();
        }

        IComponent CreateSearchTimestampConfig()
        {
            ObservableList<SearchableIncludeTimestampOf> excludedFromTimestamp = new ObservableList<SearchableIncludeTimestampOf>(System.Array.Empty<SearchableIncludeTimestampOf>());

            // Reused by ShowAdd as its refresh callback. It fills the list sorted by display name
            // and then calls App.RefreshUISettings.
            async Task load()
            {
                var settings = await Search.GetOnlyFacetSettings();

                excludedFromTimestamp.Clear();
                excludedFromTimestamp.AddRange(settings.ExcludedFromTimestamp.OrderBy(n => NodeRenderer.GetDisplayName(n)).Select(n => new SearchableIncludeTimestampOf(n, false)));
                await App.RefreshUISettings(true, false, false);
            }

            load().FireAndForget();

            return UI.SearchableList(excludedFromTimestamp).S().AfterSearchBox(UI.Button(T.t("Add more")).SetIcon(UIcons.Plus, size: TextSize.Small).OnClick(() => ShowAdd(excludedFromTimestamp, load)));
        }



        void ShowAdd(ObservableList<SearchableIncludeTimestampOf> excludedFromTimestamp, Func<Task> refreshList)
        {
            // The node types currently shown, used to preselect them in the picker.
            var existing = new HashSet<string>(excludedFromTimestamp.Value.Select(f => f.NodeType));

            SchemaSelectors.ShowForNodes(s => existing.Contains(s.Name), T.t("Exclude these node types from time filter"), T.t("Exclude from timestamp"), T.t("Include in Time Facet"), async results =>
            {
                // The settings are fetched again rather than taken from the displayed list, so
                // other facet settings and any newer server exclusions are kept.
                var settings = await Search.GetOnlyFacetSettings();

                // For example, an existing list ["A","B"] with the selection ["B","C"] is saved as
                // ["A","B","C"].
                settings.ExcludedFromTimestamp = settings.ExcludedFromTimestamp.Concat(results.Select(s => s.Name)).Distinct().ToArray();

                await Search.SetFacetSettings(settings);

                await refreshList();
            });
        }


    }
}
