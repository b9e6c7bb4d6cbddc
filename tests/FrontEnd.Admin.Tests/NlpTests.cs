/*
 * End-to-end tests of the NLP admin screens: pipelines, spotter and pattern models, entity
 * linking, reparsing and languages. They are driven through the scripted Browser by visible
 * labels. The page text is a list of lines, some numbered as "[n] label"; Exact and After turn a
 * label into such a number for Click or Type when a plain label match would be ambiguous.
 * Pipelines are created through a modal and keep the default Danish name, and models are created
 * on the models page; later steps depend on these being made first. Server effects are checked
 * through its stores, its request log and the logs page.
 */
using System.IO;
using System.Linq;
using BrowserStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Jobs 45–54 and 64 (NLP pipelines, models, entities, reparse) and 87 (languages).</summary>
    public class NlpTests
    {
        /// <summary>
        /// Both routes are tabs of one NLP settings page; going from one to the other is also how
        /// tests reload it.
        /// </summary>
        private const string Pipelines = "#/admin/settings/nlp?show=pipelines";
        private const string Models = "#/admin/settings/nlp?show=models";

        /// <summary>The number of the numbered line that reads exactly <paramref name="text"/> (e.g. "option: Person").</summary>
        private static int Exact(Browser b, string text) =>
            int.Parse(b.Text.Split('\n').First(l => l.StartsWith("[") && l.Substring(l.IndexOf(']') + 2) == text).Split(']')[0].TrimStart('['));

        /// <summary>Creates a pipeline in the modal of the pipelines page (language Danish, the default) and opens it.</summary>
        private static void NewPipeline(Browser b, bool forSearch = false, bool open = true)
        {
            b.ClickOn("button: New Pipeline");
            // forSearch ticks Search Query parsing, which turns the default name from Da Data
            // Pipeline into Da Search Pipeline; open then clicks the list entry with that name.
            if (forSearch) b.ClickOn("Search Query parsing");
            b.ClickOn("button: Create");
            if (open) b.ClickOn(forSearch ? "button: Da Search Pipeline" : "button: Da Data Pipeline");
        }

        /// <summary>Creates a spotter model of Person names on the models page; the model editor opens.</summary>
        private static void NewPersonSpotter(Browser b)
        {
            // Goes to the models page itself, so it can be called from any route; it ends with the
            // new model's editor open.
            b.Go(Models);
            b.ClickOn("button: New Spotter");
            b.ClickOn("option: Person / Name");
            b.ClickOn("button: Create");
        }

        // 45
        [Fact]
        public void CreatePipelineWithNameLanguageAndUse()
        {
            using var b = Browser.Start(Pipelines);
            b.ClickOn("button: New Pipeline");
            // Picking English and then search parsing renames the default to "English Search
            // Pipeline". The new pipeline must also be listed on the search page.
            b.ClickOn("option: English");
            b.ClickOn("Search Query parsing");
            Assert.Contains("textbox: English Search Pipeline", b.Text);
            b.ClickOn("button: Create");
            Assert.Contains("Pipeline created", b.Text);
            Assert.Contains("button: English Search Pipeline", b.Go("#/admin/search?show=pipelines"));
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void PipelineWithoutNameIsNotCreated()
        {
            using var b = Browser.Start(Pipelines);
            b.ClickOn("button: New Pipeline");
            // An empty name must block creation: the modal title stays, and after a round trip
            // through the models tab no Da pipeline is listed.
            b.TypeInto("textbox: Da Data Pipeline", "");
            b.ClickOn("button: Create");
            Assert.Contains("Create pipeline", b.Text);
            Assert.DoesNotContain("Pipeline created", b.Text);
            b.Go(Models);
            Assert.DoesNotContain("button: Da", b.Go(Pipelines));
        }

        // 46
        [Fact]
        public void AddAndRemoveModelsOfPipeline()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            // Add opens the model list and (plus) adds a model. The tab text is cut at "Add model
            // to pipeline", so only models already in the pipeline are checked.
            b.ClickOn("button: Add");
            b.ClickOn("button: (plus)");
            Assert.Contains("Added model", b.Text);
            var tab = b.From("Pipeline settings").Split("Add model to pipeline")[0];
            Assert.Contains("Countries", tab);
            // (times) removes a model: Document parsing must be gone from the pipeline while
            // Countries remains.
            b.ClickOn("button: (times)");
            Assert.Contains("Removed model", b.Text);
            tab = b.From("Pipeline settings").Split("Add model to pipeline")[0];
            Assert.DoesNotContain("Document parsing", tab);
            Assert.Contains("Countries", tab);
            Assert.Empty(b.NewErrors);
        }

        // 47
        [Fact]
        public void SetWhatDataPipelineParses()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            b.ClickOn("click: Used For");
            // Each toggle reports its own registration; the reparse tab must then offer both
            // Person > Name and File Entry > Content.
            b.ClickOn("Parsing Person > Name");
            Assert.Contains("Pipeline registered for parsing Person > Name", b.Text);
            b.ClickOn("Files and Web Pages parsing");
            Assert.Contains("Pipeline registered for files and web pages parsing", b.Text);
            var reparse = b.Go("#/admin/settings/nlp?show=reparse");
            Assert.Contains("Person > Name", reparse);
            Assert.Contains("File Entry > Content", reparse);
        }

        [Fact]
        public void DataPipelineTogglesReportARefusedRequest()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            b.ClickOn("click: Used For");
            b.ClickOn("button: Show all node types");
            // Clearing the pipelines store makes every toggle refer to an unknown pipeline. Show
            // all node types makes the Person > Name checkbox visible, and Exact picks that
            // unticked line; neither toggle may report success.
            b.Server.State.Change(s => s.Store("pipelines").Clear()); // removed meanwhile elsewhere
            b.Click(Exact(b, "[ ] Person > Name"));
            Assert.Contains("Unknown pipeline", b.Text);
            Assert.DoesNotContain("Pipeline registered for parsing Person > Name", b.Text);
            b.ClickOn("Files and Web Pages parsing");
            Assert.DoesNotContain("Pipeline registered for files and web pages parsing", b.Text);
        }

        [Fact]
        public void SearchPipelineToggleReportsARefusedRequest()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b, forSearch: true);
            b.ClickOn("click: Used For");
            // The same refusal for a search pipeline: unticking must show the failure and no
            // removal message.
            b.Server.State.Change(s => s.Store("pipelines").Clear());
            b.ClickOn("[x] Search Query parsing");
            Assert.Contains("Failed\nUnknown pipeline", b.Text);
            Assert.DoesNotContain("Pipeline removed from search query parsing", b.Text);
        }

        [Fact]
        public void SearchPipelineOffersOnlySearchParsing()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b, forSearch: true);
            b.ClickOn("click: Used For");
            // Search pipelines offer no file parsing. Unticking search parsing removes the
            // pipeline from the search page's list, which is the text before Pipeline settings.
            Assert.DoesNotContain("Files and Web Pages parsing", b.Text);
            b.ClickOn("[x] Search Query parsing");
            Assert.Contains("Pipeline removed from search query parsing", b.Text);
            Assert.DoesNotContain("Da Search Pipeline", b.Go("#/admin/search?show=pipelines").Split("Pipeline settings")[0]);
        }

        // 48
        [Fact]
        public void TestPipelineOnText()
        {
            using var b = Browser.Start(Pipelines);
            // open is false because NewPersonSpotter leaves the page; the spotter is added to the
            // pipeline from the model editor instead.
            NewPipeline(b, open: false);
            NewPersonSpotter(b);
            b.ClickOn("click: Used in Pipelines");
            // This checkbox is the Da pipeline's row under Used in Pipelines; ticking it adds the
            // model.
            b.ClickOn("[ ] Not used");
            Assert.Contains("Added Person spotter (Name) to Da Data Pipeline", b.Text);
            b.Go(Pipelines);
            b.ClickOn("button: Da Data Pipeline");
            b.ClickOn("click: Test Pipeline");
            // Takes the number of the last textbox line on the page, the test input, and types the
            // sentence. The parsed document must show the person's name as a Person entity button.
            b.Type(b.Text.Split('\n').Where(l => l.Contains("] textbox:")).Select(l => int.Parse(l.Split(']')[0].TrimStart('['))).Last(), "Yesterday Alan Turing met the board.");
            Assert.Contains("button: Person: Alan Turing", b.From("Parsed Document"));
            Assert.Empty(b.NewErrors);
        }

        // 49
        [Fact]
        public void DeletePipelineAfterConfirming()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            // The Delete tab and the Delete Pipeline button lead to a confirmation whose button is
            // labelled just Delete.
            b.ClickOn("click: Delete");
            b.ClickOn("button: Delete Pipeline");
            Assert.Contains("Confirm deleting this pipeline?", b.Text);
            // Exact clicks the plain Delete button rather than Delete Pipeline.
            b.Click(Exact(b, "button: Delete"));
            Assert.Contains("Pipeline deleted", b.Text);
            Assert.DoesNotContain("Pipeline settings", b.Text);
            b.Go(Models);
            // The round trip through the models tab shows the deletion reached the server.
            Assert.DoesNotContain("Da Data Pipeline", b.Go(Pipelines));
        }

        // 50
        [Fact]
        public void BrowseFilterAndOpenModels()
        {
            using var b = Browser.Start(Models);
            Assert.Contains("button: Email addresses", b.Text);
            // The PatternSpotter filter option is listed as chosen (option*); clicking it must
            // hide Email addresses.
            b.ClickOn("option*: PatternSpotter");
            Assert.DoesNotContain("Email addresses", b.Text);
            b.ClickOn("button: Countries");
            Assert.Contains("Model: Countries", b.Text);
            // From returns the page text starting at the given heading; the Countries model shows
            // its entity type _Country.
            Assert.Contains("_Country", b.From("Model: Countries"));
        }

        // 51
        [Fact]
        public void CreateSpotterModelFromGraph()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Spotter");
            // Create stays disabled until a data source is chosen.
            Assert.Contains("button: Create (disabled)", b.Text);
            b.ClickOn("option: Person / Name");
            b.ClickOn("button: Create");
            Assert.Contains("Model created", b.Text);
            Assert.Contains("Model: Person spotter (Name)", b.Text);
            Assert.Contains("Person", b.From("Captures"));
        }

        [Fact]
        public void SpotterTakesLanguagePickedAfterDataSource()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Spotter");
            b.ClickOn("option: Person / Name");
            b.ClickOn("option: German");
            b.ClickOn("button: Create");
            // Reads the stored model directly: a language picked after the data source must not be
            // reset by that choice.
            Assert.Equal("German", (string)b.Server.State.Store("models").All.Single(m => (string)m["Name"] == "Person spotter (Name)")["Language"]);
        }

        // 52
        [Fact]
        public void CreatePatternSpotterModel()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Pattern");
            // The entity name becomes the model name, as in "Invoice patterns".
            b.TypeInto("textbox: (Entity Name)", "Invoice");
            b.ClickOn("button: Create");
            Assert.Contains("Model created", b.Text);
            Assert.Contains("Model: Invoice patterns", b.Text);
            Assert.Contains("Patterns", b.From("Model: Invoice patterns"));
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void PatternModelWithoutNameIsNotCreatedButForNodeTypeIs()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Pattern");
            // Without an entity name creation is refused and the modal stays open.
            b.ClickOn("button: Create");
            Assert.Contains("New Pattern Spotter Model", b.Text);
            Assert.Empty(b.NewErrors);
            b.Go("#/admin/data/nodes?schema=Person&show=recognize");
            b.ClickOn("click: Capture using Patterns");
            b.ClickOn("button: New Pattern Spotter");
            // The recognize tab's modal needs no name and names the model after Person. After
            // finds the Create button that follows that modal's heading.
            b.Click(b.After("New Pattern Spotter model for Person", "button: Create"));
            Assert.Contains("Model: Person patterns", b.Text);
        }

        [Fact]
        public void PatternModelEditorTestsTypedText()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Pattern");
            b.TypeInto("textbox: (Entity Name)", "Invoice");
            b.ClickOn("button: Create");
            // Typed text must be echoed in the Parsed text section.
            b.TypeInto("textbox: (Type any text to try the model's patterns here.)", "Invoice 42 is due");
            Assert.Contains("Invoice 42 is due", b.From("Parsed text"));
            Assert.Empty(b.NewErrors);
        }

        // 52: a unit Token "Globex" finds the token in the test box.
        [Fact]
        public void PatternModelFindsWhatItsPatternsMatch()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: New Pattern");
            b.TypeInto("textbox: (Entity Name)", "Company");
            b.ClickOn("button: Create");
            // (plus) adds a group, and Add another rule followed by Token makes a token rule;
            // After finds the textbox following "Token:".
            b.ClickOn("button: (plus)");
            b.ClickOn("button: (Add another rule)");
            b.ClickOn("click: Token");
            b.Type(b.After("Token:", "textbox:"), "Globex");
            b.TypeInto("textbox: (Type any text to try the model's patterns here.)", "Globex hired Ada");
            // Until waits for the entity button, which appears only once the typed text has been
            // matched.
            b.Until("button: Entity: Globex");
            Assert.Contains("button: Entity: Globex", b.From("Parsed text"));
        }

        /// <summary>Creates a pattern model of Company on the models page and adds a group to it in the editor that opens.</summary>
        private static void NewCompanyPatterns(Browser b)
        {
            // Goes to the models page itself and ends with one group added to the new Company
            // model.
            b.Go(Models);
            b.ClickOn("button: New Pattern");
            b.TypeInto("textbox: (Entity Name)", "Company");
            b.ClickOn("button: Create");
            b.ClickOn("button: (plus)");
        }

        /// <summary>The saves of a model's patterns the server has answered so far.</summary>
        private static int PatternSaves(Browser b) => b.Server.RequestLog.Count(l => l.StartsWith("POST /api/nlp/models/") && l.Contains("/patterns"));

        // 52: a group added in the editor is saved without any further edit.
        [Fact]
        public void PatternModelSavesAnAddedGroup()
        {
            using var b = Browser.Start(Models);
            NewCompanyPatterns(b);
            // The group must reach the patterns store without any further edit. A missing record
            // or Patterns list counts as an empty array, so Single fails on the count rather than
            // on null.
            var uid = (string)b.Server.State.Store("models").All.Single(m => (string)m["Name"] == "Company patterns")["ModelUID"];
            Assert.Single(b.Server.State.Store("patterns").Get(uid)?["Patterns"] ?? new JArray());
        }

        // 52: changing a rule saves the patterns once.
        [Fact]
        public void PatternRuleChangeSavesOnce()
        {
            using var b = Browser.Start(Models);
            NewCompanyPatterns(b);
            // Counts POSTs to the model's patterns before and after the rule change; exactly one
            // more must follow, e.g. 1 before gives 2 after.
            var saves = PatternSaves(b);
            b.ClickOn("button: (Add another rule)");
            b.ClickOn("click: Token");
            Assert.Equal(saves + 1, PatternSaves(b));
        }

        // 52: a group added while its save fails (the model was deleted meanwhile) adds no second save to later changes.
        [Fact]
        public void PatternGroupAddedWithoutReloadAddsNoSave()
        {
            using var b = Browser.Start(Models);
            NewCompanyPatterns(b);
            // Removing the model makes the save of the next group fail. A later rule change must
            // still cause exactly one save, not an extra one for the failed group.
            b.Server.State.Change(s => s.Store("models").Remove((string)s.Store("models").All.Single(m => (string)m["Name"] == "Company patterns")["ModelUID"]));
            b.Click(b.Find("button: (plus)"));
            var saves = PatternSaves(b);
            b.ClickOn("button: (Add another rule)");
            b.ClickOn("click: Token");
            Assert.Equal(saves + 1, PatternSaves(b));
        }

        // 52: a length box cleared or holding a letter is left to its validation message.
        [Fact]
        public void PatternLengthBoxesTakeBlankAndLetters()
        {
            using var b = Browser.Start(Models);
            NewCompanyPatterns(b);
            b.ClickOn("button: (Add another rule)");
            b.ClickOn("click: Length");
            // After gives the number of the first textbox after "Length:"; min + 1 is the numbered
            // line right after it.
            var min = b.After("Length:", "textbox:");
            b.Type(min, "");
            // Neither a blank nor a letter may raise a page error; the letter must produce the
            // Invalid Number message.
            Assert.Empty(b.NewErrors);
            b.Type(min + 1, "x");
            Assert.Empty(b.NewErrors);
            Assert.Contains("Invalid Number", b.Text);
        }

        // 53
        [Fact]
        public void DownloadModelDefinitions()
        {
            using var b = Browser.Start(Models);
            b.ClickOn("button: (Download model definitions as an YAML file)");
            var file = Assert.Single(b.NewDownloads);
            // The single download must include the built-in Email addresses model.
            Assert.Contains("name: Email addresses", File.ReadAllText(file));
        }

        // 54
        [Fact]
        public void ReviewEntityLinkingAndAddLinking()
        {
            using var b = Browser.Start(Models);
            NewPersonSpotter(b);
            b.Go("#/admin/settings/nlp?show=entities");
            // The spotter from NewPersonSpotter makes the Person entity appear here, starting with
            // no data linking.
            Assert.Contains("button: Person [Person]", b.Text);
            b.ClickOn("button: Person [Person]");
            Assert.Contains("No data linking configured", b.From("How Person is linked"));
            b.ClickOn("option: Company > Name");
            // Exact picks the line that is exactly "option: Person", so longer labels starting
            // with Person are skipped.
            b.Click(Exact(b, "option: Person"));
            b.ClickOn("button: Add Linking");
            Assert.Contains("Linking added", b.Text);
            Assert.Contains("Found in Company > Name, linked to Person", b.Text);
            Assert.Contains("Links to Person for sources:", b.Text);
        }

        [Fact] // 54, ?model=
        public void TheEntityOfTheModelInTheAddressOpensOnce()
        {
            using var b = Browser.Start(Models);
            // Takes the uid of the first model whose entity type is _Country and opens the
            // entities tab with it as model=. The editor must open once and stay closed after
            // closing it and navigating back through Models.
            var country = (string)b.Server.State.Store("models").All.First(m => (string)m["EntityType"] == "_Country")["ModelUID"];
            b.Go("#/admin/settings/nlp?show=entities&model=" + country);
            Assert.Contains("How Country is linked to your data", b.Text);
            b.ClickOn("button: ×");
            b.ClickOn("link: Models");
            b.ClickOn("link: Entity Linking");
            Assert.DoesNotContain("How Country is linked to your data", b.Text);
        }

        [Fact]
        public void EntityEditorSetsSearchLinkingInSearchMode()
        {
            using var b = Browser.Start(Models);
            NewPersonSpotter(b);
            b.Go("#/admin/search?show=entities");
            b.ClickOn("button: Person [Person]");
            // On the search page the editor has no Data Linking tab and edits search linking; the
            // saved result must show on the NLP entities tab.
            Assert.DoesNotContain("click: Data Linking", b.Text);
            Assert.Contains("No search linking configured", b.From("Person [Person]"));
            b.Click(Exact(b, "option: Person"));
            b.ClickOn("button: Save");
            Assert.Contains("Search linking updated", b.Text);
            Assert.Contains("Links to Person for search query parsing", b.Go("#/admin/settings/nlp?show=entities"));
        }

        [Fact]
        public void ModelEditorRemovesModelFromPipeline()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            b.Go(Models);
            b.ClickOn("button: Countries");
            b.ClickOn("click: Used in Pipelines");
            // The Da row is ticked and then unticked in the model editor; the second click must
            // remove Countries from the pipeline.
            b.ClickOn("[ ] Not used");
            b.ClickOn("[x] Used");
            Assert.Contains("Removed Countries from Da Data Pipeline", b.Text);
            b.Go(Pipelines);
            b.ClickOn("button: Da Data Pipeline");
            Assert.DoesNotContain("Countries", b.From("Pipeline settings"));
        }

        // 64
        [Fact]
        public void TriggerReparseOfChosenFields()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            b.ClickOn("click: Used For");
            b.ClickOn("Parsing Person > Name");
            b.Go("#/admin/settings/nlp?show=reparse");
            // Trigger Reparse stays disabled until a field is ticked. Person > Name is offered
            // because the pipeline was registered for it above.
            Assert.Contains("button: Trigger Reparse (disabled)", b.Text);
            b.ClickOn("[ ] Skip");
            b.ClickOn("button: Trigger Reparse");
            Assert.Contains("Person > Name reparsing triggered", b.Text);
            // The logs must report the reparse with its node count.
            Assert.Contains("Reparsing 3 nodes of Person.Name", b.Go("#/admin/logs"));
        }

        [Fact]
        public void FailedReparseHidesTheProgressAndKeepsTheFieldChecked()
        {
            using var b = Browser.Start(Pipelines);
            NewPipeline(b);
            b.ClickOn("click: Used For");
            b.ClickOn("Parsing Person > Name");
            b.Go("#/admin/settings/nlp?show=reparse");
            b.ClickOn("[ ] Skip");
            // With the server stopped the trigger request fails: the wait message must be gone and
            // the field must stay ticked.
            b.Server.Stop();
            b.ClickOn("button: Trigger Reparse");
            Assert.Contains("Failed to trigger reparsing", b.Text);
            Assert.DoesNotContain("Triggering reparsing, please wait", b.Text);
            Assert.Contains("[x] Reparse all data", b.Text);
        }

        // 87
        [Fact]
        public void EnableDefaultNlpForLanguage()
        {
            using var b = Browser.Start("#/admin/languages");
            // Configure on French sets up default NLP. The pipelines tab must then list French
            // data and the language must show Enabled, while German still offers Configure.
            b.ClickOn("button: FR French Configure");
            b.Go("#/admin/settings/nlp?show=pipelines");
            Assert.Contains("French data", b.Text);
            Assert.Contains("button: FR French Enabled", b.Go("#/admin/languages"));
            Assert.Contains("button: DE German Configure", b.Text);
        }
    }
}
