/*
 * Builds the settings page for full text indexes: it lists existing ones and adds new ones on
 * chosen string fields. CreateFullTextSearchConfig keeps an observable list that its local Refresh
 * function refills from the indexes of the FullText type; the searchable list renders it and each
 * row can trigger Refresh again. The Add more button passes that list and Refresh to
 * ShowAddNewFullTextSearch, which collects the already indexed fields, opens a field picker,
 * creates an index per chosen field and finally refreshes. A non-empty nodeType confines both the
 * list and the picker to that node type.
 */
using H5;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Mosaik.API;
using Mosaik.Schema;
using Tesserae;
using static TNT.T;

namespace Mosaik.Settings
{
    class FullTextSearchSettings : ISettingsPage
    {
        public string Path => "config";
        public string Name => t("Full Text Search");
        public string Title => Name;
        public string Description => t("You can configure here indexes to enable search on the text content of different fields of this type. To perform search queries (i.e. in a custom endpoint, shell) but hide it from end-user's search results, set the index on the field to [Non-Searchable]. You can use the boost factor setting to increase the ranking of a given result that matches the field (for example, you might want to boost the Title field as it is relevant to the user searching for the data).");
        public UIcons Icon => UIcons.Settings;
        /// <summary>
        /// Adds this page to the visible settings and returns the component in a completed task;
        /// path is ignored.
        /// </summary>
        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);
            return CreateFullTextSearchConfig().AsTask();
        }

        /// <summary>
        /// With nodeType null or empty the list covers indexes of all node types; otherwise only
        /// those whose NodeType equals it.
        /// </summary>
        public static IComponent CreateFullTextSearchConfig(string nodeType = null)
        {
            var indexesWithSearch = new ObservableList<SearchableFullTextIndexConfig>();
            ReadOnlyArray<IndexInfo> indexes = null;

            // The list is cleared only after the fetch finishes, so existing rows stay visible
            // until new data arrives.
            async Task Refresh() {
                indexes = await Indexes.OfType(IndexTypes.FullText);

                indexesWithSearch.Clear();
                if(!String.IsNullOrEmpty(nodeType)) {
                    indexes = indexes.Where(i => i.NodeType == nodeType).ToArray();
                }
                // Rows are ordered by display name of the node type; each row receives a callback
                // that reruns this function without awaiting it.
                indexesWithSearch.AddRange(indexes.OrderBy(n => NodeRenderer.GetDisplayName(n.NodeType)).Select(i => new SearchableFullTextIndexConfig(i, refresh: () => Refresh().FireAndForget()))); 
            }

            // Not awaited: the view is returned at once and fills when the first fetch completes.
            Refresh().FireAndForget();


            return UI.SearchableList(indexesWithSearch).S()
                .AfterSearchBox(
                    UI.Button(t("Add more")).SetIcon(UIcons.Add).OnClick(() => {
                        ShowAddNewFullTextSearch(indexesWithSearch, Refresh, nodeType);
                    })
                );
        }

        private static void ShowAddNewFullTextSearch(ObservableList<SearchableFullTextIndexConfig> indexesWithSearch, Func<Task> refreshIndexList, string nodeType)
        {

            // Each key is NodeType.FieldName, e.g. node type Article and field Title give
            // Article.Title, matching the key findFilter builds.
            var existing = new HashSet<string>(indexesWithSearch.Value.Select(i => 
                i.IndexInfo.NodeType + "." + i.IndexInfo.FieldName
            ));

            // The filter is true for fields that are not strings, fields already in existing, and,
            // when nodeType is given, fields of other node types.
            SchemaSelectors.ShowForNodeFields(
                findFilter: (s, f) => f.Type != "string" || existing.Contains(s.Name + "." + f.Name) || (!String.IsNullOrEmpty(nodeType) && s.Name != nodeType),
                message: String.IsNullOrEmpty(nodeType) ?
                    t("Configure search for other node types") : t($"Configure search for other fields of {nodeType}"),
                yesMessage: t("Searchable"),
                noMessage:  t("Not Searchable"),
                result: async (results) =>
                {
                    var progress = UI.ProgressModal()
                        .Title(t("Creating search indexes..."))
                        .Show();


                    // Indexes are created in order; an exception from one field ends the loop, so
                    // the fields after it get no index.
                    try
                    {
                        // For two selected fields the modal shows 0 of 2, then 1 of 2, each set
                        // before that field's index is created.
                        for (int i = 0; i < results.Length; i++)
                        {
                            var (nt, field) = results[i];

                            progress.Message(t($"Configuring: {NodeRenderer.GetDisplayName(nt.Name)} > {field.Name}"))
                                .Progress(i, results.Length);

                            // Fetched once per field inside the loop, then given that field's name
                            // as a string FieldName property.
                            var settings = await Indexes.DefaultSettingsForType(IndexTypes.FullText);
                            settings.AddProperty("FieldName", field.Name, "string");

                            await Indexes.CreateIndex(IndexTypes.FullText, nt.Name, settings);
                        }
                    }
                    finally
                    {
                        // Also when a CreateIndex throws, the modal is hidden and the list shows the
                        // indexes created so far.
                        progress.Hide();
                        await refreshIndexList();
                    }
                }
            );
        }
    }
}
