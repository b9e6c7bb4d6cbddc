/*
 * Imports delimited text, either from an uploaded .csv/.tsv file or from text typed into a box, as
 * nodes of an existing schema or of a new schema built from the columns. The left pane holds the
 * input controls and the right pane holds a column-mapping table. Every change to the input,
 * header flag, delimiter or schema choice re-parses the content through LoadContentAsync, which
 * builds ColumnDefinition entries and hands them to RenderColumnInterface; the rendered columns
 * and the parsed result are kept in fields. Clicking Import runs ImportDataAsync, which may first
 * create the schema and then sends rows to the server in batches. The schema choice and the
 * remembered key, keep and field-name choices for a new schema are shared between these steps
 * through instance fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Mosaik.UI;
using static Tesserae.UI;
using Mosaik.Helpers;
using Mosaik.Schema;
using Mosaik.Schema.DataImport;

namespace Mosaik.Components
{
    internal sealed class NodeCsvImportNodeData : IComponent
    {
        /// <summary>
        /// Scrollable container for the mapping rows; CreateTable places this same instance once,
        /// and each load clears and refills it.
        /// </summary>
        readonly Stack _table;
        readonly bool _hideTitle;
        /// <summary>
        /// When set, the schema list is narrowed to this name and the "Import as" selector is
        /// hidden; CreateSchemaSelectors calls Single on that list, so exactly one schema with the
        /// name must exist.
        /// </summary>
        readonly string _forceNodeType;
        readonly SplitView _splitView;

        /// <summary>
        /// Schema that rows are imported into; null while a new schema is being created.
        /// </summary>
        SchemaDefinition _selectedSchema;
        /// <summary>
        /// Columns from the last render. Toggles and field editors change their Ignore and
        /// FieldName in place, and ImportDataAsync and CreateSchemaAsync read them from here.
        /// </summary>
        ColumnDefinition[] _columns;
        /// <summary>
        /// Parsed content from the last load. It is cleared at the start of each load and set again
        /// only after the mapping table renders, so Import does nothing while a load is running or
        /// after a failed parse.
        /// </summary>
        FrontEnd.Helpers.CSV.Result _lastData;
        bool _createNewSchema = false;
        /// <summary>
        /// Field names typed for a new schema, keyed by original column name, so edits survive
        /// re-parsing; replaced with an empty map when "Create new" is chosen.
        /// </summary>
        Dictionary<string, string> _newSchemaColumnToFieldName;
        /// <summary>
        /// Keep/ignore choice per original column name, kept across re-parses. When the map is
        /// empty, RenderColumnInterface treats the render as the first display.
        /// </summary>
        readonly Dictionary<string, bool> _newSchemaKeepColumn = new();
        /// <summary>
        /// Column chosen as the key of a new schema. RenderColumnInterface matches it by
        /// OriginalName after a re-parse, and CreateSchemaAsync matches it by FieldName.
        /// </summary>
        ColumnDefinition _newSchemaColumnForKey;
        /// <summary>
        /// Name box for a new schema. It is reused across renders so the typed name is kept, and it
        /// is set to null when "Create new" is chosen again.
        /// </summary>
        TextBox _newSchemaName;

        /// <summary>
        /// Opens a fresh instance, with no forced node type and the title shown, in a light-dismiss
        /// modal covering 80% of the viewport in each direction.
        /// </summary>
        public static void ShowAsModal()
        {
            Modal modal = Modal(
                TextBlock(T.t("Import Data from CSV"))
                .Primary()
                .SemiBold())
                .ShowCloseButton()
                .LightDismiss()
                .Width(80.vw())
                .Height(80.vh())
                .NoContentPadding();

            modal.Content(new NodeCsvImportNodeData());
            modal.Show();
        }

        /// <summary>
        /// Builds the whole UI at construction: settings on a fixed 350px left side, mapping table
        /// on the right. Building the settings also enumerates the schema selectors, so a forced
        /// node type is resolved here.
        /// </summary>
        public NodeCsvImportNodeData(string forceNodeType = null, bool hideTitle = false)
        {
            _table = ScrollBar.Scroll(Stack());
            _forceNodeType = forceNodeType;
            _hideTitle = hideTitle;

            _splitView = Tesserae.UI.SplitView()
                           .LeftIsSmaller(350.px())
                           .NoSplitter()
                           .S();

            _splitView.Left(
                CreateSettings().Scroll(),
                "var(--tss-secondary-background-color)");

            _splitView.Right(
                CreateTable().Scroll(),
                "");
        }

        public HTMLElement Render() => _splitView.Render();

        /// <summary>
        /// Puts a heading above _table; later loads change only the rows inside _table.
        /// </summary>
        IComponent CreateTable()
        {
            return Stack()
                   .Children(
                        TextBlock(T.t("Mapping Settings"))
                        .Primary()
                        .SemiBold()
                        .PB(16),
                        _table
                   )
                   .S()
                   .P(16);
        }

        IComponent CreateSettings()
        {
            return GetImportDataTab().P(16).S();
        }

        /// <summary>
        /// Creates the input controls and wires them together through closures over local state:
        /// the current delimiter, the pending debounce timer and the selected tab. The query-string
        /// flags noheaders=1 and freetext=1 set the initial header toggle and tab.
        /// </summary>
        IComponent GetImportDataTab()
        {
            bool noHeaders = RouteQueryString.TryToGet("noheaders") == "1";

            // All the UI Components

            Toggle
                hasHeader = Toggle(T.t("CSV has headers"), T.t("No headers"))
                .Checked(!noHeaders),
                ignoreErrors = Toggle(T.t("Ignore all errors"), T.t("Stop on first error"))
                                .Checked(true);

            // Empty until a delimiter item's OnSelected handler runs; the current value is passed
            // into every load.
            string
                delimiter = "";

            ProgressIndicator
                progressBar = ProgressIndicator()
                             .Indeterminated()
                             .Fade();

            Button
                importButton = Button(T.t("Import"))
                              .SetIcon("fal fa-file-import")
                              .Primary();

            // Choosing a file starts a load at once, using the header flag and delimiter as they
            // are at that moment.
            FileSelector
                fileSelector = FileSelector()
                             .Validation(fs => fs.SelectedFile == null ? T.t("Select a csv file") : null)
                             .OnFileSelected((fs, file) => LoadFileAsync(file, hasHeader.IsChecked, delimiter, progressBar, importButton).FireAndForget())
                             .SetAccepts(".csv,.tsv");

            // Debounce delays in milliseconds: text longer than 200 characters waits 1000 ms after
            // the last keystroke, shorter text waits 250 ms.
            const int EXTRA_TIME_TO_WAIT_FOR_USER_TO_FINISH_TYPING = 1000;
            double reloadCallback = 0;

            TextArea
                manualTextEntry = TextArea("")
                                 .Height(200.px())
                                 .SetPlaceholder(T.t("Type one entry per line (separated by the delimiter chosen below).\n\nWe'll automatically refresh the mapping settings as you type."))
                                 .OnInput(
                                    (textArea, _) =>
                                    {
                                        // Each keystroke cancels the pending reload and schedules
                                        // a new one, so only the last keystroke in a burst causes
                                        // a parse. For example, typing into a 300-character text
                                        // parses once, one second after typing stops.
                                        window.clearTimeout(reloadCallback);
                                        reloadCallback = window.setTimeout(delegate {
                                            LoadFreeTextAsync(textArea.Text, hasHeader.IsChecked, delimiter, progressBar, importButton).FireAndForget();
                                        }, textArea.Text.Length > 200 ? EXTRA_TIME_TO_WAIT_FOR_USER_TO_FINISH_TYPING : 250);
                                    });

            // A copy of the known node schemas, so RemoveAll does not change the SchemaManager
            // collection.
            List<SchemaDefinition> existingSchemas = SchemaManager.Nodes.Values.ToList();
            if (!string.IsNullOrEmpty(_forceNodeType))
            {
                existingSchemas.RemoveAll(s => s.Name != _forceNodeType);
            }

            // Starts disabled; LoadContentAsync enables it only after content has parsed and its
            // columns have rendered.
            importButton
                .OnClick(() => ImportDataAsync(hasHeader.IsChecked, ignoreErrors.IsChecked).FireAndForget())
                .Disabled(true);

            bool showFreeText = RouteQueryString.TryToGet("freetext") == "1";
            // Although free text is marked as the default tab, Select picks the file tab unless
            // freetext=1 is in the query string.
            var pivot = Tesserae.UI.Pivot()
                        .Pivot("file", PivotTitle(T.t("File")), () => fileSelector)
                        .Pivot("free-text", PivotTitle(T.t("Free Text")), () => manualTextEntry, isDefault: true)
                        .Select(showFreeText ? "free-text" : "file");

            // Both toggles re-parse the current input. Ignore errors affects only the import
            // request, but it reloads the input too.
            hasHeader.OnChange((t, e) => delegateReload());
            ignoreErrors.OnChange((t, e) => delegateReload());


            // The schema items call delegateReload, a local function declared below; C# lets a
            // local function be used before its declaration.
            Dropdown existingSchemasDropdown = Dropdown().Items(CreateSchemaSelectors(existingSchemas, triggerReload: delegateReload).ToArray());
            Dropdown delimiterDropdown = Dropdown().Items(
                DropdownItem(",", "").OnSelected(delegate { delimiter = ","; delegateReload(); }).Selected(),
                DropdownItem(";", "").OnSelected(delegate { delimiter = ";"; delegateReload(); }),
                DropdownItem("|", "").OnSelected(delegate { delimiter = "|"; delegateReload(); }),
                DropdownItem(T.t("tab"), "").OnSelected(delegate { delimiter = "\t"; delegateReload(); }),
                DropdownItem(T.t("space"), "").OnSelected(delegate { delimiter = " "; delegateReload(); })
                );

            // Re-parses whichever tab is showing with the current settings. The file path does
            // nothing until a file is chosen, and the text path does nothing for blank text.
            void delegateReload()
            {
                if (pivot.SelectedTab == "file")
                    LoadFileAsync(fileSelector?.SelectedFile, hasHeader.IsChecked, delimiter, progressBar, importButton).FireAndForget();
                else
                    LoadFreeTextAsync(manualTextEntry.Text, hasHeader.IsChecked, delimiter, progressBar, importButton).FireAndForget();
            }

            // The schema selector appears only without a forced node type. The growing empty Raw
            // pushes the Import button and progress bar to the bottom.
            return Stack()
                .Children(
                     If(_hideTitle, Raw(), TextBlock(T.t("Import Data")).Primary().SemiBold().PB(16)),

                     Stack().Scroll().WS().Children(
                        If(string.IsNullOrEmpty(_forceNodeType), Label(T.t("Import as:")).SetContent(existingSchemasDropdown).PB(8), Raw()),

                        pivot,

                        Stack().PT(32).Children(
                            Label(T.t("Header:")).Inline().AutoWidth().SetContent(hasHeader).PB(8),

                            Label(T.t("Ignore errors:")).Inline().AutoWidth().SetContent(ignoreErrors).PB(8),

                            Label(T.t("Delimiter:")).Inline().AutoWidth().SetContent(delimiterDropdown)

                        )
                     ),

                     Raw().Grow().Height(10.px()),

                     importButton.AlignCenter().PT(32),

                     progressBar

                    );
        }

        /// <summary>
        /// Iterator, so its side effects run only when it is enumerated (ToArray in
        /// GetImportDataTab). With a forced node type it selects that single schema and yields no
        /// items. Otherwise it yields "Create new" first, then one item per existing schema.
        /// </summary>
        IEnumerable<Dropdown.Item> CreateSchemaSelectors(List<SchemaDefinition> existingSchemas, Action triggerReload)
        {
            if (!string.IsNullOrEmpty(_forceNodeType))
            {
                _selectedSchema = existingSchemas.Single();
                _createNewSchema = false;

                yield break;
            }

            // Choosing "Create new" clears every remembered new-schema choice (field names, keep
            // flags, key, name box), so earlier choices do not carry into the new schema.
            yield return DropdownItem(T.t("Create new"), "").OnSelected(delegate
            {
                _selectedSchema = null;
                _createNewSchema = true;
                _newSchemaColumnToFieldName = new();
                _newSchemaKeepColumn.Clear();
                _newSchemaColumnForKey = null;
                _newSchemaName = null;
                triggerReload();
            }).Selected();

            foreach (SchemaDefinition sd in existingSchemas)
            {
                yield return DropdownItem(sd.Name, "").OnSelected(delegate
                {
                    // Choosing an existing schema leaves the new-schema maps as they are; only the
                    // target and the mode change before the reload.
                    _selectedSchema = sd;
                    _createNewSchema = false;
                    triggerReload();
                });
            }
        }

        /// <summary>
        /// Does nothing without parsed data. For a new schema, the schema is created first, and a
        /// failure or cancel stops the import before any row is sent. Rows are then built lazily,
        /// sent in batches of 100, and the results shown once everything ends.
        /// </summary>
        async Task ImportDataAsync(bool hasHeaderRow, bool ignoreErrors)
        {
            if (_lastData is null) return;

            if (_createNewSchema)
            {
                bool ok = await CreateSchemaAsync();
                if (!ok)
                    return;
            }

            // Shown only after schema creation has succeeded, because CreateSchemaAsync opens its
            // own dialogs.
            ProgressModal pm = ProgressModal()
                            .Title(T.t("CSV Import"))
                            .Message(T.t("Loading content..."))
                            .ProgressSpin();
            pm.Show();

            var imported = new List<UID.UID128>();
            var errors = new List<string>();

            // Sends one batch. Rows whose values are all blank are dropped first, so an empty line
            // in the input creates no node. Returned UIDs and per-row errors are added to the
            // shared lists. A thrown exception shows a toast and skips that batch only, and the
            // outer loop goes on with the next one.
            async Task importListAsync(List<Dictionary<string, string>> nodes)
            {
                Dictionary<string, string>[] cleanedNodes =
                    nodes.Where(node => node.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
                         .ToArray();

                if (cleanedNodes.Any())
                {
                    try
                    {
                        ImportResponse ir = await API.Nodes.ImportNodes(
                            new NodesData()
                            {
                                NodeType = _createNewSchema ? _newSchemaName.Text : _selectedSchema.Name,
                                Nodes = cleanedNodes,
                                IgnoreInvalid = ignoreErrors,
                            });

                        imported.AddRange(ir.UIDs);
                        errors.AddRange(ir.Errors);

                        pm.Message(T.t($"Imported {imported.Count} nodes so far"));
                    }
                    catch (Exception E)
                    {
                        Tesserae.UI.Toast().Error(E.Message);
                    }
                }
            }

            try
            {
                // Each row becomes a field/value map plus the first field name that two kept
                // columns both map to, or null when there is no such clash.
                IEnumerable<(string firstDuplicateFieldFoundIfAny, Dictionary<string, string> fieldsAndValues)> rowsToImport;

                if (hasHeaderRow)
                {
                    // Header mode maps each kept header to its target field name. Headers are
                    // already distinct, so ToDictionary does not meet duplicate keys.
                    Dictionary<string, string> cols =
                        _columns.Where(c => !c.Ignore)
                                .ToDictionary(c => c.OriginalName, c => c.FieldName);

                    if (!cols.Any())
                    {
                        Tesserae.UI.Toast().Error("No columns selected");
                        // The throw leaves through the finally block below, which hides the
                        // progress modal and shows any collected results.
                        throw new Exception("No columns selected");
                    }

                    rowsToImport =
                        _lastData.dataWithHeader
                            .Select(row =>
                            {
                                Dictionary<string, string> nodeProps = new();

                                foreach (KeyValuePair<string, string> tuple in row)
                                {
                                    // Cells whose header is ignored, or is not in the column list,
                                    // are skipped.
                                    if (cols.TryGetValue(tuple.Key, out string colName))
                                    {
                                        string value = tuple.Value.Trim();  // Trim whitespace
                                        // TryAdd fails when two kept columns map to the same
                                        // field. For example, headers "Name" and "full name" both
                                        // mapped to field Name make the row return ("Name",
                                        // partial map), and the loop below stops the import.
                                        if (!nodeProps.TryAdd(colName, value))
                                            return (colName, nodeProps);
                                    }
                                }

                                return (null, nodeProps);
                            });
                }
                else
                {
                    // Without headers, columns are matched by their position in the row, which
                    // ColumnDefinition.Index keeps.
                    Dictionary<int, string> cols =
                        _columns.Where(c => !c.Ignore)
                                .ToDictionary(c => c.Index, c => c.FieldName);

                    if (!cols.Any())
                    {
                        Tesserae.UI.Toast().Error("No columns selected");
                        throw new Exception("No columns selected");
                    }

                    rowsToImport =
                        _lastData.data
                            .Select(row =>
                            {
                                Dictionary<string, string> f = new();
                                // Rows shorter than others just lack the missing fields; no
                                // padding is added.
                                for (int i = 0; i < row.Count; i++)
                                {
                                    if (cols.TryGetValue(i, out string colName))
                                    {
                                        string value = row[i].Trim();  // Trim whitespace
                                        if (!f.TryAdd(colName, value))
                                            return (colName, f);
                                    }
                                }

                                return (null, f);
                            });
                } // !hasHeaderRow

                List<Dictionary<string, string>> nodes = new();

                // Enumerating here drives the lazy Select, so rows are built one at a time as each
                // batch fills.
                foreach ((string firstDuplicateFieldFoundIfAny, Dictionary<string, string> fieldsAndValues) in rowsToImport)
                {
                    // A clash records one error and returns at once. Batches already sent stay
                    // imported, and rows gathered since the last send are dropped. For example, a
                    // clash in row 150 leaves the first 100 rows imported and the next 49 unsent.
                    if (!string.IsNullOrWhiteSpace(firstDuplicateFieldFoundIfAny))
                    {
                        errors.Add(T.t($"Duplicated field {firstDuplicateFieldFoundIfAny}"));
                        return;
                    }

                    nodes.Add(fieldsAndValues);

                    // Batch size 100: for 250 rows, two full batches go out in the loop and the
                    // last 50 go out after it.
                    if (nodes.Count >= 100)
                    {
                        await importListAsync(nodes);
                        nodes.Clear();
                    }
                }

                if (nodes.Any())
                    await importListAsync(nodes);
            }
            finally
            {
                // Runs after success, after a duplicate-field return, and after an exception, so
                // the progress modal is always hidden.
                pm.Hide();

                if (errors.Count > 0)
                {
                    var modal = Modal(
                        TextBlock(T.t("Error importing data"))
                        .Danger()
                        .SemiBold());

                    var ds = Stack();

                    // One line per error, holding both server-reported row errors and the local
                    // duplicate-field message.
                    var s = errors.Select(err => TextBlock(err).Small().TextLeft()).ToArray();

                    modal
                        .Content(
                                ds.Children(s))
                        .MinWidth(80.vw())
                        .LightDismiss()
                        .ShowCloseButton()
                        .Show();
                }

                if (imported.Count > 0)
                {
                    // Same name expression that importListAsync used for NodeType, so the search
                    // targets the schema the nodes went into.
                    string schemaName = _createNewSchema ? _newSchemaName.Text : _selectedSchema.Name;

                    var searchArea = UI.SearchArea(allowFilters: true);
                    // For a new schema, one fixed search for the imported UIDs is shown without a
                    // search box. For an existing schema, every search the user runs gets the
                    // imported UIDs and the type facet added, and one search runs right away.
                    if (_createNewSchema)
                    {
                        searchArea.NoSearchBox()
                                  .SearchFor(new SearchRequest("")
                                  {
                                        TargetUIDs = imported.ToArray()
                                  }.SetBeforeTypesFacet(new[] { schemaName }));
                    }
                    else
                    {
                        searchArea.OnSearch(sr => sr.WithTargetUIDs(imported.ToArray()).SetBeforeTypesFacet(new[] { schemaName }))
                                  .TriggerSearch();
                    }

                    var importedNodeListModal = Modal(TextBlock(T.t($"Imported {imported.Count} nodes")).Primary().SemiBold())
                                                .Content(searchArea.W(80.vw()).H(80.vh()))
                                                .LightDismiss()
                                                .ShowCloseButton();

                    // Closing the result list goes to the admin node list for that schema.
                    importedNodeListModal.OnHide(delegate (Modal a)
                    {
                        Router.Navigate($"#/admin/data/nodes?schema={schemaName}&show=existing");
                    });

                    importedNodeListModal.Show();
                }
            }
        }

        /// <summary>
        /// Does nothing without a file. Otherwise it reads the file through the CSV helper and
        /// offers a schema name derived from the file name.
        /// </summary>
        Task LoadFileAsync(File selectedFile, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            if (selectedFile == null)
                return Task.CompletedTask;

            return LoadContentAsync(
                        config => FrontEnd.Helpers.CSV.Papa.parseFileAsync(selectedFile, config),
                        CreateValidSchemaNameFromFileName(selectedFile.name),
                        hasHeaderRow,
                        delimiter,
                        progressBar,
                        submitButtonToDisableWhileWorking);
        }

        /// <summary>
        /// Does nothing for blank text. The synchronous parse is wrapped in a completed Task so
        /// both inputs share LoadContentAsync. No name is suggested, so a new-schema name box
        /// created from here starts empty.
        /// </summary>
        Task LoadFreeTextAsync(string text, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Task.CompletedTask;

            return LoadContentAsync(
                        config => Task.FromResult(FrontEnd.Helpers.CSV.Papa.parse(text, config)),
                        "",
                        hasHeaderRow,
                        delimiter,
                        progressBar,
                        submitButtonToDisableWhileWorking);
        }

        /// <summary>
        /// Does nothing until a schema is chosen or "Create new" is active. The Import button, the
        /// table and _lastData are cleared before parsing, so stale content cannot be imported
        /// while this runs. If parsing or rendering throws, the button stays disabled and _lastData
        /// stays null, and the finally block still hides the progress bar.
        /// </summary>
        async Task LoadContentAsync(Func<FrontEnd.Helpers.CSV.Config, Task<FrontEnd.Helpers.CSV.Result>> contentReader, string recommendedNodeNameIfAny, bool hasHeaderRow, string delimiter, ProgressIndicator progressBar, Button submitButtonToDisableWhileWorking)
        {
            if (_selectedSchema is null && !_createNewSchema)
                return;

            submitButtonToDisableWhileWorking.IsEnabled = false;
            _table.Clear();
            _lastData = null;

            // The header flag decides whether the parser fills dataWithHeader (row maps) or data
            // (row lists); the branches below read the matching one.
            FrontEnd.Helpers.CSV.Config config = new()
            {
                delimiter = delimiter,
                header = hasHeaderRow,
            };

            progressBar.Show();
            try
            {
                FrontEnd.Helpers.CSV.Result csv = await contentReader(config);

                List<ColumnDefinition> columns = new();

                if (hasHeaderRow)
                {
                    // COLUMN NAMES ARE HEADERS!

                    var allHeaders = csv.dataWithHeader.SelectMany(dict => dict.Keys).Distinct();
                    // Headers are gathered from every row, so a header present in only some rows
                    // still becomes a column. Its values come only from the rows that contain it.
                    foreach (var h in allHeaders)
                    {
                        List<string> values = new();
                        foreach (Dictionary<string, string> row in csv.dataWithHeader)
                        {
                            if (row.TryGetValue(h, out string v))
                            {
                                values.Add(v);
                            }
                        }

                        // Index is -1 because header columns are matched by name. FieldName is a
                        // best-guess match against the schema. Examples keeps up to 10 distinct
                        // values for the detail view.
                        var def = new ColumnDefinition()
                        {
                            OriginalName = h,
                            Index = -1,
                            FieldName = TryFindFieldName(h),
                            Ignore = false,
                            Examples = values
                                        .Distinct()
                                        .Take(10)
                                        .ToArray(),
                            EmptyCount = values
                                        .Where(v => string.IsNullOrWhiteSpace(v))
                                        .Count(),
                            // These 2 lines below take up a LOT of RAM with larger datasets
                            DistinctCount = values.Distinct()
                                                  .Count(),

                        };

                        // A per-value count table is built only when there are fewer than 50
                        // distinct values; otherwise DistinctCounts stays null.
                        if (def.DistinctCount < 50)
                        {
                            def.DistinctCounts = values.GroupBy(v => v)
                                                       .ToDictionary(g => g.Key, g => g.Count());
                        }

                        columns.Add(def);
                    }
                }
                else
                {
                    // SCHEMA FIELD NAMES ARE COLUMNS

                    for (int i = 0; i < csv.data.First().Count; i++)
                    {
                        // The number of columns is taken from the first row, so extra cells in
                        // longer rows get no column. Rows too short for column i give null, which
                        // is filtered out. A column with no values at all is skipped, but the next
                        // column keeps its real Index, so import still reads the right cell.
                        string[] values = csv.data.Select(d => d.Count > i ? d[i] : null)
                                                  .Where(v => v != null)
                                                  .ToArray();

                        if (!values.Any())
                            continue;

                        var def = new ColumnDefinition()
                        {
                            OriginalName = T.t($"Column {i + 1}"),
                            Index = i,
                            FieldName = "",
                            Ignore = false,
                            Examples = values
                                        .Distinct()
                                        .Take(10)
                                        .ToArray(),
                            EmptyCount = values
                                        .Where(v => string.IsNullOrWhiteSpace(v))
                                        .Count(),
                            // These 2 lines below take up a LOT of RAM with larger datasets
                            DistinctCount = values.Distinct()
                                                .Count(),

                        };

                        if (def.DistinctCount < 50)
                        {
                            def.DistinctCounts = values.GroupBy(v => v)
                                                       .ToDictionary(g => g.Key, g => g.Count());
                        }

                        columns.Add(def);
                    }

                    // Example: a list of names, one per line, into an existing schema whose key is
                    // "Name" produces one column named and mapped "Name". The same list for a new
                    // schema produces a column named "Value".
                    if (columns.Count == 1)
                    {
                        // If there's only one column, we can assume that it's the schema field
                        columns[0].FieldName = columns[0].OriginalName = _createNewSchema ? "Value" : _selectedSchema.Key;
                    }
                }

                // Rendering comes before the parsed data is stored and the button enabled, so a
                // render failure leaves nothing to import.
                RenderColumnInterface(columns, recommendedNodeNameIfAny);

                _lastData = csv;

                submitButtonToDisableWhileWorking.IsEnabled = true;
            }
            finally
            {
                progressBar.Fade();
            }
        }

        /// <summary>
        /// Builds a node schema from the kept columns and PUTs it, then refreshes the cached
        /// schemas so the new type can be used. It returns false after telling the user, and the
        /// import then stops, when the key column is ignored, when creation fails, or when a name
        /// conflict is cancelled or its update fails.
        /// </summary>
        async Task<bool> CreateSchemaAsync()
        {
            List<FieldDefinition> fields = new();

            foreach (ColumnDefinition col in _columns)
            {
                // The key is found by field name, so any column that shares the key's field name
                // and is ignored stops creation.
                if (col.FieldName == _newSchemaColumnForKey.FieldName)
                {
                    // The key column has been ignored.  You cannot do that!
                    if (col.Ignore)
                    {
                        await Tesserae.UI.Dialog(T.t("The 'Key' column is marked to be ignored - ensure that the 'Key' column is one that you wish to import the data from"))
                              .OkAsync();
                        return false;
                    }
                }
                // A column becomes a field only if it is kept and has a non-blank field name. Every
                // such field is an indexed string.
                if (!col.Ignore && !string.IsNullOrWhiteSpace(col.FieldName))
                {
                    fields.Add(new FieldDefinition(FieldSchemaType.Indexed.ToString(),
                                                   FieldName: col.FieldName,
                                                   FieldType: "string"));
                }
            }

            // The key column's field name is the schema key. The key column is also in the field
            // list when it is kept with a non-blank name.
            var sd = new SchemaDefinition(_newSchemaName.Text,
                                          "Node",
                                          _newSchemaColumnForKey.FieldName,
                                          fields.ToArray());

            // Let's create the schema so that it can be used by the fields editor
            try
            {
                await REQ.New("schema")
                         .WithBody(sd)
                         .PutAsync();

                await SchemaManager.RefreshSchemasAsync();
                return true;
            }
            catch (Exception E)
            {
                // A name conflict is recognised only by "UpdateSchema" in the error text. Any
                // other failure is reported as a plain creation failure.
                if (E.Message.Contains("UpdateSchema"))
                {
                    var replace = await Tesserae.UI.Dialog(T.t("Schema already exists, replace it?")).YesNoCancelAsync(
                                    yesButton: b => b.Danger().SetText(T.t("Overwrite")),
                                    noButton: b => b.Primary().SetText("Update"),
                                    cancelButton: b => b.SetText(T.t("Cancel")));

                    if (replace != Tesserae.Dialog.Response.Cancel)
                    {
                        // Yes (labelled Overwrite) maps to mode "overwrite" and No (labelled
                        // Update) maps to "update"; the same definition is sent to the update
                        // endpoint.
                        string mode = replace == Tesserae.Dialog.Response.Yes ?
                                            "overwrite" : "update";

                        try
                        {
                            await REQ.New("schema", "update", "node", mode)
                                     .WithBody(sd)
                                     .PutAsync();
                            await Tesserae.UI.Dialog(T.t($"Schema {sd.Name} created successfully")).OkAsync(btn => btn.SetText("Continue to Import"));
                            return true;
                        }
                        catch
                        {
                            await Tesserae.UI.Dialog(T.t("Failed to update schema")).OkAsync();
                            return false;
                        }
                    }
                    else
                    {
                        await Tesserae.UI.Dialog(T.t("Ingestion canceled due to schema conflict.")).OkAsync();
                        return false;
                    }
                }
                else
                {
                    await Tesserae.UI.Dialog(T.t("Failed to create schema")).OkAsync();
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes the last path segment, removes one trailing .csv, .tsv or .txt (case-insensitive),
        /// makes the rest a valid name and strips leading underscores. For example,
        /// "exports/my-file.TSV" gives "my_file", and "___.csv" ends up empty, so "MySchemaName" is
        /// used.
        /// </summary>
        static string CreateValidSchemaNameFromFileName(string text)
        {
            string schemaName = text.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Last();

            foreach (var extension in new[] { "csv", "tsv", "txt" })
            {
                if (schemaName.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
                {
                    schemaName = schemaName.Substring(0, schemaName.Length - (extension.Length + 1));
                    break;
                }
            }

            string cleaned = CreateValidName(schemaName).TrimStart('_');
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "MySchemaName";

            return cleaned;
        }

        /// <summary>
        /// One detected input column. OriginalName is the header text or a "Column N" label. Index
        /// is the cell position without headers and -1 with headers. FieldName and Ignore are the
        /// mapping the user edits. The remaining members are value statistics and samples.
        /// </summary>
        class ColumnDefinition
        {
            public string OriginalName;
            public string FieldName;
            public bool Ignore;
            public string[] Examples;
            public int EmptyCount;
            public int DistinctCount;
            public Dictionary<string, int> DistinctCounts;
            public int Index;
        }

        /// <summary>
        /// Stores the columns and rebuilds the table. Each row has a keep/ignore toggle, the column
        /// name, a field editor (a free-text name for a new schema, a field dropdown for an
        /// existing one), a key checkbox for a new schema, and a button that shows example values.
        /// Choices remembered in the instance maps are applied again, so re-parsing keeps the
        /// user's edits.
        /// </summary>
        void RenderColumnInterface(List<ColumnDefinition> columns, string recommendedNodeNameIfAny)
        {
            _columns = columns.ToArray();

            _table.Clear();

            CheckBox[] allToggles = null;

            if (_createNewSchema)
            {
                // The existing box is reused so the typed name survives re-parses; the validation
                // rule is attached again on every render.
                _newSchemaName = _newSchemaName ?? TextBox(recommendedNodeNameIfAny);

                _newSchemaName
                    .Validation(
                        tb => IsValid(tb.Text) ? null : T.t(
                             "Invalid schema name - Valid characters are letters, numbers and underscore, and must not begin with a number or with underscore"));

                _table.Add(Label(T.t("Node Type")).Inline().SetContent(_newSchemaName));

                // Key checkboxes act like radio buttons: checking one unchecks the rest, and
                // unchecking the current key checks the first box again. allToggles is still null
                // while the boxes are being built, so changes made by Checked(true) during
                // construction are ignored by the handler.
                allToggles = columns.Select((c, i) =>
                {
                    var keyCheckBox = CheckBox(T.t("Key"))
                        .OnChange((cb, e) =>
                        {
                            if (allToggles != null)
                            {
                                if (cb.IsChecked)
                                {
                                    _newSchemaColumnForKey = c;
                                    foreach (var t in allToggles)
                                    {
                                        if (t != cb)
                                            t.IsChecked = false;
                                    }
                                }
                                else
                                {
                                    if (_newSchemaColumnForKey == c)
                                    {
                                        allToggles[0].IsChecked = true;
                                    }
                                }
                            }
                        });

                    // The key is whichever column has the remembered name, else the first column,
                    // and always the only column when there is just one.
                    bool isKey = (i == 0 && !columns.Any(k => k.OriginalName == _newSchemaColumnForKey?.OriginalName))
                                 || _newSchemaColumnForKey?.OriginalName == c.OriginalName
                                 || _columns.Length == 1;

                    // Each load creates new ColumnDefinition objects, so this points the
                    // remembered key at the new object for the same column name.
                    if (isKey)
                    {
                        _newSchemaColumnForKey = c;
                        keyCheckBox.Checked(true);
                    }

                    return keyCheckBox;
                }).ToArray();
            }

            // The keep map is emptied when "Create new" is chosen, so that also counts as a first
            // display. The loop below records every column, so later renders take the remembered
            // branch.
            bool initialColumnHasBeenChecked = _newSchemaKeepColumn.Count == 0;      // Only true the first time the page is displayed

            for (int i = 0; i < _columns.Length; i++)
            {
                var c = _columns[i];

                // Flipping the toggle updates the column and remembers the choice under its
                // original name, so a re-parse restores it.
                var toggle = Tesserae.UI.Toggle(T.t("Keep"), T.t("Ignore"))
                               .OnChange((t, e) =>
                               {
                                   c.Ignore = !t.IsChecked;
                                   _newSchemaKeepColumn[c.OriginalName] = t.IsChecked;
                               })
                               .Checked(!c.Ignore)
                               .AlignCenter()
                               .Width(120.px())
                               .PR(8);

                // A single column is also forced to be the key by the key-checkbox rule above.
                if (_columns.Length == 1)
                {
                    // If just one column - then we MUST keep it, and it's the key
                    toggle.Disabled(true);
                }

                // Columns remembered in the keep map take their remembered choice; on first display
                // every column is kept. The first such column becomes the key if none is set yet.
                if ((initialColumnHasBeenChecked || _newSchemaKeepColumn.ContainsKey(c.OriginalName)))
                {
                    // On first display this always yields Ignore = false. Later, a column
                    // remembered as ignored comes back ignored. Example: ignore "Notes", change
                    // the delimiter, and "Notes" is still ignored after the re-parse.
                    c.Ignore = !initialColumnHasBeenChecked && !_newSchemaKeepColumn[c.OriginalName];
                    toggle.Checked(!c.Ignore);
                    if (_newSchemaColumnForKey is null)
                    {
                        _newSchemaColumnForKey = c;
                    }

                }

                // Columns seen for the first time are stored with their current toggle state (kept
                // unless already ignored), so the next render treats them as remembered.
                _newSchemaKeepColumn[c.OriginalName] = toggle.IsChecked;

                IComponent selectField;

                if (_createNewSchema)
                {
                    // A remembered edit wins; otherwise the header is made valid, for example
                    // "First Name" becomes "First_Name".
                    c.FieldName = _newSchemaColumnToFieldName.TryGetValue(c.OriginalName, out string fieldName) ? fieldName : CreateValidName(c.OriginalName);

                    // The error is shown at once instead of after focus leaves. Every edit is
                    // stored under the original column name, so it survives a re-parse.
                    selectField =
                        TextBox(c.FieldName)
                        .Validation(
                            tb => IsValid(tb.Text) ? null : T.t(
                                                "Invalid field name - Valid characters are letters, numbers and underscore, and must not begin with a number"),
                            displayErrorAlways: true)
                        .OnInput((tb, e) =>
                        {
                            c.FieldName = tb.Text;
                            _newSchemaColumnToFieldName[c.OriginalName] = c.FieldName;
                        });

                }
                else
                {
                    // The dropdown items also hook into the keep toggle, so the toggle and the
                    // selection stay in step (see CreateFieldSelectorForColumn).
                    selectField =
                        Dropdown()
                        .Single()
                        .Items(CreateFieldSelectorForColumn(c, toggle).ToArray())
                        .AlignCenter()
                        .PR(8);
                }

                // allToggles was built from the same list in the same order, so allToggles[i] is
                // this column's key checkbox.
                var row = HStack()
                          .Children(
                            toggle,
                            HStack()
                            .Children(
                                TextBlock(c.OriginalName)
                                .SemiBold()
                                .SetTextAlign(TextAlign.Right)
                                .Width(50.percent())
                                .PR(8)
                                .PT(6),

                                selectField.Width(50.percent())
                            )
                            .Grow(),
                            _createNewSchema ? (IComponent)allToggles[i] : Raw(),
                            Button("")
                            .SetIcon("fal fa-search")
                            .Tooltip(T.t("See more detail"))
                            .OnClick((s, e) => ShowColumnDetails(c))
                            .AlignCenter()
                            .MT(-4.px())
                          );

                _table.Add(row);
            }
        }

        /// <summary>
        /// Replaces each disallowed character with an underscore, adds a leading underscore when
        /// the name starts with a digit, then collapses runs of underscores. One Replace pass only
        /// halves a run, so it repeats until nothing changes. Example: "2nd  Price ($)" becomes
        /// "2nd__Price____", then "_2nd__Price____", then "_2nd_Price__", and finally
        /// "_2nd_Price_".
        /// </summary>
        static string CreateValidName(string text)
        {
            string newName = RE_ReplaceValid.Replace(text, "_");

            if (newName.Length > 0 && char.IsNumber(newName[0]))
            {
                newName = "_" + newName;
            }

            string newTrimmedName;

            do
            {
                newTrimmedName = newName;

                newName = newName.Replace("__", "_");
            } while (newName != newTrimmedName);

            return newName;
        }

        /// <summary>
        /// Matches any single character other than an ASCII letter, an ASCII digit or an
        /// underscore.
        /// </summary>
        static readonly Regex RE_ReplaceValid = new("([^A-Za-z0-9_])");

        /// <summary>
        /// Accepts non-empty text made only of ASCII letters, digits and underscores that does not
        /// start with a numeric character; a leading underscore passes.
        /// </summary>
        static bool IsValid(string text)
            => text != null && text.Length > 0 && !char.IsNumber(text[0]) && !RE_ReplaceValid.IsMatch(text);

        /// <summary>
        /// Lists the column's sample values, up to 10 distinct ones gathered at load time, in a
        /// light-dismiss modal.
        /// </summary>
        void ShowColumnDetails(ColumnDefinition c)
        {
            Stack ds = Stack();
            var exampleDisplays = c.Examples.Select(e => TextBlock(e).NoWrap().PB(8)).ToArray();

            Stack exampleStack = ds.Children(exampleDisplays);

            var modal = Modal(T.t($"Column {c.OriginalName}"))
                       .Content(
                            Stack()
                            .Children(
                                TextBlock(T.t("Examples")).Primary().SemiBold().PB(16),
                                exampleStack
                            )
                       ).LightDismiss()
                       .ShowCloseButton();
            modal.Show();
        }

        /// <summary>
        /// Iterator yielding an "Ignore column" item, a key item, and one item per non-key schema
        /// field. When enumerated, a column whose FieldName is not among the schema's fields is
        /// marked ignored and gets the ignore item preselected. Whichever item matches FieldName is
        /// preselected. Each item sets FieldName, Ignore and the keep toggle when chosen.
        /// </summary>
        IEnumerable<Dropdown.Item> CreateFieldSelectorForColumn(ColumnDefinition col, Toggle toggle)
        {
            bool firstCall = true;
            bool found = _selectedSchema.Fields.Any(field => field.Name == col.FieldName);
            var selectField = TextBlock("");
            if (!found)
            {
                selectField.Danger().SetText(T.t("* select a field *")).Tiny();
                col.Ignore = true;
            }
            else
            {
                selectField.Secondary().SetText(T.t("Ignore column"));
            }

            // Choosing this item unchecks the keep toggle and marks the column ignored. firstCall
            // keeps the red "* select a field *" hint on the first selection; later choices show
            // the neutral "Ignore column" text.
            var emptyItem = DropdownItem(TextBlock(T.t("Ignore column")).Danger(), selectField)
                            .OnSelected((a) =>
                            {
                                toggle.IsChecked = false;

                                if (!firstCall)
                                {
                                    selectField.Secondary().SetText(T.t("Ignore column"));
                                }

                                firstCall = false;
                                col.Ignore = true;
                            });

            if (!found)
                emptyItem.Selected();

            yield return emptyItem;

            var firstItem = DropdownItem(T.t($"{_selectedSchema.Key} [Key]"), "").OnSelected(((a) =>
            {
                col.FieldName = _selectedSchema.Key;
                toggle.IsChecked = true;
                col.Ignore = false;
            }));

            // Keeps the dropdown in step with the toggle. Unchecking selects the ignore item.
            // Checking while the column is ignored selects firstItem, which starts as the key item
            // but is reassigned whenever a field item is chosen, so re-keeping a column brings
            // back the field chosen last.
            toggle.OnChange((t, e) =>
            {
                if (!t.IsChecked)
                {
                    emptyItem.Selected();
                }
                else if (emptyItem.IsSelected)
                {
                    firstItem.Selected();
                }
            });

            if (col.FieldName == _selectedSchema.Key)
            {
                firstItem.Selected();
            }

            yield return firstItem;

            foreach (FieldDefinition f in _selectedSchema.Fields)
            {
                // The key already has its own item above, so it is not listed twice.
                if (f.Name == _selectedSchema.Key)
                    continue;

                var item = DropdownItem(f.Name + " [" + f.Type + "]", "").OnSelected((selectedItem) =>
                {
                    col.FieldName = f.Name;
                    toggle.IsChecked = true;
                    col.Ignore = false;
                    firstItem = selectedItem;
                });

                // Preselects the field that TryFindFieldName guessed, or the one chosen before.
                if (f.Name == col.FieldName)
                {
                    item.Selected();
                }

                yield return item;

            }
        }

        /// <summary>
        /// Returns "" for a new schema. Otherwise it looks for a schema field whose name matches
        /// the header ignoring case. Failing that, it takes the key or field whose lowercased name
        /// is closest by edit distance, within 4 edits; ties go to the earlier entry, key first.
        /// Example: header "E-mail" against field "Email" is 1 edit apart, so "Email" is returned.
        /// When nothing is close enough, "" leaves the column unmatched and ignored.
        /// </summary>
        string TryFindFieldName(string headerName)
        {
            if (_createNewSchema)
            {
                // Schema name is going to be based upon the headerName - so no need to try and guess it
                return "";
            }

            string headerNameLower = headerName.ToLower();

            // Direct match
            FieldDefinition f = _selectedSchema.Fields.Where(f => f.Name.ToLower() == headerNameLower).FirstOrDefault();
            if (f != null)
            {
                return f.Name;
            }

            // Sound-alike match
            var bestFitMatch = FieldsPlusKey(_selectedSchema)
                               .Select(f => new { field = f, dist = FrontEnd.Helpers.Code.LevenshteinDistance.Between(f.Name.ToLower(), headerNameLower) })
                               .Where(fd => fd.dist < 5)
                               .OrderBy(fd => fd.dist)
                               .Take(1)
                               .FirstOrDefault();

            return bestFitMatch?.field.Name ?? "";
        }

        static IEnumerable<FieldDefinition> FieldsPlusKey(SchemaDefinition schema)
        {
            yield return new FieldDefinition(FieldSchemaType.Indexed.ToString(), schema.Key, "Key");

            foreach (var f in schema.Fields)
                yield return f;
        }
    }
}
