/*
 * Builds and shows a modal dialog that either creates a new index or edits the settings of an
 * existing one. NewIndexOfTypeAsync checks a license feature flag for some index types, fetches
 * default settings from the backend, opens an editor with no IndexInfo, and waits until that modal
 * hides. Whether IndexInfo is null decides several things: the modal title, how the modal can be
 * dismissed, whether saving creates or updates, and whether a training history tab appears. The
 * same SettingsHolder instance is given to the form editor and to the backend create or update
 * call.
 */
using H5;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using TNT;

namespace Mosaik.Settings;

class IndexEditor
{
    private readonly bool _isNewIndex;
    private readonly IndexTypes _indexType;
    private readonly IndexInfo _indexInfo;
    private readonly SettingsHolder _settingsHolder;
    private readonly IComponent _title;

    /// <summary>
    /// Passed to SettingsHolderEditor.Create together with the setting names "code" and
    /// "geterrors"; it declares Graph, G, Query, Q, ToIndex, CancellationToken and Logger members
    /// with stub bodies.
    /// </summary>
    internal const string ExtraCodeForCustomCodeIndexes = "Mosaik.GraphDB.Safe.Graph Graph; Mosaik.GraphDB.Safe.Graph G; Mosaik.GraphDB.IQuery Query() => null; Mosaik.GraphDB.IQuery Q() => null; System.Collections.Generic.IReadOnlyList<UID128> ToIndex => null; System.Threading.CancellationToken CancellationToken => default; Microsoft.Extensions.Logging.ILogger Logger => null;";

    public IndexEditor(IndexTypes type, IndexInfo index, SettingsHolder settings, string forceNodeType = null)
    {
        // A null index means a new index; this flag later picks CreateIndexAsync over
        // SaveSettingsAsync and a dark, non-light-dismissable modal.
        _isNewIndex = index == null;
        _indexType = type;
        _indexInfo = index;
        _settingsHolder = settings;

        if (!string.IsNullOrEmpty(forceNodeType))
        {
            // Update the node type and then turn it read only.
            var prop = _settingsHolder.Where(s => s.Name == "NodeType").First();
            // The lookup above uses First, so passing forceNodeType throws if the settings contain
            // no entry named "NodeType".
            prop.IsReadOnly = true;
            prop.Value = forceNodeType;
        }

        // Existing indexes get the detailed header; new CustomCode indexes get a translated fixed
        // title; any other new type gets "New index: " plus the type name.
        _title = !_isNewIndex ? CreateIndexTitle() : (type == IndexTypes.CustomCode ? Tesserae.UI.TextBlock(TNT.T.t("New Custom Index")).SemiBold() : Tesserae.UI.TextBlock("New index: " + type.GetIndexName()).SemiBold());
    }
    private IComponent CreateIndexTitle()
    {
        var style = NodeRenderer.GetStyle(_indexInfo.NodeType);
        var icon = Helpers.JS.FontAwesome.AppendStyle(style.Icon);
        // The secondary node type only affects the type button's tooltip, and only when it is
        // non-empty.
        var secondaryStyle = !string.IsNullOrEmpty(_indexInfo.SecondaryNodeType) ? NodeRenderer.GetStyle(_indexInfo.SecondaryNodeType) : null;
        var txt = Tesserae.UI.TextBlock($"{_indexType.GetIndexName()} index settings").SemiBold();

        var typeButton = Tesserae.UI.Button(style.DisplayName).SetIcon(icon, style.Color).Tooltip($"{_indexInfo.Type.GetIndexName()} index for node type {_indexInfo.NodeType}{(secondaryStyle != null ? ", also listening for changes on type: " + secondaryStyle.NodeType : "")}").Compact().TextLeft().SemiBold().Width(200.px()).Ellipsis();
        var attributeButton = Tesserae.UI.Button(_indexInfo.FieldName?.InsertSpaceBeforeUpperCase() ?? "").Tooltip(_indexInfo.FieldName ?? "").Compact().TextLeft().SemiBold().Width(300.px()).Ellipsis();
        var arrow = Tesserae.UI.Icon(UIcons.ArrowRight, UIconsWeight.Regular, TextSize.Small, "var(--tss-secondary-foreground-color)");

        // Without a field name, the attribute button and arrow stay in the row but are faded.
        if (string.IsNullOrEmpty(_indexInfo.FieldName))
        {
            attributeButton.Fade();
            arrow.Fade();
        }

        return Tesserae.UI.HStack().AlignItemsCenter().WS()
            .Children(
                txt.PR(16),
                typeButton,
                arrow,
                attributeButton
                );
    }

