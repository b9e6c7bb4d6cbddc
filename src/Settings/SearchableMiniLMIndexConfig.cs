/*
 * Renders one settings row for a single index of a node type's field and lets the user toggle it,
 * tune its two similarity cutoffs, open advanced settings or delete it. The deferred status cell
 * loads the index settings from the server. It parses both cutoffs into the fields through
 * UpdateCuttoff and then shows an enabled or disabled button. ChangeBoost adds its step to those
 * stored cutoffs, so it depends on the loader having run. Enabling, disabling and cutoff changes
 * all read the full settings, change one or two properties and write the whole set back. Removal
 * and the editor hand control back to the owner through the refresh callback.
 */
using System;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using static Mosaik.Helpers.JS;
using static Tesserae.UI;
using static TNT.T;

namespace Mosaik.Settings
{
    internal class SearchableMiniLMIndexConfig : ISearchableItem
    {
        private readonly Schema.IndexInfo indexInfo;

        public Schema.IndexInfo IndexInfo => indexInfo;

        /// <summary>
        /// Owner-supplied callback that rebuilds the list of rows; it is invoked after a successful
        /// delete and handed to the index editor.
        /// </summary>
        private readonly Action _refresh;
        private readonly string _displayName;
        private readonly TextBlock _cutoffText;
        private readonly IDefer _status;
        private readonly IComponent _container;

        /// <summary>
        /// Setting keys shared by the loader, which reads them, and by ChangeBoost, EnableIndex and
        /// DisableIndex, which write them.
        /// </summary>
        private const string _injectResultCutoffProp = "InjectResultCutoff";
        private const string _rerankResultCutoffProp = "RerankResultCutoff";
        private const string _enabledProp = "EnableAISearch";
        /// <summary>
        /// Until the loader has parsed real values, ChangeBoost adds its step to these defaults
        /// (inject 0, rerank 1.0).
        /// </summary>
        private float _injectCutoff;
        private float _rerankCutoff = 1.0f;

        public SearchableMiniLMIndexConfig(Schema.IndexInfo indexInfo, Action refresh)
        {
            this.indexInfo = indexInfo;
            _refresh = refresh;
            _displayName = NodeRenderer.GetDisplayName(indexInfo.NodeType);
            var style = NodeRenderer.GetStyle(indexInfo.NodeType);

            _cutoffText = TextBlock("").Secondary().NoWrap().Tiny().W(160);
            // The loader runs again on every _status.Refresh(), so the cutoff text is re-read from
            // the server after each enable or disable. If either cutoff is missing or unparsable,
            // it returns the error text without looking at the enabled flag.
            _status = Defer(async () =>
            {
                var settings = await Indexes.GetSettings(indexInfo.NodeType, indexInfo.IndexUID);
                // A null value becomes a string that float.TryParse rejects, so a null value lands
                // in the error branch like a missing one.
                if (settings.TryGet(_rerankResultCutoffProp, out var rerank_cutoff)
                   && float.TryParse(rerank_cutoff.Value ?? "", out var rerank_cutoff_val)
                   && settings.TryGet(_injectResultCutoffProp, out var inject_cutoff)
                    && float.TryParse(inject_cutoff.Value ?? "", out var inject_cutoff_val))
                {
                    UpdateCuttoff(rerank_cutoff_val, inject_cutoff_val);
                }
                else
                {
                    return TextBlock(t("Error reading cutoff factors")).Danger();
                }

                if (settings.TryGet(_enabledProp, out var enabled)
                    && bool.TryParse(enabled.Value ?? "", out var b))
                {
                    // Each button writes the opposite state. The handlers refresh this same Defer,
                    // which swaps the button.
                    return b
                        ? Button(t("Enabled")).NoMargin().TextLeft().MinWidth(160.px()).SetIcon(Icons.Power, color: "var(--tss-primary-background-color)").Tooltip(t("Click to disable"))
                            .OnClick(() => DisableIndex().FireAndForget())
                        : Button(t("Disabled")).NoMargin().TextLeft().MinWidth(160.px()).SetIcon(Icons.Power).Tooltip(t("Click to enable"))
                            .OnClick(() => EnableIndex().FireAndForget());
                }

                // Reached when the cutoffs parsed but the enabled flag is missing or not a valid
                // bool.
                return TextBlock(t("Error reading Searchable setting")).Danger();
            });

            // Built once; Render returns this same instance every time, so state changes reach the
            // UI only through _status and _cutoffText.
            _container = HStack()
                .PL(8)
                .AlignItemsCenter()
                .WS()
                .Children(
                    HStack().Grow(1).MinWidth(200.px())
                    .AlignItemsCenter()
                    .Children(
                        Icon(FontAwesome.AppendStyle(style.Icon), style.Color)
                        .PR(8),
                        TextBlock(style.DisplayName)
                            .Title(style.NodeType)
                            .PR(8),
                        Icon(Icons.RightArrow)
                        .PR(8)
                        .XSmall(),
                        TextBlock(indexInfo.FieldName)
                            .Title(indexInfo.FieldName)
                            .MaxWidth(200.px())
                            .Ellipsis()
                    ),
                    _status,
                    Button("").SetIcon(Icons.Cog).Tooltip(t($"Advanced settings for index of {_displayName} > {indexInfo.FieldName}")).OnClick(() =>
                    {
                        EditIndex().FireAndForget();
                    }),
                    Button("").Compact().SetIcon(Icons.StrictMatch).Tooltip(t("More strict matching")).OnClick(() =>
                    {
                        // Both cutoffs move together by 0.01 per click; raising them makes
                        // matching stricter.
                        ChangeBoost(0.01f).FireAndForget();
                    }),
                    Button("").Compact().SetIcon(Icons.RelaxMatch).Tooltip(t("Less strict matching")).OnClick(() =>
                    {
                        ChangeBoost(-0.01f).FireAndForget();
                    }),
                    _cutoffText,
                    Button("")
                    .SetIcon(Icons.Trash, "var(--tss-danger-background-color)")
                    .Tooltip(t($"Remove AI index of {_displayName} > {indexInfo.FieldName}"))
                    .OnClick(() => RemoveIndex().FireAndForget())
                );
        }

