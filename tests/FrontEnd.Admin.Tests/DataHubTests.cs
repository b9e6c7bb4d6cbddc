using System;
using System.IO;
using System.Linq;
using BrowserStub;
using H5.Core;
using Mosaik;
using Mosaik.Schema;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Jobs 89-99 and 118-122: the data hub, its schema editor and wizards, CSV imports, the node editor and the hooks.</summary>
    public class DataHubTests
    {
        /// <summary>The edge import with the CSV uploaded and Person, WorksAt and Company chosen.</summary>
        private static Browser PersonWorksAtCompany(string csv)
        {
            var b = Browser.Start("#/data/import/csv/edges");
            b.Upload(b.Find("file:"), TempFile("links.csv", csv));
            b.Click(b.After("From node type:", "option: Person"));
            b.Click(b.After("Edge type:", "option: WorksAt"));
            b.Click(b.After("To node type:", "option: Company"));
            return b;
        }

        private static string TempFile(string name, string text)
        {
            var dir = Path.Combine(Path.GetTempPath(), "datahub-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string PersonUid(Browser b) => b.Server.State.Store("nodes").All.First(n => (string)n["Fields"]["Name"] == "Ada Lovelace")["UID"].ToString();

        /// <summary>The number of the first numbered line containing <paramref name="what"/> after the line containing <paramref name="text"/>.</summary>
        /// <summary>Opens the admin hub afresh (going to the route it is already on would not rebuild it).</summary>
        private static string Reopen(Browser b)
        {
            b.Go("#/data");
            return b.Go("#/admin/data");
        }

        private static void Hook(Browser b, Action open)
        {
            EventLoop.Run(open);
            b.Show();
        }

        /// <summary>The page's current route.</summary>
        private static string Hash() => dom.window.location.hash;

        // 89 (admin): node, edge and virtual types are listed; a node type opens its data view.
        [Fact]
        public void AdminBrowsesTypesAndOpensANodeType()
        {
            using var b = Browser.Start("#/admin/data");
            Assert.Contains("Edge Types", b.Text);
            Assert.Contains("button: Works At", b.Text);
            b.ClickOn("button: Person");
            Assert.Contains("#/admin/data/nodes?schema=Person", Hash());
            Assert.Empty(b.NewErrors);
        }

        // 89 (user): the read-only hub lists node types only and opens the user data view.
        [Fact]
        public void UserBrowsesNodeTypesOnly()
        {
            using var b = Browser.Start("#/data");
            Assert.Contains("button: Company", b.Text);
            Assert.DoesNotContain("Edge Types", b.Text);
            Assert.DoesNotContain("Quick actions", b.Text);
            b.ClickOn("button: Company");
            Assert.Equal("#/data/nodes?schema=Company", Hash());
        }

        // 57 (data hub): the last step of Train Synonyms closes the wizard and opens the synonyms page.
        [Fact]
        public void TrainSynonymsEndsOnTheSynonymsPage()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Train Synonyms");
            b.ClickOn("button: Go To Settings");
            Assert.Equal("#/admin/search?show=synonyms", Hash());
            Assert.Contains("button: Add Synonym", b.Text);
        }

        // 90 + H5: a new node type with a field is created, then its import tab opens.
        [Fact]
        public void CreateNodeTypeGoesToItsImportTab()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New node type)");
            b.TypeInto("textbox: (Schema Name)", "Car");
            b.TypeInto("textbox: (Key Field)", "Plate");
            b.TypeInto("textbox: (Field Name)", "Seats");
            b.ClickOn("option: int");
            b.ClickOn("button: Add Field");
            Assert.Contains("Field / int", b.Text);
            b.ClickOn("button: Create Schema");
            Assert.Equal("#/admin/data/nodes?schema=Car&show=import", Hash());
            b.Go("#/admin/data");
            Assert.Contains("button: Car", b.Text);
        }

        // 91 + H5: a new edge type shows up in the edge list.
        [Fact]
        public void CreateEdgeTypeRefreshesTheList()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New edge type)");
            b.TypeInto("textbox: (Schema Name)", "Owns");
            b.ClickOn("button: Create Schema");
            Assert.Contains("Schema created", b.Text);
            Assert.Contains("button: Owns", b.Text);
            Assert.DoesNotContain("New Edge Schema", b.Text);
        }

        // SchemaEditor name checks, in order, and the restricted names; Create does nothing while invalid.
        [Fact]
        public void SchemaNameIsChecked()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New edge type)");
            var box = b.Find("textbox: (Schema Name)");
            foreach (var (name, message) in new[]
            {
                ("1Car", "Schema name cannot start with number"), ("_Car", "Schema name cannot start with underscore"),
                ("Car-Type", "Schema name can only contain letters, numbers and underscores"), ("class", "Restricted schema name"),
                ("", "Missing schema name"),
            })
            {
                b.Type(box, name);
                b.ClickOn("button: Create Schema");
                Assert.Contains(message, b.Text);
            }
            Assert.Contains("New Edge Schema", b.Text);
            Assert.DoesNotContain("Schema created", b.Text);
        }

        // Creating a type whose name exists fails on the server: the error dialog shows and the editor stays open.
        [Fact]
        public void CreatingAnExistingTypeShowsTheError()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New node type)");
            b.TypeInto("textbox: (Schema Name)", "Person");
            b.TypeInto("textbox: (Key Field)", "Name");
            b.ClickOn("button: Create Schema");
            Assert.Contains("Error writing schema", b.Text);
            Assert.Contains("New Node Schema", b.Text);
            Assert.DoesNotContain("Schema created", b.Text);
        }

        // SchemaEditor key and field checks: key clash with a field (ignoring case), restricted field names; removing a field added in this session frees its name.
        [Fact]
        public void KeyAndFieldNamesAreChecked()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New node type)");
            b.TypeInto("textbox: (Schema Name)", "Car");
            b.TypeInto("textbox: (Key Field)", "Plate");
            b.TypeInto("textbox: (Field Name)", "plate");
            b.ClickOn("button: Add Field");
            Assert.DoesNotContain("Field / string", b.Text);
            b.TypeInto("textbox: plate", "Type");
            Assert.Contains("Restricted field name", b.Text);
            b.TypeInto("textbox: Type", "Wheels");
            b.ClickOn("button: Add Field");
            b.ClickOn("button: (trash)");
            Assert.DoesNotContain("Wheels", b.Text);
            b.TypeInto("textbox: (Field Name)", "wheels");
            Assert.DoesNotContain("may not reuse", b.Text);
            b.TypeInto("textbox: wheels", "Color");
            b.ClickOn("button: Add Field");
            Assert.Contains("Field / string", b.Text);
            b.TypeInto("textbox: Plate", "COLOR");
            b.ClickOn("button: Create Schema");
            Assert.Contains("New Node Schema", b.Text);
            Assert.DoesNotContain("Schema created", b.Text);
        }

        // 92 + 93: a virtual edge rule is created, listed under Virtual, then deleted from its menu.
        [Fact]
        public void CreateAndDeleteVirtualEdgeRule()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New virtual edge rule)");
            b.Click(b.After("Node Type", "option: Person"));
            b.Click(b.After("First Edge", "option: WorksAt"));
            b.Click(b.After("Second Edge", "option: HasEmployee"));
            b.Click(b.After("Resulting Edge", "option: WorksAt"));
            b.ClickOn("button: Add");
            Assert.Contains("Created new inferencing rule", b.Text);
            Assert.Contains("Virtual", b.Text);
            b.ClickOn("button: Person WorksAt HasEmployee WorksAt");
            b.ClickOn("button: Delete Rule");
            Assert.DoesNotContain("Person WorksAt HasEmployee WorksAt", Reopen(b));
        }

        // The rule dialog needs all four dropdowns: Add with one missing sends nothing.
        [Fact]
        public void VirtualEdgeRuleNeedsAllFourTypes()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New virtual edge rule)");
            b.Click(b.After("Node Type", "option: Person"));
            b.Click(b.After("First Edge", "option: WorksAt"));
            b.Click(b.After("Second Edge", "option: HasEmployee"));
            b.ClickOn("button: Add");
            Assert.Single(b.Text.Split('\n'), l => l == "must have a value");
            Assert.DoesNotContain("Created new inferencing rule", b.Text);
            Assert.DoesNotContain("Virtual", Reopen(b));
        }

        // 94: deleting an edge type asks twice, then the type is gone.
        [Fact]
        public void DeleteEdgeTypeAfterTwoConfirmations()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Works At");
            b.ClickOn("button: Delete Schema");
            b.ClickOn("button: DELETE SCHEMA AND DATA");
            Assert.Contains("Are you sure?", b.Text);
            b.ClickOn("button: I'M SURE, DELETE IT");
            Assert.Contains("Schema deleted", b.Text);
            Assert.DoesNotContain("button: Works At", Reopen(b));
        }

        // Cancelling the second confirmation keeps the edge type.
        [Fact]
        public void CancelledEdgeDeleteKeepsTheType()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Works At");
            b.ClickOn("button: Delete Schema");
            b.ClickOn("button: DELETE SCHEMA AND DATA");
            b.ClickOn("button: Cancel");
            Assert.Contains("button: Works At", Reopen(b));
        }

        // 99: Upload files sends the picked file.
        [Fact]
        public void UploadFiles()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Upload files");
            Assert.Contains("button: Upload (disabled)", b.Text);
            b.Upload(b.Find("file:"), TempFile("notes.txt", "Ada wrote notes."));
            b.Click(b.After("Files uploaded here", "button: Upload"));
            Assert.Contains("File notes.txt uploaded", b.Text);
            Assert.Empty(b.NewErrors);
        }

        // 98: without the Similarity flag the licence notice shows instead of the wizard.
        [Fact]
        public void TrainSimilarityShowsLicenceNoticeWhileOff()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Train Similarity");
            Assert.Contains("Similarity is not included in your license", b.Text);
        }

        // 98: with the flag on, pick a type, create its embeddings index, then train it.
        [Fact]
        public void TrainSimilarityCreatesAndTrainsTheIndex()
        {
            var state = new ServerStub.ServerState();
            state.License.Features["Similarity"] = true;
            using var server = ServerStub.Server.Start(state);
            using var b = Browser.Start("#/admin/data", server);
            b.ClickOn("button: Train Similarity");
            b.ClickOn("option: Person");
            b.ClickOn("button: Create Index");
            b.ClickOn("button: Save");
            Assert.Contains("Index created", b.Text);
            b.Click(b.After("2. TRAIN MODEL", "button: Train"));
            Assert.Contains("Index Recreated", b.Text);
        }

        // 97 and 57: a language set up on the languages page has the abbreviation model to retrain and the embeddings to train.
        [Fact]
        public void TrainAbbreviationsRetrainsAndOpensReparse()
        {
            using var b = Browser.Start("#/admin/languages");
            b.ClickOn("button: EN English Configure");
            b.Go("#/admin/data");
            b.ClickOn("button: Train Abbreviations");
            Assert.Contains("English Model", b.Text);
            b.ClickOn("button: Retrain");
            Assert.Contains("Index Recreated", b.Text);
            b.ClickOn("button: Open Reparse");
            Assert.Contains("Trigger Reparse", b.Text);
            Assert.Contains("button: Train", b.Go("#/admin/search?show=auto-synonyms"));
        }

        // 97: step 4 lists the set-up language's abbreviation model (beside its parsing model, which captures nothing).
        [Fact]
        public void TrainAbbreviationsOffersTheLanguagesModelForItsPipelines()
        {
            using var b = Browser.Start("#/admin/languages");
            b.ClickOn("button: EN English Configure");
            b.Go("#/admin/data");
            b.ClickOn("button: Train Abbreviations");
            b.ClickOn("button: Abbreviations (English)");
            Assert.Contains("[ ] Not used", b.From("Model: Abbreviations (English)"));
            Assert.Empty(b.NewErrors);
        }

        // 95: capture a list of terms (tried on a sentence first) into a new type through the five steps.
        [Fact]
        public void CaptureFromAList()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture from a list");
            Assert.Contains("button: Next (disabled)", b.Text);
            b.TypeInto("textbox: (Add your list", "Berlin\\nTokyo");
            b.TypeInto("textbox: (Type any text to try your model", "We flew from Tokyo to Berlin");
            Assert.Contains("button: Entity: Berlin", b.Text);
            b.ClickOn("button: Next");
            b.TypeInto("textbox: (Schema Name)", "City");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
            b.ClickOn("button: Ingest & Next");
            Assert.Contains("All done!", b.Text);
            Assert.Contains("button: City", Reopen(b));
        }

        // 95: the schema defined in the capture keeps the fields of an earlier definition when it is opened again.
        [Fact]
        public void CaptureSchemaKeepsTheFieldsDefinedBefore()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture from a list");
            b.TypeInto("textbox: (Add your list", "Berlin");
            b.ClickOn("button: Next");
            b.TypeInto("textbox: (Schema Name)", "City");
            b.ClickOn("button: Define Complex Schema");
            b.TypeInto("textbox: (Field Name)", "Country");
            b.ClickOn("button: Add Field");
            b.ClickOn("button: Create Schema");
            b.ClickOn("button: Define Complex Schema");
            b.ClickOn("button: Create Schema");
            b.ClickOn("button: Define Complex Schema");
            Assert.Contains("Country", b.Text);
        }

        // 95: the data type step refuses a name that already exists.
        [Fact]
        public void CaptureRefusesAnExistingTypeName()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture from a list");
            b.TypeInto("textbox: (Add your list", "Berlin");
            b.ClickOn("button: Next");
            b.TypeInto("textbox: (Schema Name)", "Person");
            Assert.Contains("Schema of this name already exists", b.Text);
            Assert.Contains("button: Next (disabled)", b.Text);
        }

        /// <summary>Walks capture from a list (the term Berlin, a new type City) up to its review step.</summary>
        private static void CaptureCityUpToReview(Browser b)
        {
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture from a list");
            b.TypeInto("textbox: (Add your list", "Berlin");
            b.ClickOn("button: Next");
            b.TypeInto("textbox: (Schema Name)", "City");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
        }

        // 95: a pipeline used for files that has no models yet starts selected, and its toggle shows it checked.
        [Fact]
        public void CaptureShowsAPreselectedPipelineWithoutModelsChecked()
        {
            using var b = Browser.Start("#/admin/data");
            b.Server.State.Change(s => s.Store("pipelines").Put("FilesPipeline000000001", JObject.Parse(
                "{PipelineUID:'FilesPipeline000000001',Name:'Files',Language:'English',IsForSearch:false,Models:[],UsedForFiles:true,UsedForSearch:false,UsedForNodes:[]}")));
            CaptureCityUpToReview(b);
            Assert.Contains("[x] Files [", b.Text);
        }

        // 95: when the type is created elsewhere meanwhile, the refused schema hides the setup's progress.
        [Fact]
        public void CaptureHidesItsProgressWhenTheSchemaIsRefused()
        {
            using var b = Browser.Start("#/admin/data");
            CaptureCityUpToReview(b);
            b.Server.State.Change(s => s.Store("schemas").Put("Node:City", JObject.Parse("{Name:'City',Type:'Node',Key:'Value',DeletedFieldNames:[],Fields:[]}")));
            b.ClickOn("button: Ingest & Next");
            Assert.Contains("Error writing schema", b.Text);
            Assert.DoesNotContain("Creating Schema...", b.Text);
        }

        // 96: capture using patterns: add a pattern group in the editor, then run the setup into a new type.
        [Fact]
        public void CaptureUsingPatterns()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture using patterns");
            Assert.Contains("button: Define Patterns", b.Text);
            b.ClickOn("button: (plus)");
            Assert.Contains("button: (Add another rule)", b.Text);
            b.ClickOn("button: Next");
            b.TypeInto("textbox: (Schema Name)", "ProductCode");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
            b.ClickOn("button: Next");
            b.ClickOn("button: Ingest & Next");
            Assert.Contains("All done!", b.Text);
            Assert.Contains("button: Product Code", Reopen(b));
        }

        // 96: every kind the add-rule menu offers gets its row in the pattern editor, with its remove button.
        [Fact]
        public void EveryPickedPatternRuleShowsItsRow()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: Experiment & Capture");
            b.ClickOn("click: Capture using patterns");
            b.ClickOn("button: (plus)");
            foreach (var kind in new[] { "Token", "Shape", "Valid Characters", "Part of Speech", "Suffix", "Prefix", "Set", "Entity Type", "Length", "Is Digit", "Is Numeric", "Has Numeric",
                "Alpha", "Letter / Digit", "Emoji", "Punctuation", "Lower Case", "Upper Case", "Title Case", "Like URL", "Like Email", "Opening Parenthesis", "Closing Parenthesis" })
            {
                b.ClickOn("button: (Add another rule)");
                b.ClickOn("click: " + kind);
            }
            Assert.Equal(23, b.Text.Split('\n').Count(l => l.EndsWith("button: (remove)")));
            b.ClickOn("button: (remove)");
            Assert.Equal(22, b.Text.Split('\n').Count(l => l.EndsWith("button: (remove)")));
        }

        // 118: a CSV file becomes a new node type with its rows.
        [Fact]
        public void ImportNodesFromCsvIntoANewType()
        {
            using var b = Browser.Start("#/data/import/csv/nodes");
            Assert.Contains("button: Import (disabled)", b.Text);
            b.Upload(b.Find("file:"), TempFile("cars.csv", "Name,Color\nBeetle,Red\nGolf,Blue\n"));
            b.TypeInto("textbox: cars", "Car");
            b.ClickOn("button: Import");
            Assert.Contains("Imported 2 nodes", b.Text);
            b.ClickOn("button: ×");
            Assert.Equal("#/admin/data/nodes?schema=Car&show=existing", Hash());
        }

        // 118 checks: no kept columns gives a toast, and two columns on one field stop the import.
        [Fact]
        public void CsvImportChecksColumns()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City\nZoe,Paris");
            b.ClickOn("option: Person");
            b.Type(b.Find("[x] Keep"), "no");
            b.Type(b.Find("[x] Keep"), "no");
            b.ClickOn("button: Import");
            Assert.Contains("No columns selected", b.Text);
            b.ClickOn("option: Create new");
            b.Type(b.After("Node Type", "textbox:"), "Visitor");
            b.TypeInto("textbox: City", "Name");
            b.ClickOn("button: Import");
            Assert.Contains("Duplicated field Name", b.Text);
            Assert.DoesNotContain("Imported", b.Text);
        }

        // 118: importing as a new type whose name exists asks to overwrite or update; Update then imports the rows.
        [Fact]
        public void CsvImportIntoAnExistingNameOffersUpdate()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City\nZoe,Paris");
            b.Type(b.After("Node Type", "textbox:"), "Person");
            b.ClickOn("button: Import");
            Assert.Contains("Schema already exists, replace it?", b.Text);
            b.ClickOn("button: Update");
            b.ClickOn("button: Continue to Import");
            Assert.Contains("Imported 1 nodes", b.Text);
            Assert.Contains("Zoe", b.Text);
        }

        // 118 check: a key column set to Ignore stops the import with a dialog.
        [Fact]
        public void CsvImportRefusesAnIgnoredKeyColumn()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City\nZoe,Paris");
            b.Type(b.After("Node Type", "textbox:"), "Visitor");
            b.Type(b.After("Node Type", "[x] Keep"), "no");
            b.ClickOn("button: Import");
            Assert.Contains("The 'Key' column is marked to be ignored", b.Text);
            Assert.DoesNotContain("Imported", b.Text);
        }

        // 118: a column set to Ignore stays ignored when the text is read again, and becomes no field of the new type.
        [Fact]
        public void CsvImportKeepsAnIgnoredColumnOutOfTheNewType()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City,Age\\nZoe,Paris,3");
            b.Type(b.After("Node Type", "textbox:"), "Visitor");
            b.Type(b.After("[x] Key", "[x] Keep"), "no");
            b.TypeInto("[x] CSV has headers", "no");
            b.TypeInto("[ ] No headers", "yes");
            Assert.Contains("[ ] Ignore\nCity", b.Text);
            b.ClickOn("button: Import");
            var fields = b.Server.State.Store("schemas").Get("Node:Visitor")["Fields"].Select(f => (string)f["Name"]);
            Assert.Equal(new[] { "Name", "Age" }, fields);
        }

        // 118: when the header setting changes the column names, the first column becomes the key of the new type.
        [Fact]
        public void CsvImportKeysTheNewTypeOnAColumnOfTheLastRead()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City\\nZoe,Paris");
            b.Type(b.After("Node Type", "textbox:"), "Visitor");
            b.TypeInto("[x] CSV has headers", "no");
            Assert.Contains("[x] Key", b.Text);
            b.ClickOn("button: Import");
            Assert.Equal("Column_1", (string)b.Server.State.Store("schemas").Get("Node:Visitor")["Key"]);
        }

        // 118: a header with an empty cell (a trailing delimiter) still gives the column mapping.
        [Fact]
        public void CsvImportMapsAHeaderWithAnEmptyCell()
        {
            using var b = Browser.Start("#/data/import/csv/nodes?freetext=1");
            b.TypeInto("textbox: (", "Name,City,\\nZoe,Paris,");
            Assert.Contains("textbox: City", b.Text);
            Assert.Empty(b.NewErrors);
        }

        // 119: edges between existing nodes are imported; unknown keys are reported.
        [Fact]
        public void ImportEdgesFromCsv()
        {
            using var b = Browser.Start("#/data/import/csv/edges");
            Assert.Contains("button: Import (disabled)", b.Text);
            b.Upload(b.Find("file:"), TempFile("links.csv", "Ada Lovelace,Globex\nNobody,Acme Corporation\n"));
            b.Click(b.After("From node type:", "option: Person"));
            b.Click(b.After("Edge type:", "option: WorksAt"));
            b.Click(b.After("To node type:", "option: Company"));
            Assert.Contains("Invalid key: Nobody", b.Text);
            b.ClickOn("button: Import");
            Assert.Contains("Imported 1 connections", b.Text);
            Assert.Contains("No Person with the key 'Nobody'", b.Text);
        }

        // 119: with "Stop on first error", no batch is sent after one that reported errors.
        [Fact]
        public void ImportEdgesStopsAfterABatchWithErrors()
        {
            using var b = PersonWorksAtCompany(string.Concat(Enumerable.Repeat("Nobody,Globex\n", 100)) + "Ada Lovelace,Globex\n");
            b.TypeInto("[x] Ignore all errors", "no");
            b.ClickOn("button: Import");
            Assert.Contains("No Person with the key 'Nobody'", b.Text);
            Assert.DoesNotContain("Imported", b.Text);
        }

        // 119: a delimiter chosen again while the preview of another is still loading: the last choice is previewed.
        [Fact]
        public void ImportEdgesPreviewsTheLastDelimiterChosen()
        {
            using var b = PersonWorksAtCompany("Ada Lovelace,Globex\nAlan Turing;Acme Corporation\n");
            b.ClickBeforeAnswer("option: ;", "option*: ,");
            Assert.Contains("Ada Lovelace", b.Text);
            Assert.DoesNotContain("Alan Turing", b.Text);
        }

        // 119: two edges to one company are previewed and imported.
        [Fact]
        public void ImportTwoEdgesToOneNode()
        {
            using var b = PersonWorksAtCompany("Ada Lovelace,Globex\nAlan Turing,Globex\n");
            b.ClickOn("button: Import");
            Assert.Contains("Imported 2 connections", b.Text);
        }

        // 120 (+ H4 form): a node is edited by UID and the change is read back.
        [Fact]
        public void EditNodeByUid()
        {
            using var b = Browser.Start("#/admin/data");
            var uid = PersonUid(b);
            b.Go("#/edit/" + uid);
            b.TypeInto("textbox: London", "Paris");
            b.ClickOn("button: Save");
            Assert.Contains("Edit node successful!", b.Text);
            b.Go("#/admin/data");
            Assert.Contains("textbox: Paris", b.Go("#/edit/" + uid));
        }

        // H4: the node editor modal saves a field, runs onDone, and the change reads back on the node's page.
        [Fact]
        public void NodeEditorModalSavesTheNode()
        {
            using var b = Browser.Start("#/admin/data");
            var uid = PersonUid(b);
            var node = Newtonsoft.Json.JsonConvert.DeserializeObject<Node>(Newtonsoft.Json.JsonConvert.SerializeObject(new { UID = uid, Type = "Person", Name = "Ada Lovelace", Email = "ada@acme.local", City = "London" }));
            var done = false;
            Hook(b, () => AdminBridge.ShowNodeEditorModal(node, () => done = true));
            Assert.Contains("Edit Person", b.Text);
            b.TypeInto("textbox: London", "Oxford");
            b.ClickOn("button: Save");
            Assert.True(done);
            Assert.Contains("textbox: Oxford", b.Go("#/edit/" + uid));
        }

        // 121 (H1): teach an abbreviation pair; an empty list only warns.
        [Fact]
        public void TeachAbbreviations()
        {
            using var b = Browser.Start("#/admin/data");
            var refreshed = false;
            Hook(b, () => AdminBridge.ShowAbbreviationTeachModal(() => refreshed = true));
            b.ClickOn("button: Save");
            Assert.Contains("You haven't specified any abbreviations", b.Text);
            b.Type(b.After("Teach new abbreviations", "textbox:"), "CM");
            b.Type(b.After("Teach new abbreviations", "textbox:") + 1, "Customer Management");
            b.ClickOn("button: (plus");
            b.ClickOn("button: Save");
            Assert.Contains("New abbreviations stored successfully", b.Text);
            Assert.True(refreshed);
        }

        // 121 (H1): pairs loaded from a CSV file.
        [Fact]
        public void TeachAbbreviationsFromCsv()
        {
            using var b = Browser.Start("#/admin/data");
            Hook(b, () => AdminBridge.ShowAbbreviationTeachModal(() => { }));
            b.ClickOn("button: Load CSV File");
            Assert.Contains("must specify a file to upload", b.Text);
            b.Upload(b.Find("file:"), TempFile("abbr.csv", "KPI,Key Performance Indicator\nROI,Return On Investment\n"));
            b.ClickOn("button: Load CSV File");
            Assert.Contains("Return On Investment", b.Text);
        }

        // 122 (H2): a group notification is sent; empty fields block Send.
        [Fact]
        public void NotifyGroupMembers()
        {
            using var b = Browser.Start("#/admin/data");
            var group = new GroupNode { UID = UID.UID128.New(), Type = "_AccessGroup" };
            Hook(b, () => AdminBridge.ShowNotifyGroupModal(group));
            b.ClickOn("button: Send");
            Assert.Contains("Notify Members", b.Text);
            b.Type(b.After("Notify Members", "textbox:"), "Maintenance");
            b.Type(b.After("Notify Members", "textbox:") + 1, "<b>Tonight</b>");
            b.ClickOn("button: Send");
            Assert.Contains("New Notification successfully send out", b.Text);
        }
    }
}
