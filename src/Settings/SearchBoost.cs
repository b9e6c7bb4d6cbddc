/*
 * Builds the rows of a search settings list, one per full-text index or per node type; each row
 * can test itself against a filter text and render itself. A row shows the node type's icon and
 * display name next to a button whose label reflects a setting stored on the server. Clicking the
 * button writes the changed setting back and then rebuilds only that button from the new state.
 * Index rows also keep the last known boost factor, let the user scale it, edit advanced settings
 * or delete the index, and call the caller's refresh callback after an edit or a delete. Type rows
 * add or remove their node type in lists of the facet settings, or switch facet inferencing on and
 * off, and hold the current state locally.
 */
namespace Mosaik.Settings;

/// <summary>
/// One row for a single full-text index, identified by node type and index UID; its state lives in
/// the index settings on the server.
/// </summary>
internal class SearchableFullTextIndexConfig : ISearchableItem
{
    public Mosaik.Schema.IndexInfo IndexInfo { get; }

    readonly Action _refresh;
    readonly string _displayName;
    readonly TextBlock _boostText;
    readonly IDefer _status;
    readonly IComponent _container;
    const string _searchBoostFactorProp = "SearchBoostFactor";
    const string _searchableProp = "Searchable";

    /// <summary>
    /// Last boost factor read from or written to the server. It starts at 1 (no boost), and
    /// ChangeBoost multiplies this cached value rather than the one in freshly fetched settings.
    /// </summary>
    float _boostFactor = 1F;
    public SearchableFullTextIndexConfig(Schema.IndexInfo indexInfo, Action refresh)
    {
        IndexInfo = indexInfo;
        _refresh = refresh;

        _displayName = NodeRenderer.GetDisplayName(indexInfo.NodeType);

        var renderProps = NodeRenderer.GetStyle(indexInfo.NodeType);

        // Starts empty and has a fixed width of 80px, so the row keeps its layout whether or not a
        // boost label is shown.
        _boostText = UI.TextBlock("", false, false, TextSize.Small, TextWeight.Regular, null).Secondary().NoWrap().Tiny().Width(80.px());

        _status = UI.Defer(async () =>
        {
            var setting = await API.Indexes.GetSettings(indexInfo.NodeType, indexInfo.IndexUID);

            // The boost factor is parsed first; if it is missing or not a float, the error text is
            // returned and the Searchable setting is never checked.
            if (setting.TryGet(_searchBoostFactorProp, out var bf)
            && float.TryParse(bf.Value ?? "", out var value))
            {
                UpdateBoostFactor(value);
            }
            else
            {
                return UI.TextBlock(TNT.T.t("Error reading SearchBoostFactor")).Danger();
            }

            if (setting.TryGet(_searchableProp, out var se)
            && bool.TryParse(se.Value ?? "", out var enabled))
            {
                // The label shows the current state and the click flips it, so "Searchable"
                // disables the index and "Not Searchable" enables it.
                if (enabled)
                {
                    return UI.Button(TNT.T.t(_searchableProp))
                        .NoMargin()
                        .TextLeft()
                        .MinWidth(160.px())
                        .Tooltip(TNT.T.t("Click to disable"))
                        .SetIcon(UIcons.ThumbUp, "var(--tss-primary-background-color)")
                        .OnClick(() => DisableIndex().FireAndForget());
                }
                else
                {
                    return UI.Button(TNT.T.t("Not Searchable"))
                        .NoMargin()
                        .TextLeft()
                        .MinWidth(160.px())
                        .Tooltip(TNT.T.t("Click to enable"))
                        .SetIcon(UIcons.ThumbDown)
                        .OnClick(() => EnableIndex().FireAndForget());
                }
            }
            else
            {
                return UI.TextBlock(TNT.T.t("Error reading Searchable setting")).Danger();
            }
        });

        _container = UI.HStack().PL(8).WS().AlignItemsCenter()
        .Children(
            UI.HStack()
                .Grow()
                .MinWidth(300.px())
                .AlignItemsCenter()
                .Children(
                    UI.Icon(renderProps.Icon.AppendStyle(), renderProps.Color).PR(8),
                    UI.TextBlock(renderProps.DisplayName)
                        .Title(renderProps.NodeType).PR(8),
                    UI.Icon(UIcons.AngleRight, size: TextSize.Small).XSmall().PR(8),
                    UI.TextBlock(indexInfo.FieldName)
                        .MaxWidth(200.px()).Ellipsis()
                        .Title(indexInfo.FieldName)),

            _status,

            UI.Button("")
                .Tooltip(TNT.T.t("Advanced settings for index of {0} > {1}", _displayName, indexInfo.FieldName))
                .SetIcon(UIcons.Settings, size: TextSize.Small)
                .OnClick(() => EditIndex().FireAndForget()),

            UI.Button("").Compact()
                .Tooltip(TNT.T.t("Increment boost factor"))
                .SetIcon(UIcons.AngleRight, size: TextSize.Small)
                .OnClick(() => ChangeBoost(1.5F).FireAndForget()),

            UI.Button("").Compact()
                .Tooltip(TNT.T.t("Decrement boost factor"))
                .SetIcon(UIcons.AngleLeft, size: TextSize.Small)
                .OnClick(() => ChangeBoost(1F / 1.5F).FireAndForget()),

            _boostText,

            UI.Button("")
                .Tooltip(TNT.T.t("Remove full-text index of {0} > {1}", _displayName, indexInfo.FieldName))
                .SetIcon(UIcons.Trash, "var(--tss-danger-background-color)", size: TextSize.Small)
                .OnClick(() => RemoveIndex().FireAndForget()));
    }