        /// <summary>
        /// Parameter order is rerank first, then inject. Both are shown with two decimals, e.g. 0.7
        /// and 0.35 give "rerank &gt; 0.70, added &gt; 0.35".
        /// </summary>
        private void UpdateCuttoff(float rerankCutoff, float injectCuttoff)
        {
            _rerankCutoff = rerankCutoff;
            _injectCutoff = injectCuttoff;
            _cutoffText.Text = t($"rerank > {rerankCutoff:n2}, added > {injectCuttoff:n2}");
            _cutoffText.Tooltip(t("Defines if a result is added or only re-ranked based on the similarity score between the query embeddings and the indexed embeddings. Higher cutoffs will make the search more strict, while lower values will retrieve more results."));
        }

        /// <summary>
        /// Each cutoff is clamped to [0, 1]. For example, rerank 0.995 + 0.01 = 1.005 becomes 1,
        /// and inject 0.30 becomes 0.31. Settings are re-fetched so the other properties are
        /// written back with them. The fields and text change only after SetSettings completes, so
        /// a throwing call leaves the displayed values as they were.
        /// </summary>
        private async Task ChangeBoost(float factor)
        {
            var settings = await Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
            var newRerank = Math.Min(Math.Max(_rerankCutoff + factor, 0f), 1f);
            var newInject = Math.Min(Math.Max(_injectCutoff + factor, 0f), 1f);
            settings.AddProperty(
                _rerankResultCutoffProp,
                newRerank.ToString(),
                "float"
            );
            settings.AddProperty(
                _injectResultCutoffProp,
                newInject.ToString(),
                "float"
            );
            await Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, settings);
            UpdateCuttoff(newRerank, newInject);
        }

        private async Task RemoveIndex()
        {
            // Only an explicit Ok proceeds; cancelling or closing the dialog does nothing.
            var resp = await Dialog(TextBlock(t($"Are you sure you want to remove the index for {_displayName} > {IndexInfo.FieldName}?")))
                .OkCancelAsync(b => b.Danger().SetText(t("Remove Index")).SetIcon(Icons.Trash));

            if (resp == Tesserae.Dialog.Response.Ok)
            {
                var pm = ProgressModal().Message(t("Removing index, please wait")).ProgressSpin().Show();
                // The progress modal is hidden also when the delete fails, which is shown as an
                // error; after a delete the row list is rebuilt through the refresh callback,
                // which drops this row.
                try
                {
                    await Indexes.DeleteIndex(IndexInfo.NodeType, IndexInfo.IndexUID);
                }
                catch (Exception e)
                {
                    Toast().Error(t("Failed to remove index"), e.Message);
                    return;
                }
                finally
                {
                    pm.Hide();
                }
                Toast().Success(t("Index removed"));
                _refresh();
            }
        }

        /// <summary>
        /// Read-modify-write of the full settings; refreshing _status then re-reads the stored flag
        /// instead of assuming the write took effect.
        /// </summary>
        private async Task EnableIndex()
        {
            var settings = await Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
            settings.AddProperty(_enabledProp, "true", "bool");
            await Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, settings);
            _status.Refresh();
        }

        private async Task DisableIndex()
        {
            var settings = await Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
            settings.AddProperty(_enabledProp, "false", "bool");
            await Indexes.SetSettings(IndexInfo.NodeType, IndexInfo.IndexUID, settings);
            _status.Refresh();
        }

        private async Task EditIndex()
        {
            var settings = await Indexes.GetSettings(IndexInfo.NodeType, IndexInfo.IndexUID);
            // Opens the editor on freshly fetched settings rather than on the values cached by
            // this row.
            new IndexEditor(IndexInfo.Type, IndexInfo, settings, null).ShowModal(_refresh);
        }

        /// <summary>
        /// Case-insensitive substring match on node type, field name or display name. An empty term
        /// matches every row because Contains("") is true.
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            var loworSearch = searchTerm.ToLower();
            return IndexInfo.NodeType.ToLower().Contains(loworSearch)
                || IndexInfo.FieldName.ToLower().Contains(loworSearch)
                || _displayName.ToLower().Contains(loworSearch);
        }

        public IComponent Render() => _container;
    }
}
