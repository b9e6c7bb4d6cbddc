/*
 * Builds a settings page that lists the node types whose views are saved to users' history, backed
 * by the SaveViewsOf array of the facet settings. The list loads asynchronously, sorted by display
 * name. Each addition is merged into the server array and saved, then the list and the app's UI
 * settings are reloaded.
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
	class SearchHistorySettings : ISettingsPage
	{
		public string Path => "search-history";
		public string Name => "Search History".t();
		public string Title => Name;

		public string Description => "Add node types here that you would like to see on your users' [Timeline] view.".t();

		public UIcons Icon => UIcons.History;

		public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
		{
			visibleSettings.Add(this);

			return CreateSearchHistoryConfig().AsTask();
		}

		IComponent CreateSearchHistoryConfig()
		{
			var saveViewsOf = new ObservableList<SearchableSaveViewsOf>();
			// Fire-and-forget initial load, so the list stays empty until the server replies.
			refreshList().FireAndForget();

			async Task refreshList()
			{
				var fc = await Mosaik.API.Search.GetOnlyFacetSettings();

				saveViewsOf.Clear();
				saveViewsOf.AddRange(fc.SaveViewsOf
					.OrderBy(n=>NodeRenderer.GetDisplayName(n)).Select(n => new SearchableSaveViewsOf(n, true)));

				await App.RefreshUISettings();
			}

			return UI.SearchableList(saveViewsOf).S()
				.AfterSearchBox(UI.Button("Add more".t()).SetIcon(UIcons.Plus).OnClick(() => ShowAddSaveViewsOf(saveViewsOf, refreshList)));
		}

		void ShowAddSaveViewsOf(ObservableList<SearchableSaveViewsOf> saveViewsOf, Func<Task> refreshList)
		{
			// Names already listed, used by the selector's predicate for each schema node.
			var existing = new HashSet<string>(saveViewsOf.Value.Select(f => f.NodeType));

			SchemaSelectors.ShowForNodes(s => existing.Contains(s.Name), "Save views of these node types".t(),"Save views to user history".t(), "Do not save views".t(), async results =>
			{
				var fc = await Mosaik.API.Search.GetOnlyFacetSettings();
				// Merges the selection into the freshly fetched array, and Distinct removes
				// repeats, so re-adding a listed type leaves the array unchanged.
				fc.SaveViewsOf = fc.SaveViewsOf.Concat(results.Select(s => s.Name)).Distinct().ToArray();
				await Mosaik.API.Search.SetFacetSettings(fc);
				await refreshList();
			});
		}
	}
}
