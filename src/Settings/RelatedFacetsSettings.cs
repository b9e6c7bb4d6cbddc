/*
 * Builds a settings page that lists the node types used as related facets and lets the user add
 * more. The list is filled asynchronously from the server's facet settings and sorted by display
 * name. Adding types writes the merged array back to the server, then reloads the list through the
 * same refresh routine, which also refreshes the app's UI settings.
 */
using Mosaik.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using TNT;

namespace Mosaik.Settings
{
	///<summary>Add node types here if you would like them to appear as facets of the search results. This type of facets are computed from the relationships of the search results on the graph.</summary>
	class RelatedFacetsSettings : ISettingsPage
	{
		public string Path => "related-facets";
		public string Name => "Related Facets".t();
		public string Title => Name;

		public string Description => 
			("Add node types here if you would like them to appear as facets of the search results. "+
			"This type of facets are computed from the relationships of the search results on the graph.").t();

		public UIcons Icon => UIcons.NodeTree;

		public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
		{
			visibleSettings.Add(this);

			return CreateRelatedFacetsConfig().AsTask();
		}

		public static IComponent CreateRelatedFacetsConfig()
		{
			var relatedFacets = new ObservableList<SearchableRelatedFacetConfig>();
			// Starts the first load without awaiting it, so the list renders empty and fills in
			// once the server answers.
			refreshList().FireAndForget();

			async Task refreshList()
			{
				var fc = await Mosaik.API.Search.GetOnlyFacetSettings();

				// Clearing first makes every reload a full replacement, so no entry shows twice.
				relatedFacets.Clear();
				relatedFacets.AddRange(fc.DefaultRelatedFacets
					.OrderBy(n=>NodeRenderer.GetDisplayName(n))
					.Select(n => new SearchableRelatedFacetConfig(n, true)));

				await App.RefreshUISettings();
			}

			return UI.SearchableList(relatedFacets).S()
				.AfterSearchBox(UI.Button("Add more".t()).SetIcon(UIcons.Plus).OnClick(() => ShowAddRelatedFacets(relatedFacets, refreshList)));
		}

		static void ShowAddRelatedFacets(ObservableList<SearchableRelatedFacetConfig> relatedFacets, Func<Task> refreshList)
		{
			// Snapshot of the node types already listed, which the selector uses as its test for
			// each schema node.
			var existing = new HashSet<string>(relatedFacets.Value.Select(f => f.NodeType));

			SchemaSelectors.ShowForNodes(s => existing.Contains(s.Name), "Add to related facets".t(), "Emit Facet".t(), "No facet".t(), async results =>
			{
				// Settings are fetched again so the merge starts from the server's current array.
				// Distinct drops repeats: for example, [A,B] plus a selection of [B,C] becomes
				// [A,B,C].
				var fc = await Mosaik.API.Search.GetOnlyFacetSettings();
				fc.DefaultRelatedFacets = fc.DefaultRelatedFacets.Concat(results.Select(s => s.Name)).Distinct().ToArray();
				await Mosaik.API.Search.SetFacetSettings(fc);
				await refreshList();
			});
		}
	}
}