    /// <summary>
    /// Records the factor and sets the label. A value within 0.001 of 1 clears the label, which
    /// absorbs rounding: 1 × 1.5 × (1/1.5) may not be exactly 1. Above 1 it reads "boost", below 1
    /// "demote" with the inverse, so 0.667 shows as "demote 1.5x".
    /// </summary>
    private void UpdateBoostFactor(float bf)
    {
        _boostFactor = bf;
        if (Math.Abs(bf - 1F) < 0.001)
        {
            _boostText.Text = "";
        }
        else
        {
            if (bf > 1F)
            {
                _boostText.Text = TNT.T.t("boost {0:n1}x", bf);
            }
            else
            {
                _boostText.Text = TNT.T.t("demote {0:n1}x", 1F / bf);
            }

            // Green for a boost and red for a demotion; inside the neutral band the earlier colour
            // is left as it is, but the text is empty.
            _boostText.Foreground((bf > 1F) ?
                "var(--tss-success-background-color)" : "var(--tss-danger-background-color)");
        }
    }

    /// <summary>
    /// Fetches the current settings so that other properties are written back unchanged, overwrites
    /// only the boost property, saves, and updates the label only after the save returns. Example:
    /// starting at 1, two increments give 1.5 and then 2.25, shown as "boost 2.3x" with the n1
    /// format.
    /// </summary>
    async Task ChangeBoost(float factor)
    {
        var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);

        // Based on the cached _boostFactor; if the deferred status failed to parse the stored
        // factor, this is still the initial 1.
        var newValue = _boostFactor * factor;

        settings.AddProperty(
            _searchBoostFactorProp,
            newValue.ToString(),
            "float");

        await API.Indexes.SetSettings(
            IndexInfo.NodeType,
            IndexInfo.IndexUID,
            settings);

