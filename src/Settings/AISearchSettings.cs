/*
 * Builds a settings page that lists the MiniLM search indexes and lets the user add more on string
 * fields. CreateAISearchConfig owns an observable list that its local Refresh function refills
 * after reloading schemas and fetching indexes of that type; the searchable list view renders it,
 * and every row gets a callback that reruns Refresh. The Add more button opens a field picker
 * through ShowAddNewMiniLMIndex, which creates one index per chosen field and then calls the same
 * Refresh. A non-empty node type narrows both the list and the picker to that type.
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
    class AISearchSettings : ISettingsPage
    {
        public string Path => "ai-search";
        public string Name => t("AI Search");
        public string Title => Name;
        public string Description => t("You can configure here indexes to enable AI search on the text content of different fields of this type. To perform search queries (i.e. in a custom endpoint, shell) but hide it from end-user's search results, set the index on the field to [Non-Searchable]. You can use the boost factor setting to increase the ranking of a given result that matches the field (for example, you might want to boost the Title field as it is relevant to the user searching for the data).");
        public UIcons Icon => UIcons.Settings;
        /// <summary>
        /// Adds this page to the visible settings and wraps the already built component in a
        /// completed task; path is not read.
        /// </summary>
        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);
            return CreateAISearchConfig().AsTask();
        }

        /// <summary>
        /// A null or empty nodeType shows indexes of every node type; otherwise only indexes whose
        /// NodeType matches it exactly are kept.
        /// </summary>
        public static IComponent CreateAISearchConfig(string nodeType = null)
        {
            var indexesWithSearch = new ObservableList<SearchableMiniLMIndexConfig>();
            ReadOnlyArray<IndexInfo> indexes = null;

            // Schemas are reloaded before indexes are fetched, and the list is cleared only after
            // both awaits, so the old rows stay on screen while loading.
            async Task Refresh() {
                await SchemaManager.RefreshSchemasAsync();

                indexes = await Indexes.OfType(IndexTypes.MiniLMSearch);
                
                indexesWithSearch.Clear();
                if(!String.IsNullOrEmpty(nodeType)) {
                    indexes = indexes.Where(i => i.NodeType == nodeType).ToArray();
                }
                // Rows are sorted by the node type's display name; each row's refresh callback
                // reruns this same function without awaiting it.
                indexesWithSearch.AddRange(indexes.OrderBy(n => NodeRenderer.GetDisplayName(n.NodeType)).Select(i => new SearchableMiniLMIndexConfig(i, refresh: () => Refresh().FireAndForget()))); 
            }

            // Started without awaiting, so the component is returned with an empty list that fills
            // once the fetch completes.
            Refresh().FireAndForget();


            return UI.SearchableList(indexesWithSearch).S()
                .AfterSearchBox(
                    UI.Button(t("Add more")).SetIcon(UIcons.Add).OnClick(() => {
                        ShowAddNewMiniLMIndex(indexesWithSearch, Refresh, nodeType);
                    })
                );
        }

        private static void ShowAddNewMiniLMIndex(ObservableList<SearchableMiniLMIndexConfig> indexesWithSearch, Func<Task> refreshIndexList, string nodeType)
        {

            // Keys have the form NodeType.FieldName, so node type Article with field Title gives
            // Article.Title, the same key findFilter builds from schema and field names.
            var existing = new HashSet<string>(indexesWithSearch.Value.Select(i => 
                i.IndexInfo.NodeType + "." + i.IndexInfo.FieldName
            ));

            // The filter is true for non-string fields, for fields whose key is already in
            // existing, and, when nodeType is set, for fields of any other node type.
            SchemaSelectors.ShowForNodeFields(
                findFilter: (s, f) => f.Type != "string" || existing.Contains(s.Name + "." + f.Name) || (!String.IsNullOrEmpty(nodeType) && s.Name != nodeType),
                message: String.IsNullOrEmpty(nodeType) ?
                    t("Configure AI search for other node types") : t($"Configure AI search for other fields of {nodeType}"),
                yesMessage: t("Searchable"),
                noMessage:  t("Not Searchable"),
                result: async (results) =>
                {
                    var progress = UI.ProgressModal()
                        .Title(t("Creating AI search indexes..."))
                        .Show();


                    // With three selected fields the modal shows 0, 1 and 2 of 3, each set before
                    // that field's index is created; fields are handled one at a time.
                    for (int i = 0; i < results.Length; i++)
                    {
                        var (nt, field) = results[i];

                        progress.Message(t($"Configuring: {NodeRenderer.GetDisplayName(nt.Name)} > {field.Name}"))
                            .Progress(i, results.Length);

                        // Default settings are fetched inside the loop, once per field, and given
                        // that field's name as a string FieldName property.
                        var settings = await Indexes.DefaultSettingsForType(IndexTypes.MiniLMSearch);
                        settings.AddProperty("FieldName", field.Name, "string");

                        await Indexes.CreateIndex(IndexTypes.MiniLMSearch, nt.Name, settings);
                    }


                    progress.Hide();
                    // Runs after the modal is hidden, so the list reloads and shows the new
                    // indexes.
                    await refreshIndexList();
                }
            );
        }
    }
}
