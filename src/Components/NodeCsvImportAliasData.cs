/*
 * Lets a user import aliases for nodes of one node type from CSV, taken either from an uploaded
 * file or from typed text. Each change to the input or the parsing settings starts a load through
 * LoadContentAsync, which parses the content with the chosen delimiter, stores the result in
 * _lastData, and renders a preview of up to five keyed rows next to the matching existing nodes. A
 * shared load counter makes sure only the newest load writes the preview, the stored data and the
 * import button state. ImportAliasesAsync then re-parses _lastData with ParseCsvData and sends the
 * rows to the server in batches of 100. Afterwards it shows any collected errors and a search over
 * the UIDs of the imported aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using H5;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Components.NodeRendering;
using Mosaik.Extensions;
using CSV = Mosaik.FrontEnd.Helpers.CSV;
using Mosaik.Schema;
using Mosaik.Schema.DataImport;
using Tesserae;
using TNT;
using UID;

namespace Mosaik.Components {
    internal sealed class NodeCsvImportAliasData : IComponent {
        private readonly string _nodeType;
        /// <summary>
        /// Container for the preview rows; LoadContentAsync clears it and RenderPreviewIntoAsync
        /// refills it.
        /// </summary>
        private readonly Stack _previewTable;
        private readonly SplitView _splitView;
        /// <summary>
        /// CSV result of the last load that finished; it is null while a load is running or if none
        /// has finished, and in that case ImportAliasesAsync does nothing.
        /// </summary>
        private CSV.Result _lastData;
        /// <summary>
        /// Rows the preview currently shows; null means the preview is empty or incomplete, which
        /// forces the next load to render it again.
        /// </summary>
        private ReadOnlyArray<(string Key, ReadOnlyArray<string> Aliases)> _lastPreviewed;
        /// <summary>
        /// Incremented at the start of each load; a load keeps its own number and compares it
        /// against this field after every await to detect that a newer load has started.
        /// </summary>
        private int _loadCount;

        public NodeCsvImportAliasData(string nodeType) {
            // The node type keys the schema lookup, the node query and every API request, so a
            // blank value is rejected up front.
            if (String.IsNullOrWhiteSpace(nodeType))
                throw new ArgumentException(
                    $"must specify a node type when rendering {GetType().Name}",
                    nameof(nodeType));

            _nodeType = nodeType;

            _previewTable = UI.Stack(Stack.Orientation.Vertical)
                .Scroll();

            // The settings pane on the left has a fixed width of 350px and no draggable splitter.
            _splitView = UI.SplitView()
                .LeftIsSmaller(350.px())
                .S()
                .NoSplitter();

            _splitView.Left(CreateSettings().Scroll(), "var(--tss-secondary-background-color)");
            _splitView.Right(CreatePreviewTable().Scroll());

            _lastData = null;
            _lastPreviewed = null;
        }

        public HTMLElement Render() => _splitView.Render();

        private IComponent CreatePreviewTable() {
            return UI.Stack(Stack.Orientation.Vertical)
                .Children(
                    UI.TextBlock("Preview (first five items only)".T())
                        .SemiBold()
                        .Primary()
                        .PB(16)
                    ,
                    this._previewTable
                )
                .P(16)
                .S();
        }

        private IComponent CreateSettings() {
            return GetImportDataTab().P(16).S();
        }

        private IComponent GetImportDataTab() {
            // Checked by default, so ParseCsvData skips the first row unless the user turns this
            // off.
            var hasHeaderRow = UI.Toggle("CSV has headers".T(), "No headers".T())
                .Checked();

            var deletePrevious = UI.Toggle("Remove any previous".T(), "Append new aliases".T());

            var ignoreErrors = UI.Toggle("Ignore all errors".T(), "Stop on first error".T())
                .Checked();

            // A plain captured local rather than a control: the dropdown handlers assign it, and
            // every load closure reads whatever value it holds at the moment it runs.
            var delimiter = ",";

            var ignoreCase = UI.Toggle("Match case insensitive".T(), "Match casing precisely".T())
                .Checked();
            
            var language = UI.LanguagesSingleSelectDropdown();

            var importButton = UI.Button("Import".T())
                .SetIcon("fal fa-file-import")
                .Primary();

            // Indeterminate and hidden until LoadContentAsync shows it.
            var progressBar = UI.ProgressIndicator().Indeterminated().Fade();

            // Choosing a file starts a load right away, using the current header setting and
            // delimiter.
            var fileSelector = UI.FileSelector()
                .Validation(
                    fs => fs.SelectedFile == null ? "Select a csv file".T() : null
                )
                .OnFileSelected(
                    (fs, file) => LoadFileAsync(file, hasHeaderRow.IsChecked, delimiter, progressBar, importButton)
                        .FireAndForget())
                .SetAccepts(".csv,.tsv");

            // Holds the id of the pending reload timer, so each keystroke cancels the previous one
            // and only the last pause in typing triggers a parse.
            double reloadCallback = default;
            
            var manualTextEntry = UI.TextArea("")
                .SetPlaceholder(("Type one entry per line (separated by the delimiter chosen below).\n\n" +
                                "We'll automatically refresh the preview as you type.").T())
                .Height(200.px())
                .OnInput((textArea, _) => {
                    window.clearTimeout(reloadCallback);
                    // The wait grows with the text length: 150 characters reload after 250 ms,
                    // while 201 characters wait 1000 ms.
                    reloadCallback = window.setTimeout(_ => LoadFreeTextAsync(textArea.Text, hasHeaderRow.IsChecked, delimiter, progressBar, importButton).FireAndForget(), textArea.Text.Length > 200 ? 1000 : 250);
                });

            var downloadTemplate = UI.Button("Download Template")
                .Compact()
                .OnClick((_, __) => {
                    // The language is read when the template dialog opens, so changing the
                    // dropdown afterwards does not affect that dialog.
                    var selectedLanguage = language.SelectedItem.Value;

                    var content = new Stack(Stack.Orientation.Vertical)
                    .Children(
                        UI.Toggle("Include keys and any existing aliases".T(), "Include keys only".T())
                            .Checked()
                            .Out(out var includeExistingAliases)
                            .Height(10.px())
                            .Grow()
                        ,
                        UI.Button("Download")
                            .SetIcon(UIcons.file_download)
                            .Primary()
                            .OnClick((___, ____) => {
                                // The toggle decides whether existing aliases are exported along
                                // with the keys.
                                API.Nodes.DownloadAliasesForNodeType(
                                    new GetAliasesForNodeTypeRequest {
                                        NodeType = _nodeType,
                                        IncludeAliasesAsWellAsKeys = includeExistingAliases.IsChecked,
                                        LanguageForAliases = selectedLanguage
                                    }
                                );
                            })
                            .PT(16)
                    );

                    UI.Modal(UI.TextBlock("Download Keys and Aliases for '{0}' in Language '{1}'"
                        .T(_nodeType, selectedLanguage)).SemiBold())
                        .Content(content)
                        .LightDismiss()
                        .ShowCloseButton()
                        .Show();
                });

            // The button starts disabled and only a finished load enables it; the click reads the
            // toggles and the language as they are at that moment.
            importButton
                .OnClick((_, __) => ImportAliasesAsync(hasHeaderRow.IsChecked, language.SelectedItem.Value, ignoreCase.IsChecked, deletePrevious.IsChecked, ignoreErrors.IsChecked).FireAndForget())
                .Disabled();

            var pivot = UI.Pivot()
                .Pivot("file",
                    UI.PivotTitle("File".T()),
                    () => fileSelector
                )
                .Pivot("free-text",
                    UI.PivotTitle("Free Text".T()),
                    () => manualTextEntry,
                    true
                )
                .Select("file");

            // Reloads whichever tab is active with the current settings; if no file is chosen,
            // LoadFileAsync receives null and parses an empty string.
            void UpdateReadWithSettings() {
                if (pivot.SelectedTab == "file")
                    LoadFileAsync(fileSelector?.SelectedFile, hasHeaderRow.IsChecked, delimiter, progressBar, importButton).FireAndForget();
                else
                    LoadFreeTextAsync(manualTextEntry.Text, hasHeaderRow.IsChecked, delimiter, progressBar, importButton).FireAndForget();
            }
            
            hasHeaderRow.OnChange((_, __) => UpdateReadWithSettings());
            ignoreErrors.OnChange((_, __) => UpdateReadWithSettings());

            // Each item stores its delimiter and reloads, so the preview always reflects the
            // chosen separator; the comma starts out selected.
            var selectDelimiter = UI.Dropdown()
                .Items(
                    UI.DropdownItem( ","      )
                        .OnSelected(_ => {
                            delimiter = ",";
                            UpdateReadWithSettings();
                        })
                        .Selected(),
                    UI.DropdownItem(";")
                        .OnSelected(_ => {
                            delimiter = ";";
                            UpdateReadWithSettings();
                        }),
                    UI.DropdownItem("|")
                        .OnSelected(_ => {
                            delimiter = "|";
                            UpdateReadWithSettings();
                        }),
                    UI.DropdownItem("tab".T())
                        .OnSelected(_ => {
                            delimiter = "\t";
                            UpdateReadWithSettings();
                        }),
                    UI.DropdownItem("space".T())
                        .OnSelected(_ => {
                            delimiter = " ";
                            UpdateReadWithSettings();
                        })
                );

            return UI.Stack(Stack.Orientation.Vertical)
                .Children(
                    UI.Stack(Stack.Orientation.Vertical)
                        .Scroll()
                        .WS()
                        .Children(
                            pivot,
                            downloadTemplate,
                            UI.Stack(Stack.Orientation.Vertical).PT(32)
                                .Children(
                                    UI.Label("Header:".T()).Inline().AutoWidth().SetContent(hasHeaderRow).PB(8),
                                    UI.Label("Update/Replace:".T()).Inline().AutoWidth().SetContent(deletePrevious).PB(8),
                                    UI.Label("Ignore errors:".T()).Inline().AutoWidth().SetContent(ignoreErrors).PB(8),
                                    UI.Label("Alias case:".T()).Inline().AutoWidth().SetContent(ignoreCase).PB(8),
                                    UI.Label("Delimiter:".T()).Inline().AutoWidth().SetContent(selectDelimiter),
                                    UI.Label("Language:".T()).Inline().AutoWidth().SetContent(language)
                                )
                        ),
                    UI.Raw().Grow().Height(10.px()),
                    importButton.AlignCenter().PT(32),
                    progressBar
                );
        }
        
        /// <summary>
        /// Sends the rows of the last finished load to the server and reports the outcome in
        /// modals.
        /// </summary>
        private async Task ImportAliasesAsync(bool hasHeaderRow, Language language, bool ignoreCase, bool deletePrevious, bool ignoreErrors) {
            // Without a finished load there is nothing to import.
            if (_lastData == null) return;

            var pm = UI.ProgressModal()
                .Title("CSV Import".T())
                .Message("Loading content...".T())
                .ProgressSpin()
                .Show();

            var importedAliases = new List<UID128>();
            var errors = new List<string>();

            try {
                var toImport = new List<(string Key, ReadOnlyArray<string> Aliases)>();

                // Rows are gathered into batches: once 100 are collected they are sent and the
                // list is cleared, and any remainder goes out after the loop. For example, 250
                // rows go out as 100, 100 and 50.
                foreach (var row in ParseCsvData(_lastData, hasHeaderRow)) {
                    toImport.Add(row);
                    if (toImport.Count < 100)
                        // we might as well import 100 at a time rather than one at a time
                        continue;

                    await ImportChunk(toImport);

                    toImport.Clear();
                }
                
                if (toImport.Any())
                    await ImportChunk(toImport);

                // Throws before sending anything if the node type is missing from
                // SchemaManager.Nodes, which ends the loop.
                async Task ImportChunk(List<(string Key, ReadOnlyArray<string> Aliases)> aliasesToImport)
                {
                    if (!SchemaManager.Nodes.TryGetValue(_nodeType, out var schema))
                        throw new Exception("Alias Preview: Couldn't retrieve schema for node type " + _nodeType);

                    var importResponse = await API.Nodes.AddAliases(
                        new AddAliasesRequest {
                            NodeType = _nodeType,
                            Aliases = aliasesToImport.Select(entry => new AddAliasesRequest.AliasesForKey {
                                Key = entry.Key,
                                Aliases = entry.Aliases
                            }).ToArray(),
                            IgnoreCase = ignoreCase,
                            IgnoreInvalid = ignoreErrors,
                            Language = language,
                            DeletePreviousAliases = deletePrevious
                        }
                    );
                    
                    // UIDs and errors pile up across batches so the final modals cover every
                    // batch, and the progress text shows the running total.
                    importedAliases.AddRange(importResponse.UIDs);
                    errors.AddRange(importResponse.Errors);
                    pm.Message($"Successfully imported {importedAliases.Count} aliases so far".T());
                }
            }
            finally {
                // Runs even if a batch throws, so the spinner always closes and the results
                // gathered before the failure are still shown; the exception then continues past
                // this block.
                pm.Hide();

                if (errors.Count > 0) {
                    UI.Modal(UI.TextBlock("Error importing aliases".T()).SemiBold().Danger())
                        .Content(UI.Stack(Stack.Orientation.Vertical)
                            .Children(
                                errors.Select(err => UI.TextBlock(err).Small().TextLeft()).ToArray()
                            )
                        )
                        .MinWidth(80.vw())
                        .LightDismiss()
                        .ShowCloseButton()
                        .Show();
                }

                // The search is limited to the new UIDs with the "_Alias" type facet, so the modal
                // lists only what this import created.
                if (importedAliases.Count > 0) {
                    var searchArea = UI.SearchArea(true);
                    searchArea
                        .OnSearch(sr =>
                            sr.WithTargetUIDs(importedAliases.ToArray())
                                .SetBeforeTypesFacet("_Alias")
                        )
                        .TriggerSearch();

                    UI.Modal(UI.TextBlock("Imported {0} aliases".T(importedAliases.Count)).SemiBold().Primary())
                        .MinWidth(80.vw())
                        .MinHeight(80.vh())
                        .Content(searchArea)
                        .LightDismiss()
                        .ShowCloseButton()
                        .Show();
                }
            }
        }

        /// <summary>
        /// A missing file is parsed as an empty string, so the load still finishes with no rows
        /// instead of failing.
        /// </summary>
        private Task LoadFileAsync(File selectedFile, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
            => LoadContentAsync(
                config => selectedFile == null ? Task.FromResult(CSV.Papa.parse(string.Empty, config)) : CSV.Papa.parseFileAsync(selectedFile, config),
                hasHeaderRow,
                delimiter,
                progressBar,
                submitButtonToDisableWhileWorking
            );
        
        private Task LoadFreeTextAsync(string text, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
            => LoadContentAsync(
                config => Task.FromResult(CSV.Papa.parse(text, config)),
                hasHeaderRow,
                delimiter,
                progressBar,
                submitButtonToDisableWhileWorking
            );

        /// <summary>
        /// Shared by both input modes: parses the content, refreshes the preview when its rows
        /// differ, and stores the result for import.
        /// </summary>
        private async Task LoadContentAsync(Func<CSV.Config, Task<CSV.Result>> contentReader, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking) {
            // Only the newest load writes the preview and the data; an older one that finishes
            // later stops at its next check. An emptied preview counts as not previewed.
            var load = ++_loadCount;
            // The button is disabled and the stored data dropped before the first await, so an
            // import cannot use stale data while a new parse is running.
            submitButtonToDisableWhileWorking.IsEnabled = false;
            _lastData = null;

            progressBar.Show();

            try {
                var csv = await contentReader(new CSV.Config {
                    delimiter = delimiter
                });
                // A newer load has started during parsing, so this one stops without touching
                // shared state.
                if (load != _loadCount) return;

                var rows = ParseCsvData(csv, hasHeaderRow);

                // Blank keys are filtered here because ParseCsvData trims a whitespace-only first
                // cell to "" and still keeps that row.
                var firstFiveRowsWithKeys = rows
                    .Where(row => !String.IsNullOrWhiteSpace(row.Key))
                    .Take(DataToPreviewCount)
                    .ToArray();
                // Rows are compared by key, alias count and each alias in order. Identical rows
                // skip the re-render, while a single changed alias in any row forces one.
                var previewWillChangeWithNewData = _lastPreviewed == null || _lastPreviewed.Length != firstFiveRowsWithKeys.Length ||
                    _lastPreviewed
                        .Zip(firstFiveRowsWithKeys, (entry, newEntry) => entry.Key != newEntry.Key || entry.Aliases.Length != newEntry.Aliases.Length || entry.Aliases.Zip(newEntry.Aliases, (aliasOld, aliasNew) => aliasOld != aliasNew).Any(aliasChanged => aliasChanged))
                        .Any(entryChanged => entryChanged);
                
                if (previewWillChangeWithNewData) {
                    // The preview is cleared and marked empty before the async render, so a load
                    // that stops halfway leaves _lastPreviewed null and the next load draws it
                    // again.
                    _previewTable.Clear();
                    _lastPreviewed = null;

                    // The check is passed down so the render can stop after its query if a newer
                    // load has started by then.
                    await RenderPreviewIntoAsync(_previewTable, firstFiveRowsWithKeys, _nodeType, () => load == _loadCount);
                    if (load != _loadCount) return;

                    _lastPreviewed = firstFiveRowsWithKeys;
                }

                // Data is stored and the button enabled only after the preview step, and only by
                // the newest load.
                _lastData = csv;
                submitButtonToDisableWhileWorking.IsEnabled = true;
            }
            finally {
                // The bar fades on success, on an early return and on an exception.
                progressBar.Fade();
            }
        }
        
        

        /// <summary>
        /// Looks up every previewed key with one query and shows each row either as the node next
        /// to its aliases or as an invalid-key notice.
        /// </summary>
        private static async Task RenderPreviewIntoAsync(Stack container, ReadOnlyArray<(string Key, ReadOnlyArray<string> Aliases)> rowsToPreview, string nodeType, Func<bool> isCurrent) {
            if (!SchemaManager.Nodes.TryGetValue(nodeType, out var schema))
                throw new Exception("Alias Preview: Couldn't retrieve schema for node type " + nodeType);

            var firstFiveNodes = await Query
                .StartAt(nodeType, rowsToPreview.Select(row => row.Key).ToArray())
                .GetAsync();
            // A stale load adds nothing to the container, which the caller has already cleared.
            if (!isCurrent()) return;

            // Indexed by the schema's key field; ToDictionary requires the returned key values to
            // be distinct.
            var firstFiveNodesByKey = firstFiveNodes
                .Nodes
                .ToDictionary(n => n.GetString(schema.Key));

            var nodeRenderer = NodeRenderer.GetFor(nodeType);
            foreach (var (key, aliases) in rowsToPreview) {
                // A key with no matching node is shown in red instead of a node card.
                if (!firstFiveNodesByKey.TryGetValue(key, out var node)) {
                    container.Add(
                        UI.TextBlock($"Invalid key: {key}".T())
                            .SemiBold()
                            .Danger()
                            .Padding("8px 24px")
                    );
                    
                    continue;
                }
                
                // The compact node view is built inside Defer rather than during this loop.
                var renderedNode = UI.Defer(async () => {
                    return nodeRenderer.CompactView(node).Merge();
                });
                
                // Falls back to a placeholder text when the row has no aliases.
                var renderedAliases = UI.Stack()
                    .Children(
                        UI.TextBlock("Aliases:".T()).SemiBold(),
                        UI
                            .If(aliases.Any(), 
                                UI.Stack()
                                    .Children(
                                        aliases.Select(alias => UI.TextBlock(alias))
                                    ),
                                UI.TextBlock("- No aliases specified -".T()).Secondary()
                            )
                    )
                    .P(8);

                container.Add(
                    UI.HStack().Children(
                        renderedNode.Width(50.percent()),
                        renderedAliases.Width(50.percent())
                    )
                );
            }
        }

        private const int DataToPreviewCount = 5;

        /// <summary>
        /// Turns raw CSV rows into key/alias tuples lazily, so each call walks csv.data again. The
        /// first cell, trimmed, is the key and the remaining non-blank cells, trimmed, are aliases.
        /// For example ["  K1 ", "", " a ", "b"] yields ("K1", ["a", "b"]). With a header row, row
        /// 0 is dropped whatever it contains; empty rows and rows of only whitespace are dropped
        /// too.
        /// </summary>
        private static IEnumerable<(string Key, ReadOnlyArray<string> Aliases)> ParseCsvData(CSV.Result csv, bool hasHeaderRow) {
            return csv.data
                .Select((row, index) => {
                    // if there's a header row and we're on the first item, skip it
                    if (index == 0 && hasHeaderRow) return (default, default);

                    // if missing or a row of all spaces, then skip
                    if (!row.Any() || row.All(String.IsNullOrWhiteSpace)) return (default, default);

                    return (
                        Key: row.First().Trim(),

                        // The rest of the cells, excluding whitespace before and after any values
                        Aliases: row.Skip(1)
                            .Where(value => !String.IsNullOrWhiteSpace(value))
                            .Select(value => value.Trim())
                            .ToArray()
                            .AsReadOnlyArray()
                    );
                })
                // we could filter instead of map to default and then filter out defaults, this is just easier
                .Where(row => row.Key != default);
        }
    }
}