        UpdateBoostFactor(newValue);
    }

    /// <summary>
    /// Asks for confirmation and does nothing unless Ok is chosen. A spinner is shown while the
    /// delete runs.
    /// </summary>
    async Task RemoveIndex()
    {
        var resp = await UI.Dialog(
            UI.TextBlock(TNT.T.t("Are you sure you want to remove the index for {0} > {1}?", _displayName, IndexInfo.FieldName)))
            .OkCancelAsync(b => b.Danger().SetText(TNT.T.t("Remove Index")).SetIcon(UIcons.Trash));

        if (resp == Dialog.Response.Ok)
        {
            var p = UI.ProgressModal()
                .Message(TNT.T.t("Removing index, please wait")).ProgressSpin().Show();

            try
            {
                await API.Indexes.DeleteIndex(
                    IndexInfo.NodeType,
                    IndexInfo.IndexUID);
            }
            catch (Exception e)
            {
                UI.Toast().Error(TNT.T.t("Failed to remove index"), e.Message);
                // Returning here skips the success toast and _refresh, so the list is rebuilt only
                // after a successful delete; the finally block still hides the spinner.
                return;
            }
            finally
            {
                p.Hide();
            }

            UI.Toast().Success(TNT.T.t("Index removed"));

            _refresh();
        }
    }

    async Task EnableIndex()
    {
        // A fresh copy from the server is changed, so a property changed elsewhere since the
        // button was built keeps its new value.
        var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
        settings.AddProperty(
            _searchableProp,
            "true",
            "bool");

        await API.Indexes.SetSettings(
            IndexInfo.NodeType,
            IndexInfo.IndexUID,
            settings);

        // Rebuilds the deferred status, which reads the settings again from the server and so
        // shows the saved value.
        _status.Refresh();
    }

    /// <summary>
    /// Mirror of EnableIndex. It fetches fresh settings, writes "false" for Searchable and rebuilds
    /// the status from the server.
    /// </summary>
    async Task DisableIndex()
    {
        var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
        settings.AddProperty(
            _searchableProp,
            "false",
            "bool");

        await API.Indexes.SetSettings(
            IndexInfo.NodeType,
            IndexInfo.IndexUID,
            settings);

        _status.Refresh();
    }
    /// <summary>
    /// Loads the current settings for the editor and hands it _refresh, so the list can be rebuilt
    /// from the modal.
    /// </summary>
    async Task EditIndex()
    {
        var settings = await API.Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);

        new IndexEditor(IndexInfo.Type, IndexInfo, settings)
                .ShowModal(_refresh);
    }

    /// <summary>
    /// Case-insensitive substring match on the node type, field name or display name. An empty term
    /// matches every row because Contains("") is true, and a null term throws on ToLower.
    /// </summary>
    public bool IsMatch(string searchTerm)
    {
        var search = searchTerm.ToLower();
        return IndexInfo.NodeType.ToLower().Contains(search)
            || IndexInfo.FieldName.ToLower().Contains(search)
            || _displayName.ToLower().Contains(search);
    }

    public IComponent Render() => _container;
}

/// <summary>
/// One row per node type that toggles whether the type is in DefaultIgnoreTypes. Here _currentValue
/// is true when the type is in that list, shown as "Hidden from Search".
/// </summary>
internal class SearchableHiddenTypeConfig : ISearchableItem, IComponent
{
    public string NodeType { get; }

    readonly string _displayName;
    bool _currentValue;
    readonly IDefer _status;
    readonly IComponent _container;
    public SearchableHiddenTypeConfig(string nodeType, bool currentValue)
    {
        NodeType = nodeType;

        var renderProps = NodeRenderer.GetStyle(NodeType);

        _displayName = renderProps.DisplayName;
        _currentValue = currentValue;

        // Builds the button from the local _currentValue only, with no server read, so the flag
        // must be set before Refresh is called.
        _status = UI.Defer(async () =>
        {
            if (!_currentValue)
            {
                return UI.Button(TNT.T.t("Visible on Search"))
                    .NoWrap().NoMargin()
                    .TextLeft()
                    .MinWidth(160.px())
                    .Tooltip(TNT.T.t("Click to enable"))
                    .SetIcon(UIcons.Eye, "var(--tss-primary-background-color)")
                    .OnClick(() => EnableAsync().FireAndForget());
            }
            else
            {
                return UI.Button(TNT.T.t("Hidden from Search"))
                    .NoWrap().NoMargin()
                    .TextLeft()
                    .MinWidth(160.px())
                    .Tooltip(TNT.T.t("Click to disable"))
                    .SetIcon(UIcons.EyeCrossed)
                    .OnClick(() => DisableAsync().FireAndForget());
            }
        });

        _container = UI.HStack().NoWrap().PL(8).WS().AlignItemsCenter()
        .Children(
            UI.HStack()
                .NoWrap()
                .MinWidth(50.percent())
                .AlignItemsCenter()
                .Children(
                    UI.Icon(renderProps.Icon.AppendStyle(), renderProps.Color).PR(8),
                    UI.TextBlock(renderProps.DisplayName).Title(renderProps.NodeType).PR(8)),
            _status);
    }