    /// <summary>
    /// Create an instance with prefilled default settings from backend for the given index type.
    /// </summary>
    internal static async Task NewIndexOfTypeAsync(IndexTypes type, string forceNodeType = null)
    {
        // Defaults to true, so any type not listed in the switch skips the license check and goes
        // straight to the editor.
        var allowed = true;
        var featureName = "";
        switch (type)
        {
            case IndexTypes.LabelClassification:
                allowed = App.InterfaceSettings.Features.Classification;
                featureName = "Classification";
                break;
            case IndexTypes.NodeSimilarity:
                allowed = App.InterfaceSettings.Features.Similarity;
                featureName = "Similarity";
                break;
            case IndexTypes.ExternalEmbeddings:
                allowed = App.InterfaceSettings.Features.ExternalEmbeddings;
                featureName = "ExternalEmbeddings";
                break;
            // BERTEmbeddings is gated by the same ExternalEmbeddings feature flag as
            // ExternalEmbeddings.
            case IndexTypes.BERTEmbeddings:
                allowed = App.InterfaceSettings.Features.ExternalEmbeddings;
                featureName = "ExternalEmbeddings";
                break;
        }

        if (allowed)
        {

            var settings = await Indexes.DefaultSettingsForType(type);
            // Completed from the modal's hide callback, so this method's task finishes only after
            // the dialog closes, whether or not an index was created.
            var cts = new TaskCompletionSource<bool>();
            new IndexEditor(type, null, settings, forceNodeType).ShowModal(() => cts.SetResult(true));

            await cts.Task; // keep all code reliant on this component and it's task inside the above scope
        }
        else
        {
            // featureName is still "" here only for an unlisted type, but those types never reach
            // this branch because allowed stays true.
            FrontEnd.Helpers.LicenseFeatureFlagCheckModal.ShowLicenseCheck(featureName);
        }

    }

    public void ShowModal(Action onHide = null)
    {
        var modal = Tesserae.UI.Modal(_title).NoAnimation();

        if (_indexType == IndexTypes.CustomCode)
        {
            // CustomCode indexes get a 90% viewport modal, while other types keep the default
            // size.
            modal.W(90.vw()).H(90.vh()); // gigantic
        }

        if (_isNewIndex)
        {
            modal.Dark().NoLightDismiss();
        }
        else
        {
            modal.LightDismiss();
        }

        var validator = Tesserae.UI.Validator();
        var btnSave = Tesserae.UI.Button(T.t("Save")).SetIcon(UIcons.Disk).Primary();
        // Save stays disabled while the validator reports Invalid.
        validator.OnValidation(validity =>
        {
            btnSave.Disabled(validity == ValidationState.Invalid);
        });

        modal.Content(CreateSettingsEditor(validator).S());

        // Runs after the content is attached, so the prefilled settings are checked immediately
        // and the Save button starts in the right state.
        validator.Revalidate();

        modal.OnHide(a =>
        {
            onHide?.Invoke();
        });

        // The modal is hidden only when the backend call returns true; on failure an error alert
        // is shown and the dialog stays open with its edits. Clicking while invalid does nothing.
        modal.SetFooterCommands(btnSave.OnClickSpinWhile(async () =>
        {
            if (validator.IsValid)
            {
                if (_isNewIndex)
                {
                    if (await CreateIndexAsync())
                    {
                        modal.Hide();
                    }
                }
                else
                {
                    if (await SaveSettingsAsync())
                    {
                        modal.Hide();
                    }
                }
            }
        }));

        modal.Show();

    }




    private async Task<bool> SaveSettingsAsync()
    {
        try
        {
            await Indexes.SetSettings(_indexInfo.NodeType, _indexInfo.IndexUID, _settingsHolder);
            Tesserae.UI.Toast().Success("Settings updated");
            return true;
        }
        catch (Exception E)
        {
            // Updates show only the exception message, while CreateIndexAsync shows the full
            // exception text.
            Alert.Error("Failed to save settings", E.Message);
            return false;
        }
    }

    private async Task<bool> CreateIndexAsync()
    {
        try
        {
            // The node type comes from the "NodeType" setting and is null if no such setting
            // exists.
            await Indexes.CreateIndex(_indexType, _settingsHolder.FirstOrDefault(s => s.Name == "NodeType")?.Value, _settingsHolder);
            Tesserae.UI.Toast().Success("Index created");
            return true;
        }
        catch (Exception E)
        {
            Alert.Error("Failed to create index", E.ToString());
            return false;
        }
    }

    /// <summary>
    /// Create setting editor for index.
    /// </summary>
    private IComponent CreateSettingsEditor(Validator validator)
    {
        var settings = SettingsHolderEditor.Create(validator, _settingsHolder, ExtraCodeForCustomCodeIndexes, new[] { "code", "geterrors" });
        // Only existing LabelClassification indexes get the tabbed layout; every other case
        // returns the plain settings editor.
        if (_isNewIndex || _indexType != IndexTypes.LabelClassification)
        {
            // New index or not a classification index... keep as settings editor.
            return settings;
        }

        // The settings tab reuses the editor built above. The history tab needs a non-empty
        // "LabelNodeType" setting to show classifier info for this index UID, and otherwise shows
        // a placeholder card.
        return Tesserae.UI.Pivot().Pivot("settings", UI.PivotTitle("Settings"), () => settings, true).Pivot("history", UI.PivotTitle("Training History"), () =>
        {
            var labelNodeType = _settingsHolder.FirstOrDefault(s => s.Name == "LabelNodeType")?.Value;
            if (!string.IsNullOrEmpty(labelNodeType))
            {
                return DocumentClassifierInfo.ForIndex(_indexInfo.IndexUID, labelNodeType);
            }

            return UI.CenteredCardWithBackground(Tesserae.UI.TextBlock("Nothing to show here"));
        }).WS().Height(80.vh());
    }

}
