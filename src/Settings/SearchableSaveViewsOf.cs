/*
 * Builds one searchable settings row with a node type's icon and display name beside a button that
 * adds the type to, or removes it from, the SaveViewsOf list in the search facet settings. The
 * button lives in a deferred component that reads _currentValue each time it is refreshed.
 * EnableAsync and DisableAsync follow the same order: fetch the settings, change the list, save
 * it, reload the app's UI settings, set the flag, then refresh the button. IsMatch lets a settings
 * search filter rows by a case-insensitive substring.
 */
using System.Threading.Tasks;
using static TNT.T;
using Tesserae;
using static Mosaik.Helpers.JS;
using System.Linq;

namespace Mosaik.Settings;

class SearchableSaveViewsOf : ISearchableItem, IComponent
{
    readonly string _displayName;
    /// <summary>
    /// Read by the deferred button builder on each refresh, and changed only after every awaited
    /// save and reload has completed.
    /// </summary>
    bool _currentValue;
    readonly IDefer _status;
    readonly IComponent _container;

    public string NodeType {get;}

    public SearchableSaveViewsOf(string nodeType, bool currentValue)
    {
        NodeType = nodeType;
        var style = NodeRenderer.GetStyle(NodeType);

        _displayName = style.DisplayName;
        _currentValue = currentValue;
        // Shows the button for the current state, and clicking it calls the opposite action, so a
        // disabled type offers enabling and the reverse.
        _status = UI.Defer(async () => {
            if (_currentValue == false)
            {
                return UI.Button(t("Do not save views"))
                    .NoWrap()
                    .NoMargin()
                    .TextLeft()
                    .MinWidth(UI.px(160))
                    .Tooltip(t("Click to enable"))
                    .SetIcon(Tesserae.UIcons.AngleSmallRight, size: TextSize.Small)
                    .OnClick(() => EnableAsync().FireAndForget());
            }
            
            return UI.Button(t("Save views to History"))
                .NoWrap()
                .NoMargin()
                .TextLeft()
                .MinWidth(UI.px(160))
                .Tooltip(t("Click to disable"))
                .SetIcon(Tesserae.UIcons.CheckCircle, "var(--tss-primary-background-color)", size: TextSize.Small)
                .OnClick(() => DisableAsync().FireAndForget());            
        });

        _container = UI.HStack()
            .NoWrap()
            .AlignItemsCenter()
            .PL(8)
            .WS()
            .Children(
                UI.HStack()
                    .NoWrap()
                    .AlignItemsCenter()
                    .MinWidth(UI.percent(50))
                    .Children(
                        UI.Icon(FontAwesome.AppendStyle(style.Icon), style.Color)
                            .PR(8),
                        UI.TextBlock(style.DisplayName)
                            .Title(style.NodeType)
                            .PR(8)

                    ),                        
                _status
            );
    }

    async Task EnableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        // Distinct keeps the list free of duplicates when the type is already present, e.g.
        // ["A","B"] plus "B" stays ["A","B"].
        currentSetttings.SaveViewsOf = currentSetttings.SaveViewsOf
            .Concat(new [] {NodeType})
            .Distinct()
            .ToArray();

        await API.Search.SetFacetSettings(currentSetttings);
        // If any awaited call throws, the flag and button are left unchanged, so the row keeps
        // showing the previous state.
        await App.RefreshUISettings(true, false, false);

        _currentValue = true;
        _status.Refresh();
    }

    async Task DisableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        // Except removes every copy of NodeType from the list, e.g. ["A","B"] minus "B" gives
        // ["A"].
        currentSetttings.SaveViewsOf = currentSetttings.SaveViewsOf
            .Except(new [] {NodeType})
            .Distinct()
            .ToArray();

        await API.Search.SetFacetSettings(currentSetttings);
        await App.RefreshUISettings(true, false, false);
        _currentValue = false;
        _status.Refresh();
    }

    public bool IsMatch(string searchTerm)
    {
        // Both sides are lowered so matching ignores case; an empty term matches every row because
        // Contains("") is true.
        var lower = searchTerm.ToLower();

        return NodeType.ToLower().Contains(lower) || 
               _displayName.ToLower().Contains(lower);               
    }

    public IComponent Render() => _container;

    /// <summary>
    /// The explicit interface version hands back the DOM element of the same container that Render
    /// returns.
    /// </summary>
    H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
}