    /// <summary>
    /// Adds the type to DefaultIgnoreTypes, which hides it. Distinct keeps a single entry if the
    /// type was already listed. The order is save, refresh UI settings, then set the local flag, so
    /// the button changes only after both awaits complete.
    /// </summary>
    async Task EnableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        currentSetttings.DefaultIgnoreTypes = currentSetttings.DefaultIgnoreTypes
           .Concat(new[] { NodeType }).Distinct().ToArray();

        await API.Search.SetFacetSettings(currentSetttings);

        await App.RefreshUISettings(true, false, false);

        _currentValue = true;
        _status.Refresh();
    }

    async Task DisableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        // Except removes every occurrence of the type, and removing a type that is not listed
        // leaves the array unchanged.
        currentSetttings.DefaultIgnoreTypes = currentSetttings.DefaultIgnoreTypes
           .Except(new[] { NodeType }).Distinct().ToArray();

        await API.Search.SetFacetSettings(currentSetttings);

        await App.RefreshUISettings(true, false, false);

        _currentValue = false;
        _status.Refresh();
    }

    public bool IsMatch(string searchTerm)
    {
        var search = searchTerm.ToLower();
        return NodeType.ToLower().Contains(search)
            || _displayName.ToLower().Contains(search);
    }

    /// <summary>
    /// Returns the component for ISearchableItem; the explicit IComponent.Render below turns the
    /// same container into its DOM element.
    /// </summary>
    public IComponent Render() => _container;

    H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
}

/// <summary>
/// One row per node type that toggles whether its timestamps feed the time facet. Here
/// _currentValue is true when the type is not in ExcludedFromTimestamp, which is the reverse sense
/// of the hidden-type row.
/// </summary>
internal class SearchableIncludeTimestampOf : ISearchableItem, IComponent
{
    public string NodeType { get; }

    readonly string _displayName;
    bool _currentValue;
    readonly IDefer _status;
    readonly IComponent _container;
    public SearchableIncludeTimestampOf(string nodeType, bool currentValue)
    {
        NodeType = nodeType;

        var renderProps = NodeRenderer.GetStyle(NodeType);

        _displayName = renderProps.DisplayName;
        _currentValue = currentValue;

        _status = UI.Defer(async () =>
        {
            // The false state shows "Do not include in Time Facet", and clicking it calls
            // EnableAsync to include the type.
            if (!_currentValue)
            {
                return UI.Button(TNT.T.t("Do not include in Time Facet"))
                    .NoWrap().NoMargin()
                    .TextLeft()
                    .MinWidth(160.px())
                    .Tooltip(TNT.T.t("Click to enable"))
                    .SetIcon(UIcons.ThumbDown)
                    .OnClick(() => EnableAsync().FireAndForget());
            }
            else
            {
                return UI.Button(TNT.T.t("Include in Time Facet"))
                    .NoWrap().NoMargin()
                    .TextLeft()
                    .MinWidth(160.px())
                    .Tooltip(TNT.T.t("Click to disable"))
                    .SetIcon(UIcons.ThumbUp, "var(--tss-primary-background-color)")
                    .OnClick(() => DisableAsync().FireAndForget());
            }
        });

        _container = UI.HStack().NoWrap().PL(8).WS().AlignItemsCenter()
        .Children(
            UI.HStack()
                .NoWrap()
                .MinWidth(50.percent())
                .AlignItemsCenter()
                .Children(
                    UI.Icon(renderProps.Icon.AppendStyle(), renderProps.Color).PR(8),
                    UI.TextBlock(renderProps.DisplayName).Title(renderProps.NodeType).PR(8)),
            _status);
    }

    /// <summary>
    /// Enabling removes the type from the exclusion list. The list is saved and the UI settings
    /// refreshed before the local flag and button change.
    /// </summary>
    async Task EnableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        currentSetttings.ExcludedFromTimestamp = currentSetttings.ExcludedFromTimestamp
           .Except(new[] { NodeType }).Distinct().ToArray();

        await API.Search.SetFacetSettings(currentSetttings);

        await App.RefreshUISettings(true, false, false);

