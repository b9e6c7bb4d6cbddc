/*
 * A settings page for facet indexes that lists every ValueOrdered and NoFacet index, optionally
 * limited to one node type, and opens a dialog to create indexes on further fields. An observable
 * list of SearchableValueFacetConfig items is filled by refreshIndexList from the indexes API.
 * Each item gets a callback that reruns the refresh, and the add dialog refreshes the list after
 * creating its indexes. The dialog builds "NodeType.FieldName" keys from the current list to tell
 * which fields already have an index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Schema;
using Tesserae;
using TNT;

namespace Mosaik.Settings;

using UI = Tesserae.UI;

class PropertyFacetsSettings : ISettingsPage
{
  public string Path => "property-facets";
  public string Name => T.t("Property Facets");
  public string Title => Name;
  public string Description => T.t(@"Property facets are used by users for filtering the search results. They should be used for fields where there are only a few possible values, and will not enable searching on the text content, only filtering by it. They can also be useful to speed up queries where you would like to filter with a .Where(""FieldName"", f => f.StartsWith(""Value"")) clause on these fields. If you want to index a field but not have it visible on users' search, set the index on the field to [No Facet].");
  public UIcons Icon => UIcons.Spellcheck;

  public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
  {
    visibleSettings.Add(this);
    return CreatePropertyFacetsConfig().AsTask();
  }

  /// <summary>
  /// A null or empty nodeType shows indexes for all node types. Otherwise only that type's indexes
  /// are listed, and the add dialog is narrowed to it too.
  /// </summary>
  public static IComponent CreatePropertyFacetsConfig(string nodeType = null)
  {
    ObservableList<SearchableValueFacetConfig> indexesWithSearch = new([]);
    Button addMore = UI.Button(T.t("Add more"))
      .SetIcon(UIcons.Plus, "", TextSize.Small, UIconsWeight.Regular);
    IndexInfo[] indexes = null;
    refreshIndexList().FireAndForget();

    return UI.SearchableList(indexesWithSearch).S()
      .AfterSearchBox(addMore.OnClick(() => ShowAddNewValueFacetIndex(indexesWithSearch, refreshIndexList, nodeType)));

    async Task refreshIndexList()
    {
      var valueOrderedIndexes = await API.Indexes.OfType(IndexTypes.ValueOrdered);
      var noFacetIndexes = await API.Indexes.OfType(IndexTypes.NoFacet);

      // LINQ's OrderBy below is stable, so within one display name the NoFacet indexes stay ahead
      // of the ValueOrdered ones.
      indexes = noFacetIndexes.Concat(valueOrderedIndexes).ToArray();
      indexesWithSearch.Clear();

      if (!string.IsNullOrEmpty(nodeType))
        indexes = [..indexes.Where(i => i.NodeType == nodeType)];

      indexesWithSearch.AddRange(
        indexes
          .OrderBy(n => NodeRenderer.GetDisplayName(n.NodeType))
          .Select(i => new SearchableValueFacetConfig(i, () => refreshIndexList().FireAndForget()))
      );
    }
  }

  static void ShowAddNewValueFacetIndex(ObservableList<SearchableValueFacetConfig> indexesWithSearch, Func<Task> refreshIndexList, string nodeType)
  {
    // The set reflects the list as it is when the dialog opens, and it is empty if the first load
    // has not finished. A key looks like "Person.Name".
    HashSet<string> existing = [..
      indexesWithSearch.Value.Select(i => i.IndexInfo.NodeType + "." + i.IndexInfo.FieldName)
    ];

    // The predicate is true for a field whose type is not indexable, or that already has an index
    // in the list, or that belongs to another schema when nodeType is set.
    SchemaSelectors.ShowForNodeFields(
      predicate: (s, f) => !(isIndexableType(f.Type) && !existing.Contains(s.Name + "." + f.Name)) ||
        (!string.IsNullOrEmpty(nodeType) && s.Name != nodeType),
      string.IsNullOrEmpty(nodeType) ? T.t("Configure facet index for other node types") : T.t($"Configure facet index for other fields of {nodeType}"),
      "Emit Facet",
      "No Facet",
      final: async results =>
      {
        ProgressModal progressModal = UI.ProgressModal().Title(T.t("Creating facet indexes...")).Show();
        // Indexes are created one at a time, each awaited in turn. For three fields, the progress
        // shows 0, 1 and then 2 of 3 before each creation.
        for (int i = 0; i < results.Length; i++)
        {
          (SchemaDefinition schema, FieldDefinition field) = results[i];
          progressModal.Message(T.t($"Configuring: {NodeRenderer.GetDisplayName(schema.Name)} > {field.Name}")).Progress(i, results.Length);
          // For example, a "string" field gets a ValueOrdered index, while an "int" field gets a
          // NoFacet index.
          if (field.Type is "string" or "bool" or "Language")
          {
            // The default settings are fetched again for each field, so each FieldName is added to
            // its own holder.
            SettingsHolder settingsTextIndex = await API.Indexes.DefaultSettingsForType(IndexTypes.ValueOrdered);
            settingsTextIndex.AddProperty("FieldName", field.Name, "string");
            await API.Indexes.CreateIndex(IndexTypes.ValueOrdered, schema.Name, settingsTextIndex);
          }
          else
          {
            SettingsHolder settings = await API.Indexes.DefaultSettingsForType(IndexTypes.NoFacet);
            settings.AddProperty("FieldName", field.Name, "string");
            await API.Indexes.CreateIndex(IndexTypes.NoFacet, schema.Name, settings);
          }
        }
        progressModal.Hide();
        // The list is refreshed after the modal closes, so the new indexes appear in the list.
        await refreshIndexList();
      }
    );
  }

  /// <summary>
  /// Type names are matched exactly, so any name not listed, such as "DateTime", yields false.
  /// </summary>
  static bool isIndexableType(string fieldType) => fieldType switch
  {
    "string" => true,
    "byte" or "sbyte" => true,
    "int" or "uint" => true,
    "long" or "ulong" => true,
    "float" => true,
    "double" => true,
    "bool" => true,
    "Language" => true,
    "decimal" => true,
    _ => false
  };
}
