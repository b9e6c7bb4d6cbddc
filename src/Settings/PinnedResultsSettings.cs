/*
 * A settings page that lists pinned search results, each pairing a search term with a target node,
 * and lets the user delete them. CreateView registers the page and returns a deferred view bound
 * to an observable list. An async load fetches the pinned results, sorts them by lowercased search
 * term and replaces the list's contents, which the deferred view then renders. Deleting calls the
 * server and then reloads the whole list. Each row is a SearchablePinned item whose component is
 * built once in its constructor and filtered by a case-insensitive substring match on the search
 * term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Components;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Tesserae;
using TNT;
using UID;

namespace Mosaik.Settings;

using UI = Tesserae.UI;

class PinnedResultsSettings : ISettingsPage
{
  public string Path => "pinned-results";
  public string Name => T.t("Pinned Results");
  public string Title => Name;
  public string Description => T.t("Pin specific results to the top of searches");
  public UIcons Icon => UIcons.ThumbTack;

  ObservableList<Node> _pinnedNodes;
  bool _loaded;

  public async Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
  {
    visibleSettings.Add(this);
    return CreateDeferedArea();
  }

  IComponent CreateDeferedArea()
  {
    // The list is created empty before loading starts, so the deferred view has a value to render
    // from the start; it shows the loading message until the first load has filled it.
    _pinnedNodes = new ObservableList<Node>([]);
    // Resetting the flag here means each newly created view shows the loading message until its
    // own load has finished.
    _loaded = false;
    LoadPinnedAsync().FireAndForget();
    return UI.Defer(_pinnedNodes, (IReadOnlyList<Node> pinnedNodes) => UI.If(
      !_loaded,
      () => Mosaik.UI.CenteredCardWithBackground(UI.TextBlock(T.t("Loading..."))),
      () => UI.SearchableList(pinnedNodes.Select(sr => new SearchablePinned(sr, () => DeletePinnedAsync(sr))).ToArray())
    ).AsTask());
  }

  async Task LoadPinnedAsync()
  {
    Results pinned = await Search.GetPinnedResults();

    // The flag is set before the list is changed, so when those list changes re-render the
    // deferred view, the condition already picks the list branch.
    _loaded = true;
    _pinnedNodes.Clear();
    // The lowercased key makes the order case-insensitive, so "beta" and "Alpha" come out as
    // "Alpha", "beta".
    _pinnedNodes.AddRange(pinned.Nodes.OrderBy(n => n.GetString("SearchTerm").ToLower()));
  }

  async Task DeletePinnedAsync(Node node)
  {
    await Search.DeletePinnedResult(node.UID);
    // The list is reloaded from the server rather than edited in place, so it shows what the
    // server holds after the delete.
    await LoadPinnedAsync();
  }

  class SearchablePinned : ISearchableItem
  {
    UID128 _targetUID;
    string _searchTerm;
    IComponent _rendered;

    public SearchablePinned(Node pinnedNode, Func<Task> delete)
    {
      _searchTerm = pinnedNode.GetString("SearchTerm");
      _targetUID = pinnedNode.GetUID128("Target");

      _rendered = UI.HStack().W(99.percent()).AlignItemsCenter().Children(

        UI.Button("")
          .SetIcon(UIcons.Trash, "var(--tss-danger-background-color)", TextSize.Small, UIconsWeight.Regular)
          .OnClickSpinWhile(delete)
          .NoPadding()
          .Tooltip(T.t("Delete this pinned result")),

          UI.TextBlock(_searchTerm)
            .SemiBold()
            .MinWidth(100.px())
            .Tooltip(T.t("Search term that will match to this pinned result")),

          UI.Icon(UIcons.ArrowNarrowLeft)
            .PL(8)
            .PR(8),

          UI.Defer(async () =>
          {
            // The target's style and label are fetched inside this deferred area, so the delete
            // button and search term can appear before these calls finish.
            INodeStyle nodeStyle = await NodeRenderer.GetNodeStyleAsync(_targetUID);
            var label = await Aggregated.GetNodeLabelAsync(_targetUID, nodeStyle.LabelField, false);

            return UI.Button(label)
              .TextLeft()
              .Ellipsis()
              .SetIcon(FontAwesome.AppendStyle(nodeStyle.Icon))
              .WS()
              .OnClick(() => NodePreview.For(_targetUID));
          })
          .Grow()
          .W(10.px())
      );
    }

    /// <summary>
    /// For example, the term "Invoice" matches a search for "VOI".
    /// </summary>
    public bool IsMatch(string searchTerm) => _searchTerm.ToLower().Contains(searchTerm.ToLower());

    public IComponent Render() => _rendered;
  }
}