        _currentValue = true;
        _status.Refresh();
    }

    /// <summary>
    /// Disabling adds the type to ExcludedFromTimestamp; Distinct keeps a single entry if it is
    /// already excluded.
    /// </summary>
    async Task DisableAsync()
    {
        var currentSetttings = await API.Search.GetOnlyFacetSettings();

        currentSetttings.ExcludedFromTimestamp = currentSetttings.ExcludedFromTimestamp
           .Concat(new[] { NodeType }).Distinct().ToArray();

        await API.Search.SetFacetSettings(currentSetttings);

        await App.RefreshUISettings(true, false, false);

        _currentValue = false;
        _status.Refresh();
    }

    /// <summary>
    /// Case-insensitive substring match on the node type or display name; an empty term matches
    /// every row.
    /// </summary>
    public bool IsMatch(string searchTerm)
    {
        var search = searchTerm.ToLower();
        return NodeType.ToLower().Contains(search)
            || _displayName.ToLower().Contains(search);
    }

    public IComponent Render() => _container;

    H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
}

/// <summary>
/// One row per node type that switches inferenced edges for facets on or off through dedicated API
/// calls. The state is held in an observable rather than a plain flag.
/// </summary>
internal sealed class SearchableInferencedFacetConfig : ISearchableItem, IComponent
{
    public string NodeType { get; }

    readonly string _displayName;
    readonly SettableObservable<bool> _currentValue;
    readonly IComponent _container;
    public SearchableInferencedFacetConfig(string nodeType, bool currentValue)
    {
        NodeType = nodeType;

        var renderProps = NodeRenderer.GetStyle(NodeType);

        _displayName = renderProps.DisplayName;
        // The deferred button below is bound to this observable, so setting Value rebuilds the
        // button without an explicit Refresh call.
        _currentValue = new(currentValue);

        _container = UI.HStack().NoWrap().PL(8).WS().AlignItemsCenter()
        .Children(
            UI.HStack()
                .NoWrap()
                .MinWidth(50.percent())
                .AlignItemsCenter()
                .Children(
                    UI.Icon(renderProps.Icon.AppendStyle(), renderProps.Color).PR(8),
                    UI.TextBlock(renderProps.DisplayName).Title(renderProps.NodeType).PR(8)),

            UI.Defer(_currentValue, async (value) => value ?

                MakeButton(
                    TNT.T.t("Compute inferenced edges for facets"),
                    "Click to disable",
                    MosaikIcons.Schema,
                    "var(--tss-primary-background-color)")
                .OnClick(() => DisableAsync().FireAndForget())

                :

                MakeButton(
                    TNT.T.t("Do not compute inferenced edges for facets"),
                    "Click to enable",
                    MosaikIcons.SchemaDisabled)
                .OnClick(() => EnableAsync().FireAndForget())
            ));
    }

    /// <summary>
    /// Shared button layout for both states; an empty color is passed through to SetIcon for the
    /// disabled state.
    /// </summary>
    internal static Button MakeButton(string text, string title, UIcons icon, string color = "")
    {
        return UI.Button(text).MinWidth(160.px())
            .TextLeft().NoMargin()
            .Tooltip(title)
            .SetIcon(icon, color: color);
    }

    /// <summary>
    /// The observable changes only after the server call has returned, so the button keeps its old
    /// state while the request is pending.
    /// </summary>
    async Task EnableAsync()
    {
        await API.Search.EnableInferencingForFacetsForNodeType(NodeType);
        _currentValue.Value = true;
    }

    /// <summary>
    /// Mirror of EnableAsync. It turns inferencing off for this node type, then sets the observable
    /// to false.
    /// </summary>
    async Task DisableAsync()
    {
        await API.Search.DisableInferencingForFacetsForNodeType(NodeType);
        _currentValue.Value = false;
    }

    /// <summary>
    /// Case-insensitive substring match on the node type or display name; an empty term matches
    /// every row.
    /// </summary>
    public bool IsMatch(string searchTerm)
    {
        var search = searchTerm.ToLower();
        return NodeType.ToLower().Contains(search)
            || _displayName.ToLower().Contains(search);
    }

    public IComponent Render() => _container;

    /// <summary>
    /// DOM rendering goes through the container built in the constructor, so every call returns the
    /// same row.
    /// </summary>
    H5.Core.dom.HTMLElement IComponent.Render() => _container.Render();
}
