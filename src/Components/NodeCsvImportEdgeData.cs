/*
 * Builds a two-pane screen for importing connections between nodes from delimited text, with the
 * data source and settings on the left and a preview of up to five connections on the right. Every
 * change of source, node or edge type, delimiter or error toggle re-parses the data through
 * LoadContentAsync. That method keeps the parsed result in _lastData, re-renders the preview only
 * when its inputs differ from _lastPreviewed, and enables Import when at least one row has both
 * keys. _loadCount marks the newest load so overlapping async loads do not overwrite each other's
 * results. Import re-reads _lastData and sends it to the server in batches of 100 through
 * ImportConnectionsAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.FrontEnd.Helpers.CSV;
using Mosaik.Schema.DataImport;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Mosaik.UI;
using static Tesserae.UI;

namespace Mosaik.Components
{
    using UI = Tesserae.UI;

    sealed class NodeCsvImportEdgeData : IComponent
    {
        /// <summary>
        /// One shared instance is written by the dropdown, toggle and delimiter callbacks and read
        /// by loads and imports, so each run uses the values as they stand at that moment.
        /// </summary>
        sealed class Options
        {
            public string FromNodeType { get; set; }
            public string OutwardEdgeType { get; set; }
            public string ToNodeType { get; set; }
            public string ReturnEdgeType { get; set; }
            /// <summary>
            /// Passed to the parser config; it starts null and is set only by the delimiter
            /// dropdown's item callbacks.
            /// </summary>
            public string Delimiter { get; set; }
            public bool IgnoreErrors { get; set; }
        }

        readonly Stack _previewTable;
        readonly SplitView _splitView;

        /// <summary>
        /// Parsed result of the newest completed load. It is null while a load runs or after one
        /// fails, and in either case Import does nothing.
        /// </summary>
        Result _lastData;
        /// <summary>
        /// Node types and preview rows last rendered, used to skip re-rendering when a reload would
        /// show the same connections.
        /// </summary>
        CachedPreview _lastPreviewed;
        /// <summary>
        /// Incremented by every load; a load whose captured value no longer equals this field has
        /// been superseded.
        /// </summary>
        int _loadCount;

        public NodeCsvImportEdgeData()
        {
            // Created before CreatePreviewTable runs, because that method places this same stack
            // into its layout and later loads clear and fill it.
            _previewTable = UI.Stack().Scroll();
            _splitView = UI.SplitView().LeftIsSmaller(350.px()).S().NoSplitter();
            _splitView.Left(CreateSettings().Scroll(), "var(--tss-secondary-background-color)");
            _splitView.Right(CreatePreviewTable().Scroll(), "");

            _lastData = null;
            _lastPreviewed = null;
        }

        public HTMLElement Render() => _splitView.Render();

        IComponent CreatePreviewTable()
        {
            return UI.Stack()
                .Children(
                    UI.TextBlock("Preview (first five connections only)".t()).SemiBold().Primary().PB(16),
                    _previewTable
                )
                .P(16).S();
        }

        IComponent CreateSettings()
        {
            return GetImportDataTab().P(16).S();
        }

        IComponent GetImportDataTab()
        {
            var validator = new Validator();
            var options = new Options();

            var importButton = UI.Button("Import".t()).SetIcon("fal fa-file-import").Primary()
                .OnClick((sender, _) =>
                {
                    // The validator covers the three required dropdowns; the button itself stays
                    // disabled until a load finds at least one row with both keys.
                    if (validator.IsValid)
                        // intentionially call this without await
                        ImportConnectionsAsync(options).FireAndForget();
                })
                .Disabled();
            var progressBar = UI.ProgressIndicator().Indeterminated().Fade();

            FileSelector fileSelector = UI.FileSelector()
                .Validation(
                    fs => fs.SelectedFile is null ? "Select a csv file".t() : null)
                .OnFileSelected((fs, file) =>
                {
                    // Selecting a file parses it at once with the current options, so the preview
                    // and Import button follow the new file.
                    LoadFileAsync(file, options, progressBar, importButton).FireAndForget();
                })
                .SetAccepts(".csv,.tsv");

            // Holds the pending timer handle so each keystroke cancels the previous scheduled
            // reload; parsing waits 250 ms of no typing, or 1000 ms once the text exceeds 200
            // characters.
            double reloadCallback = 0;
            var manualTextEntry = UI.TextArea("")
                .SetPlaceholder("Type one entry per line (separated by the delimiter chosen below).\n\nWe'll automatically refresh the preview as you type.".t()).Height(200.px())
                .OnInput((textArea, _) =>
                {
                    window.clearTimeout(reloadCallback);
                    reloadCallback = window.setTimeout(
                            _ => LoadFreeTextAsync(textArea.Text, options, progressBar, importButton)
                                .FireAndForget(),
                            textArea.Text.Length > 200 ? 1000 : 250);
                })
                ;
            // The selected tab, not the input that last changed, decides which source
            // ReloadPreview reads.
            var pivot = UI.Pivot()
                .Pivot("file", "File".t().PivotTitle(), () => fileSelector, false)
                .Pivot("free-text", "Free Text".t().PivotTitle(), () => manualTextEntry, true)
                .Select("file")
                ;

            var fromNodeType = NodeTypesSingleSelectDropdown(null, null, true, false)
                .Validation(
                    dropdown => dropdown.SelectedItem.HasValue ? null : "required".t(),
                    validator
                );
            
            var edgeType = EdgeTypesSingleSelectDropdown(null, null, false, true)
                .Validation(
                    dropdown => dropdown.SelectedItem.HasValue ? null : "required".t(),
                    validator
                );

            var toNodeType = NodeTypesSingleSelectDropdown(null, null, true, false)
                .Validation(
                    dropdown => dropdown.SelectedItem.HasValue ? null : "required".t(),
                    validator
                );

            // Has no validator, so it may stay empty and its option then remains null.
            var returnEdgeType = EdgeTypesSingleSelectDropdown(null, null, true, true);

            Notify(fromNodeType, value => options.FromNodeType = value);
            Notify(edgeType, value => options.OutwardEdgeType = value);
            Notify(toNodeType, value => options.ToNodeType = value);
            Notify(returnEdgeType, value => options.ReturnEdgeType = value);

            var ignoreErrors = UI.Toggle("Ignore all errors".t(), "Stop on first error".t()).Checked();
            // Updates the option and the preview; with errors not ignored, the import sends no
            // further batch after one that reported errors.
            ignoreErrors.AsObservable().Observe(newValue =>
                {
                    options.IgnoreErrors = newValue;
                    ReloadPreview();
                });

            var separatorDropdown = UI.Dropdown()
                .Items(UI.DropdownItem(",").OnSelected(_ => { options.Delimiter = ","; ReloadPreview(); }).Selected(),
                    UI.DropdownItem(";").OnSelected(_ => { options.Delimiter = ";"; ReloadPreview(); }),
                    UI.DropdownItem("|").OnSelected(_ => { options.Delimiter = "|"; ReloadPreview(); }),
                    UI.DropdownItem("tab".t()).OnSelected(_ => { options.Delimiter = "\t"; ReloadPreview(); }),
                    UI.DropdownItem("space".t()).OnSelected(_ => { options.Delimiter = " "; ReloadPreview(); })
                );

            // Only later changes are observed, so each option stays null until the user picks a
            // value; every change both stores the value and reloads the preview.
            void Notify(SingleSelectTypedDropdown<string> dropdown, Action<string> update)
            {
                dropdown.AsObservable().ObserveFutureChanges(newValue =>
                {
                    update(newValue.GetValueOrDefault(null));
                    ReloadPreview();
                });
            }
            
            void ReloadPreview()
            {
                // With no file selected, LoadFileAsync parses an empty string, which yields no
                // rows, empties the preview and leaves Import disabled.
                if (pivot.SelectedTab == "file")
                    LoadFileAsync(fileSelector?.SelectedFile, options, progressBar, importButton).FireAndForget();
                else
                    LoadFreeTextAsync(manualTextEntry.Text, options, progressBar, importButton).FireAndForget();
            }

            return UI.Stack().Children(
                UI.Stack().WS().Scroll().Children(
                    UI.TextBlock("Import Connections".t()).SemiBold().Primary().PB(16),
                    pivot,

                    UI.Stack().PT(32).Children(
                        UI.Label("From node type:".t()).Inline().AutoWidth().SetContent(fromNodeType).PB(8),
                        UI.Label("Edge type:".t()).Inline().AutoWidth().SetContent(edgeType).PB(8),
                        UI.Label("To node type:".t()).Inline().AutoWidth().SetContent(toNodeType).PB(8),
                        UI.Label("Return edge type:".t()).Inline().AutoWidth().SetContent(returnEdgeType).PB(8),
                        UI.TextBlock("The return edge type is optional and may be left blank if one-way connections are desired").XSmall().Secondary()
                            .Padding("0 8px 8px 8px"),
                        UI.Label("Ignore errors:".t()).Inline().AutoWidth().SetContent(ignoreErrors).PB(8),
                        UI.Label("Delimiter:".t()).Inline().AutoWidth().SetContent(separatorDropdown)
                    )
                ),
                UI.Raw().Height(10.px()).Grow(1),
                importButton.AlignCenter().PT(32),
                progressBar
            );
        }

        /// <summary>
        /// Parses _lastData again rather than reusing the preview rows, uploads it in batches, and
        /// reports totals and errors in modals once uploading ends or fails.
        /// </summary>
        async Task ImportConnectionsAsync(Options options)
        {
            // LoadContentAsync clears _lastData when it starts, so an import requested while a
            // reload is running does nothing.
            if (_lastData == null)
                return; // no data to import

            // show a progress modal to prevent the user from doing anything while the import is taking place
            var pm = UI.ProgressModal().Title("CSV Import".t()).Message("Loading content...".t()).ProgressSpin().Show();

            var successCount = 0;
            var errors = new System.Collections.Generic.List<string>();

            // Adds to the successCount and errors declared above, which each later batch and the
            // final report read.
            async Task UploadBatch(System.Collections.Generic.List<(string from, string to)> connectionsToImport)
            {
                // do the import
                var result = await Mosaik.API.Nodes.AddEdges(new Mosaik.Schema.AddEdgesRequest {
                    FromNodeType = options.FromNodeType,
                    OutwardEdgeType = options.OutwardEdgeType,
                    ToNodeType = options.ToNodeType,
                    ReturnEdgeType = options.ReturnEdgeType,
                    Connections = connectionsToImport.Select(entry => new Mosaik.Schema.AddEdgesRequest.Connection
                    {
                        FromKey = entry.from,
                        ToKey = entry.to,
                    }).ToArray()
                });

                successCount += result.NumberOfConnectionsSuccessfullyProcessed;
                errors.AddRange(result.Errors);

                pm.Message(T.t($"Successfully imported {successCount} aliases so far"));
            }

            try
            {
                // the data may be huge, so we need to read this in batches.

                var toImport = new System.Collections.Generic.List<(string from, string to)>();

                // Every row ParseCsvData yields is sent, including rows with a blank or missing
                // second cell that the preview filter skips.
                foreach (var row in ParseCsvData(_lastData))
                {
                    toImport.Add(row);

                    // For 250 rows this sends 100, then 100, and the last 50 go out after the
                    // loop.
                    if (toImport.Count >= 100)
                    {
                        await UploadBatch(toImport);
                        
                        // Cleared before the possible break, so the leftover upload after the loop
                        // does not resend this batch.
                        toImport.Clear();
                        if (!options.IgnoreErrors && errors.Count > 0) break;
                    }
                }
                if (toImport.Any()) await UploadBatch(toImport);
            }
            finally
            {
                // Runs even when a request throws, so the progress modal always closes and
                // whatever totals were gathered are still shown.
                pm.Hide();

                if (errors.Count > 0)
                {
                    // we could replace this with a selectiontable but we don't
                    // currently have one of those.

                    var modal =
                        UI.Modal(UI.TextBlock("Error importing aliases".t()).Danger().SemiBold())
                            .Content(
                                UI.Stack().Children(
                                    errors.Select(
                                        err => UI.TextBlock(err).Small().TextLeft()
                                    ).ToArray())
                            )
                            .MinWidth(80.vw())
                            .LightDismiss()
                            .ShowCloseButton();

                    modal.Show();
                }

                // Independent of the error check, so a partly failed import shows both the error
                // modal and this one.
                if (successCount > 0)
                {
                    var modal =
                        UI.Modal(UI.TextBlock("Successful imported".t()).SemiBold())
                            .Content(UI.TextBlock(T.t($"Imported {successCount} connections")))
                            .MinWidth(80.vw())
                            .LightDismiss()
                            .ShowCloseButton();
                    
                    modal.Show();
                }
            }
        }

        /// <summary>
        /// Wraps the file in a parser call for LoadContentAsync; a null file is parsed as empty
        /// text so the same path clears the preview.
        /// </summary>
        Task LoadFileAsync(File selectedFile, Options options, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            return LoadContentAsync(
                config => selectedFile == null
                    ? Task.FromResult(Papa.parse("", config))
                    : Papa.parseFileAsync(selectedFile, config),
                options,
                progressBar,
                submitButtonToDisableWhileWorking
            );
        }

        /// <summary>
        /// The text is parsed synchronously and wrapped in a completed task to fit the shared
        /// reader signature.
        /// </summary>
        Task LoadFreeTextAsync(string text, Options options, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            return LoadContentAsync(
                config => Task.FromResult(Papa.parse(text, config)),
                options,
                progressBar,
                submitButtonToDisableWhileWorking
            );
        }

        /// <summary>
        /// Runs the reader with the chosen delimiter, derives up to five complete rows, refreshes
        /// the preview if needed, then publishes the result and button state.
        /// </summary>
        async Task LoadContentAsync(Func<Config, Task<Result>> contentReader, Options options, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            // Only the newest load writes the preview and the data; an older one that finishes
            // later stops at its next check. An emptied preview counts as not previewed.
            var load = ++_loadCount;
            // Disabling the button and clearing the data first means nothing can be imported from
            // a stale parse while this load runs.
            submitButtonToDisableWhileWorking.IsEnabled = false;
            _lastData = null;

            progressBar.Show();

            try
            {
                var csv = await contentReader(
                    new Config
                    {
                        delimiter = options.Delimiter,
                    }
                );
                // A newer load has started during parsing, so this result is dropped without
                // touching the preview or data.
                if (load != _loadCount) return;

                var rows = ParseCsvData(csv);

                // Only rows with both keys non-blank count; from rows a,b / c, / d,e the preview
                // gets (a,b) and (d,e).
                var firstFiveRows = rows.Where(
                        row => !string.IsNullOrWhiteSpace(row.from) && !string.IsNullOrWhiteSpace(row.to)
                    )
                    .Take(5).ToArray();

                // Edge types, delimiter and error setting are not compared, so changing only those
                // re-parses but keeps the rendered preview when the rows come out the same.
                var previewWillChangeWithNewData = _lastPreviewed == null || _lastPreviewed.FromNodeType != options.FromNodeType
                                               || _lastPreviewed.ToNodeType != options.ToNodeType
                                               || _lastPreviewed.Connections.Length != firstFiveRows.Length
                                               || _lastPreviewed.Connections.Zip(firstFiveRows, (x, y) => x.from != y.from || x.to != y.to)
                                                   .Any(entryChanged => entryChanged);

                // there's basically no point re-rendering the preview if all we're doing is changing witespace or comments

                if (previewWillChangeWithNewData)
                {
                    // The cache is dropped along with the table, so the cache never describes
                    // content that is no longer shown.
                    _previewTable.Clear();
                    _lastPreviewed = null;
                    await RenderPreviewIntoAsync(_previewTable, firstFiveRows, options, () => load == _loadCount);
                    if (load != _loadCount) return;
                    // The cache is updated only after rendering succeeds, so a failed render
                    // leaves no cache and the next reload tries again.
                    _lastPreviewed = new CachedPreview {
                        FromNodeType = options.FromNodeType,
                        ToNodeType = options.ToNodeType,
                        Connections = firstFiveRows
                    };
                }

                // Set only after the preview step, so a render that throws leaves _lastData null
                // and Import disabled.
                _lastData = csv;
                // Enabled only when the preview filter kept at least one row, not merely when
                // parsing produced rows.
                submitButtonToDisableWhileWorking.IsEnabled =  firstFiveRows.Any();
            }
            finally
            {
                // On failure the bar still fades, while the button stays disabled and _lastData
                // stays null from the start of the load.
                progressBar.Fade();
            }
        }

        /// <summary>
        /// Snapshot of the inputs that decide what the preview shows, compared field by field
        /// before re-rendering.
        /// </summary>
        sealed class CachedPreview
        {
            public string FromNodeType { get; set; }
            public string ToNodeType { get; set;}
            public ReadOnlyArray<(string from, string to)> Connections { get; set; }
        }
        
        /// <summary>
        /// Returns without rendering anything while either node type is blank, and throws if a
        /// chosen type has no schema; otherwise it looks up the keys and adds one row per
        /// connection.
        /// </summary>
        static async Task RenderPreviewIntoAsync(Stack container, ReadOnlyArray<(string from, string to)> rowsToPreview, Options options, Func<bool> isCurrent)
        {
            // test the data type without attempting to do anything with it

            if (string.IsNullOrWhiteSpace(options.FromNodeType) || string.IsNullOrWhiteSpace(options.ToNodeType))
                return;

            if (!Mosaik.SchemaManager.Nodes.TryGetValue(options.FromNodeType, out var fromNodeTypeSchema))
                throw new Exception("Edge Import Preview: Couldn't retrieve schema for 'from' node type " + options.FromNodeType);

            if (!Mosaik.SchemaManager.Nodes.TryGetValue(options.ToNodeType, out var toNodeTypeSchema))
                throw new Exception("Edge Import Preview: Couldn't retrieve schema for 'to' node type " + options.ToNodeType);

            // Retrieved once per call and reused for every preview row of the matching side.
            var fromNodeRenderer = NodeRenderer.GetFor(options.FromNodeType);
            var toNodeRenderer = NodeRenderer.GetFor(options.ToNodeType);
            
            // One query per node type fetches all preview keys at once; results are indexed by
            // each node's schema key value so rows can find their node by the CSV key.
            var firstFiveFromNodes = (await API.Query.StartAt(options.FromNodeType, rowsToPreview.Select(row => row.from).ToArray()).GetAsync())
                .Nodes
                .ToDictionary(n => n.GetString(fromNodeTypeSchema.Key));

            var firstFiveToNodes = (await API.Query.StartAt(options.ToNodeType, rowsToPreview.Select(row => row.to).ToArray()).GetAsync())
                .Nodes.ToDictionary(n => n.GetString(toNodeTypeSchema.Key));
            // Both queries are awaited before this check, so a superseded load adds no rows to the
            // shared container.
            if (!isCurrent()) return;

            foreach (var (fromKey, toKey) in rowsToPreview)
            {
                // A key that the query did not return is shown as a red invalid-key line instead
                // of a node view.
                var renderedFromNode = UI.If(firstFiveFromNodes.TryGetValue(fromKey, out var fromNode),
                    UI.Defer(async () =>
                    {
                        return fromNodeRenderer.CompactView(fromNode).Merge();
                    })
                    ,
                    UI.TextBlock(
                        T.t($"Invalid key: {fromKey}")
                    ).SemiBold().Danger()
                    .Padding("8px 24px")
                );

                var renderedToNode = UI.If(firstFiveToNodes.TryGetValue(toKey, out var toNode),
                    UI.Defer(async () =>
                    {
                        return toNodeRenderer.CompactView(toNode).Merge();
                    })
                    ,
                    UI.TextBlock(
                        T.t($"Invalid key: {toKey}")
                    ).SemiBold().Danger()
                        .Padding("8px 24px")
                );
                // Each connection becomes one row with the two sides at 49% width each.
                container.Add(
                    UI.HStack().Children(
                        renderedFromNode.Width(49.percent()),
                        renderedToNode.Width(49.percent())
                    ));
            }
        }

        /// <summary>
        /// Lazily maps parsed rows to key pairs; rows that are empty or all whitespace are dropped,
        /// and cells after the second are ignored.
        /// </summary>
        static System.Collections.Generic.IEnumerable<(string from, string to)> ParseCsvData(Result csv)
        {
            return csv.data
                .Select(row =>
                {
                    // Empty lines or lines with nothing in them at all are probably just
                    // the end of the file.

                    if (!row.Any() || row.All(string.IsNullOrWhiteSpace))
                    {
                        return (from: (string) null, to: (string) null);
                    }

                    // A row ["  a ", "b", "c"] becomes (a, b); a one-cell row ["a"] becomes (a,
                    // null).
                    return (from: row.First().Trim(), to: row.Skip(1).FirstOrDefault()?.Trim());
                }).Where(row => row.from != null);
        }
    }
}
