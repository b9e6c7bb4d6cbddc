/*
 * Builds a settings row for one index, showing the node type's style and the indexed field name. A
 * deferred status reads the index's ProducesFacets setting from the server on each refresh and
 * shows a toggle button, or an error text when the value can't be read. The toggle writes the
 * changed setting back and refreshes the status. A settings button opens an IndexEditor and a
 * trash button deletes the index after confirmation; both use the refresh callback supplied by the
 * owner. IsMatch searches the node type, field name, display name and index type.
 */
using System.Threading.Tasks;
using static TNT.T;
using Tesserae;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using System;

namespace Mosaik.Settings;

class SearchableValueFacetConfig : ISearchableItem
{
    /// <summary>
    /// Key of the index setting whose value is stored as the string "true" or "false".
    /// </summary>
    const string _producesFacets = "ProducesFacets";

    readonly IndexInfo indexInfo;
    /// <summary>
    /// Given by the owner; invoked after a removal and passed to the IndexEditor modal.
    /// </summary>
    readonly Action _refresh;
    readonly string _displayName;
    readonly IDefer _status;
    readonly IComponent _container;

    public IndexInfo IndexInfo => indexInfo;

    public SearchableValueFacetConfig(IndexInfo indexInfo, Action refresh)
    {
        this.indexInfo = indexInfo;
        _refresh = refresh;
        _displayName = NodeRenderer.GetDisplayName(indexInfo.NodeType);
        var style = NodeRenderer.GetStyle(indexInfo.NodeType);

        // Fetches the settings again on every refresh so the button reflects what the server
        // holds, and hands that same holder to EnableIndex or DisableIndex to change and save.
        _status = UI.Defer(async () => {
            var settings = await API.Indexes.GetSettings(indexInfo.NodeType, indexInfo.IndexUID);

            // A missing key or a value that isn't a bool string, such as "yes", falls through to
            // the error text; a null value becomes "" so TryParse fails rather than throws.
            if (settings.TryGet(_producesFacets, out var setting) && 
                bool.TryParse(setting.Value ?? "", out var enabled))
            {
                return enabled ?
                    UI.Button(t("Emit Facet"))
                        .NoMargin()
                        .TextLeft()
                        .MinWidth(UI.px(120))
                        .Tooltip(t("Click to disable"))
                        .SetIcon(Tesserae.UIcons.CheckCircle, "var(--tss-primary-background-color)", size: TextSize.Small)
                        .OnClick(() => DisableIndex(settings).FireAndForget()) :
                    UI.Button(t("No Facet"))
                        .NoMargin()
                        .TextLeft()
                        .MinWidth(UI.px(120))
                        .Tooltip(t("Click to enable"))
                        .SetIcon(Tesserae.UIcons.AngleSmallRight, size: TextSize.Small)
                        .OnClick(() => EnableIndex(settings).FireAndForget());
            }

            return UI.TextBlock(t("Error reading ProducesFacets"))
                .Danger();
        });

        _container = UI.HStack()
            .PL(8)
            .WS()
            .AlignItemsCenter()
            .Children(
                UI.HStack()
                    .Children(
                        UI.Icon(FontAwesome.AppendStyle(style.Icon), style.Color)
                            .PR(8),
                        UI.TextBlock(style.DisplayName)
                            .Title(style.NodeType)
                            .PR(8),
                        UI.Icon(Tesserae.UIcons.AngleRight)
                            .PR(8)
                            .XSmall(),
                        UI.TextBlock(indexInfo.FieldName)
                            .Ellipsis()
                    )
                    .Grow()
                    .AlignItemsCenter()
                    .MinWidth(UI.px(200)),

                _status,

                UI.Button("")
                    .SetIcon(Tesserae.UIcons.Settings, size: TextSize.Small)
                    .OnClick(() => EditIndex().FireAndForget())
                    .Tooltip(t($"Advanced settings for index of {_displayName} > {indexInfo.FieldName}")),
                UI.Button("")
                    .SetIcon(Tesserae.UIcons.Trash, color: "var(--tss-danger-background-color)", size: TextSize.Small)
                    .OnClick(() => RemoveIndex().FireAndForget())
                    .Tooltip(t($"Remove facet index of {_displayName} > {indexInfo.FieldName}"))
            );
    }

    /// <summary>
    /// Nothing is deleted unless the dialog answers Ok; cancelling leaves the row as it is.
    /// </summary>
    async Task RemoveIndex()
    {
        var resp = await UI.Dialog(UI.TextBlock(t($"Are you sure you want to remove the index for {_displayName} > {IndexInfo.FieldName}?")))
            .OkCancelAsync(b => b.Danger().SetText(t("Remove Index")).SetIcon(UIcons.Trash, size: TextSize.Small));

        if (resp == Tesserae.Dialog.Response.Ok)
        {
            await API.Indexes.DeleteIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
            UI.Toast().Success(t("Index removed"));

            // The row itself isn't updated here; the list only changes through the owner's
            // callback.
            _refresh();
        }
    }

    async Task EnableIndex(SettingsHolder settings)
    {
        // Writes the key with type "bool" into the fetched holder, saves it, and only then
        // refreshes the status, which re-reads the stored value.
        settings.AddProperty(_producesFacets, "true", "bool");
        await API.Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, settings);
        _status.Refresh();
    }

    async Task DisableIndex(SettingsHolder settings)
    {
        // Same steps as enabling, with the value "false".
        settings.AddProperty(_producesFacets, "false", "bool");
        await API.Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, settings);
        _status.Refresh();
    }    

    async Task EditIndex()
    {
        // Loads fresh settings instead of reusing the holder captured by the status button, so the
        // editor starts from the stored state.
        var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);

        new IndexEditor(IndexInfo.Type, IndexInfo, settings, null)
            .ShowModal(_refresh);
    }


    public bool IsMatch(string searchTerm)
    {
        var lower = searchTerm.ToLower();

        // The index type is matched as well, so searching by the kind of index also finds the row.
        return IndexInfo.NodeType.ToLower().Contains(lower) || 
               IndexInfo.FieldName.ToLower().Contains(lower) ||
               _displayName.ToLower().Contains(lower) ||
               IndexInfo.Type.ToString().ToLower().Contains(lower);
    }

    public IComponent Render() => _container;
}
