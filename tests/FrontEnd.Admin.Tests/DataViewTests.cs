/*
 * Drives the admin data view of a node type, and the read-only view for users, through a scripted
 * browser that reads each page as lines of text, with controls numbered as "[n] kind: label". Each
 * test starts a Browser on a route, clicks and types by label, then checks the page text, the
 * downloaded files or the errors the page reported. Route builds the address and Reload reads
 * state back from the server. The setup helpers must run in a fixed order: CreatePipeline before
 * RegisterPipelineForName, and CreateSpotter before linking. The checks assume seeded data of
 * three Person nodes and two Company nodes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrowserStub;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>The data view of one node type (jobs 100–115) and its read-only view for users (116).</summary>
    public class DataViewTests
    {
        /// <summary>
        /// Schema defaults to Person and neither part is escaped, so Route("parsing", "Company")
        /// gives "#/admin/data/nodes?schema=Company&amp;show=parsing" and a section such as
        /// "style/config" keeps its slash.
        /// </summary>
        private static string Route(string show, string schema = "Person") => "#/admin/data/nodes?schema=" + schema + "&show=" + show;

        /// <summary>Leaves the page and comes back, so what is shown is read again from the server.</summary>
        private static string Reload(Browser b, string route)
        {
            // Visiting another route first makes the return a fresh navigation, so the text
            // returned from the second Go is what callers check for persisted changes.
            b.Go("#/admin/tasks");
            return b.Go(route);
        }

        /// <summary>Clicks the first numbered line holding the text that comes after the line holding the anchor.</summary>
        private static string ClickAfter(Browser b, string anchor, string text) => b.Click(b.After(anchor, text));

        /// <summary>The alias import of Person with the text typed into its free-text box.</summary>
        private static Browser AliasesFromFreeText(string text)
        {
            // The import dialog and its free-text source are opened in this order before typing.
            // Callers separate entries with a backslash followed by n, and TypeInto receives those
            // characters as they are.
            var b = Browser.Start(Route("import"));
            b.ClickOn("click: Import Aliases");
            b.ClickOn("click: Free Text");
            b.TypeInto("textbox: (Type one entry", text);
            return b;
        }

        /// <summary>A data pipeline made on the NLP page, as a person does before choosing it for a field.</summary>
        private static void CreatePipeline(Browser b)
        {
            // Checking the toast here makes a failed create stop the test at this point, not at a
            // later click on a pipeline that does not exist.
            b.Go("#/admin/settings/nlp?show=pipelines");
            b.ClickOn("button: New Pipeline");
            b.ClickOn("button: Create");
            Assert.Contains("Pipeline created", b.Text);
        }

        /// <summary>
        /// Configures the first field still showing "Click to configure" with the pipeline
        /// CreatePipeline made, so that helper must run first. On a fresh Person type this is Name,
        /// giving "Pipeline registered for parsing Person &gt; Name". Once Name is taken, a second
        /// call would pick the next free field, which is why Email appears after the failure below.
        /// </summary>
        private static void RegisterPipelineForName(Browser b, string schema = "Person")
        {
            b.Go(Route("parsing", schema));
            b.ClickOn("button: Click to configure");
            b.ClickOn("click: DA Da Data Pipeline");
        }

        /// <summary>
        /// The spotter created here is the one later listed as "Person spotter (Name)" and offered
        /// for linking, so the recognize and linking tests depend on it.
        /// </summary>
        private static void CreateSpotter(Browser b)
        {
            b.Go(Route("recognize"));
            b.ClickOn("button: New Spotter");
            b.ClickOn("button: Create");
            Assert.Contains("Model created", b.Text);
        }

        // ---- header -----------------------------------------------------------------------------------------------

        [Fact] // job 100
        public void SwitchesTheNodeTypeAndDownloadsAllItsDataAsExcel()
        {
            // Switching from Person to Company changes both the count and the data of the
            // download, which must hold a Company row and no Person row.
            using var b = Browser.Start(Route("overview"));
            b.ClickOn("button: Person");
            b.ClickOn("button: Company");
            Assert.Contains("There are 2 nodes of type Company", b.Text);
            b.ClickOn("button: (Download all data as an Excel sheet)");
            var file = Assert.Single(b.NewDownloads);
            Assert.Contains("Acme Corporation", File.ReadAllText(file));
            Assert.DoesNotContain("Ada Lovelace", File.ReadAllText(file));
            // NewErrors being empty means the page reported no errors during the switch or the
            // export.
            Assert.Empty(b.NewErrors);
        }

        [Fact] // job 100
        public void DownloadsAsExcelATypeWhoseDisplayNameHoldsAQuote()
        {
            // The display name is changed to end in a double quote, then Reload makes the overview
            // use the saved name before the export is built.
            using var b = Browser.Start(Route("style/config"));
            b.TypeInto("textbox: Person", "Person 12\"");
            b.ClickOn("button: Save");
            Reload(b, Route("overview"));
            b.ClickOn("button: (Download all data as an Excel sheet)");
            // The export must still come out and hold the Person rows despite the quote in the
            // sheet's name.
            Assert.Contains("Ada Lovelace", File.ReadAllText(Assert.Single(b.NewDownloads)));
        }

        [Fact] // job 101
        public void AddsAndRemovesSchemaFields()
        {
            // ClickAfter with "City" picks the trash button on that field's line, so Phone is
            // added and City removed in one schema update.
            using var b = Browser.Start(Route("search/other"));
            b.ClickOn("button: (Edit schema & fields)");
            b.TypeInto("textbox: (Field Name)", "Phone");
            b.ClickOn("button: Add Field");
            ClickAfter(b, "City", "button: (trash)");
            b.ClickOn("button: Update Schema");
            Assert.Contains("Schema updated", b.Text);
            // The style page lists the schema fields as options, so it shows whether the update
            // reached the server.
            var style = Reload(b, Route("style/config"));
            Assert.Contains("option: Phone", style);
            Assert.DoesNotContain("option: City", style);
        }

        [Fact] // job 102
        public void DeletesANodeTypeAndItsDataAfterTwoConfirmations()
        {
            using var b = Browser.Start(Route("search/other", "Company"));
            b.ClickOn("button: (Delete schema)");
            // Two confirmation clicks are needed, and only after the second does the toast appear
            // and the type drop out of the list.
            b.ClickOn("button: DELETE SCHEMA AND DATA");
            b.ClickOn("button: I'M SURE, DELETE IT");
            Assert.Contains("Schema deleted", b.Text);
            Assert.DoesNotContain("button: Company", Reload(b, "#/admin/data"));
            // Person must remain after Company is deleted, so only the chosen type went away.
            Assert.Contains("button: Person", b.Text);
        }

        [Fact]
        public void InternalTypesOfferOnlyTheSectionsMeantForThem()
        {
            // Internal types whose names begin with an underscore get their own set of sections:
            // _FileEntry gets Parsing but no schema editing, import or capture, while
            // _Abbreviation gets Import, Disallowed and Capture but no Parsing.
            using var b = Browser.Start(Route("overview", "_FileEntry"));
            Assert.DoesNotContain("button: (Edit schema & fields)", b.Text);
            Assert.DoesNotContain("button: (Delete schema)", b.Text);
            Assert.DoesNotContain("link: Import", b.Text);
            Assert.Contains("link: Parsing", b.Text);
            Assert.DoesNotContain("link: Capture", b.Text);
            var abbreviations = b.Go(Route("overview", "_Abbreviation"));
            Assert.Contains("link: Import", abbreviations);
            Assert.Contains("link: Disallowed", abbreviations);
            Assert.Contains("link: Capture", abbreviations);
            Assert.DoesNotContain("link: Parsing", abbreviations);
            // Disallowed belongs to the abbreviation type only; an ordinary type such as Person
            // never lists it.
            Assert.DoesNotContain("link: Disallowed", b.Go(Route("overview")));
        }

        [Fact]
        public void ASectionWithoutALinkIsShownFromTheAddress()
        {
            // "modify" has no link in the menu yet still renders from the show value. An unknown
            // value such as "bogus" is echoed back in the error.
            using var b = Browser.Start(Route("modify"));
            Assert.Contains("Not yet implemented", b.Text);
            Assert.Contains("Unknown option: bogus", b.Go(Route("bogus")));
        }

        [Fact]
        public void ARememberedSectionThatTheTypeLacksFallsBackToTheOverview()
        {
            using var b = Browser.Start(Route("disallowed-abbrevs", "_Abbreviation"));
            // The address carries no show value, so the section opened before (disallowed-abbrevs)
            // would be used, but Person lacks it, and the overview with its count of 3 is shown
            // instead.
            Assert.Contains("There are 3 nodes of type Person", b.Go("#/admin/data/nodes?schema=Person"));
        }

        [Fact]
        public void CancellingTheSecondConfirmationKeepsTheNodeType()
        {
            using var b = Browser.Start(Route("search/other", "Company"));
            b.ClickOn("button: (Delete schema)");
            b.ClickOn("button: DELETE SCHEMA AND DATA");
            // Cancelling at the second step must leave the type listed after a reload.
            b.ClickOn("button: Cancel");
            Assert.DoesNotContain("Schema deleted", b.Text);
            Assert.Contains("button: Company", Reload(b, "#/admin/data"));
        }

        // ---- import -----------------------------------------------------------------------------------------------

        [Fact] // job 103
        public void ImportsAliasesFromFreeTextAndDownloadsTheTemplate()
        {
            // Two entries are typed, and the preview already shows "Countess" before anything is
            // imported.
            using var b = AliasesFromFreeText("Name,Alias\\nAda Lovelace,Countess\\nAlan Turing,Prof");
            Assert.Contains("Countess", b.Text);
            b.ClickOn("button: Import");
            Assert.Contains("Imported 2 aliases", b.Text);
            // After the import, exactly two lines read "Alias", one for each imported entry.
            Assert.Equal(2, b.Text.Split('\n').Count(l => l == "Alias"));
            // The × closes the import dialog so the template download controls can be reached.
            b.ClickOn("button: ×");
            b.ClickOn("button: Download Template");
            // There are several Download buttons, so the one following the "Download Keys and
            // Aliases" heading is chosen.
            ClickAfter(b, "Download Keys and Aliases", "button: Download");
            var csv = File.ReadAllText(Assert.Single(b.NewDownloads));
            Assert.Contains("Ada Lovelace,Countess", csv);
            Assert.Contains("Alan Turing,Prof", csv);
        }

        [Fact] // job 103
        public void AliasTemplateHoldsEveryKeyAndTheAliasesOfTheLanguageAskedFor()
        {
            using var b = AliasesFromFreeText("Name,Alias\\nAda Lovelace,Countess");
            b.ClickOn("button: Import");
            b.ClickOn("button: ×");
            // French is chosen while the alias was imported without it, so the expected template
            // lists the three keys with an empty alias column.
            b.ClickOn("option: French");
            b.ClickOn("button: Download Template");
            ClickAfter(b, "Download Keys and Aliases", "button: Download");
            Assert.Equal("Key,Alias\nAda Lovelace\nAlan Turing\nGrace Hopper\n", File.ReadAllText(Assert.Single(b.NewDownloads)));
            // After this click the expected file has only the Key column, with the same three
            // keys.
            b.ClickOn("Include keys and any existing aliases");
            ClickAfter(b, "Download Keys and Aliases", "button: Download");
            Assert.Equal("Key\nAda Lovelace\nAlan Turing\nGrace Hopper\n", File.ReadAllText(Assert.Single(b.NewDownloads)));
        }

        [Fact]
        public void AliasesForAnUnknownKeyArePreviewedAsInvalidAndReportedWhenErrorsStopTheImport()
        {
            using var b = AliasesFromFreeText("Name,Alias\\nNobody,Ghost");
            // The preview flags a key with no node, here Nobody, before any import is tried.
            Assert.Contains("Invalid key: Nobody", b.Text);
            // Typing "no" into the checked box clears it, so errors stop the import and are
            // reported instead of skipped.
            b.TypeInto("[x] Ignore all errors", "no");
            b.ClickOn("button: Import");
            Assert.Contains("Error importing aliases", b.Text);
            // Searching from the error heading onward makes sure Nobody is named in the report
            // itself, not only in the earlier preview.
            Assert.Contains("Nobody", b.Text.Substring(b.Text.IndexOf("Error importing aliases")));
        }

        [Fact] // job 103
        public void AliasesOfTheLastDelimiterChosenArePreviewedAndImported()
        {
            using var b = AliasesFromFreeText("Name,Alias\\nAda Lovelace,Countess");
            // The asterisk marks the selected option on these pages. The import ends on the comma,
            // which matches the text, so the preview parses the row and shows no invalid key.
            b.ClickBeforeAnswer("option: ;", "option*: ,");
            Assert.Contains("Aliases:", b.Text);
            Assert.DoesNotContain("Invalid key", b.Text);
            b.ClickOn("button: Import");
            Assert.Contains("Imported 1 aliases", b.Text);
        }

        // ---- views ------------------------------------------------------------------------------------------------

        [Fact] // job 104
        public void EditsTheNodeStyle()
        {
            using var b = Browser.Start(Route("style/config"));
            // Display name, label field and shape are all changed before one save, and all three
            // must read back after a reload.
            b.TypeInto("textbox: Person", "People");
            b.TypeInto("textbox: Name", "Email");
            b.TypeInto("textbox: circle", "star");
            b.ClickOn("button: Save");
            Assert.Contains("Node Style Saved", b.Text);
            b.ClickOn("button: Ok");
            var page = Reload(b, Route("style/config"));
            Assert.Contains("textbox: People", page);
            Assert.Contains("textbox: Email", page);
            Assert.Contains("textbox: star", page);
        }

        [Fact]
        public void AStyleWithoutDisplayNameOrLabelCannotBeSaved()
        {
            using var b = Browser.Start(Route("style/config"));
            // Clearing the display name shows the empty-field error and disables Save. The box is
            // then found by its placeholder, because it no longer shows "Person".
            b.TypeInto("textbox: Person", "");
            Assert.Contains("Field cannot be empty", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
            b.TypeInto("textbox: (Display Name)", "People");
            // Blanking the label field is refused as well, even once the display name is valid
            // again.
            b.TypeInto("textbox: Name", "");
            Assert.Contains("must not be blank", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
        }

        [Fact] // job 105
        public void DesignsTheNodeRendererAndSavesIt()
        {
            using var b = Browser.Start(Route("style/rendering"));
            // Save starts disabled and only turns on once there is an unsaved change.
            Assert.Contains("button: Save (disabled)", b.Text);
            b.ClickOn("button: (Add new content)");
            b.ClickOn("click: Field");
            b.ClickOn("option: Email");
            // Only the text after the last "Full View" line is searched, so the "@" must come from
            // the email shown in the preview of the new field block.
            Assert.Contains("@", b.Text.Substring(b.Text.LastIndexOf("click: Full View")));
            b.ClickOn("button: Save");
            Assert.Contains("Node render definition for Person saved to server", b.Text);
            var page = Reload(b, Route("style/rendering"));
            Assert.Contains("option*: Email", page);
            // After the reload the saved Email block is selected and Save is disabled again, since
            // nothing is left unsaved.
            Assert.Contains("button: Save (disabled)", page);
        }

        [Fact]
        public void SettingASideOfASavedSplitViewCanBeSaved()
        {
            using var b = Browser.Start(Route("style/rendering"));
            b.ClickOn("button: (Add new content)");
            b.ClickOn("click: Split view");
            b.ClickOn("button: Save");
            Reload(b, Route("style/rendering"));
            b.ClickOn("button: (Set left content)");
            b.ClickOn("click: Text");
            // The trailing line break matches only an enabled button: a disabled one reads
            // "button: Save (disabled)".
            Assert.Contains("button: Save\n", b.Text);
        }

        [Fact]
        public void AnEndpointBlockShowsItsSavedGraphInteraction()
        {
            using var b = Browser.Start(Route("style/rendering"));
            b.ClickOn("button: (Add new content)");
            b.ClickOn("click: Endpoint");
            b.ClickOn("option: GraphView");
            // Clicking the unchecked "Disabled" box turns interaction on; after save and reload it
            // must read "[x] Enabled".
            b.ClickOn("[ ] Disabled");
            b.ClickOn("button: Save");
            Assert.Contains("[x] Enabled", Reload(b, Route("style/rendering")));
        }

        // ---- existing data ----------------------------------------------------------------------------------------

        [Fact] // job 106
        public void OverviewShowsTheCountAndTheRelationships()
        {
            using var b = Browser.Start(Route("overview"));
            Assert.Contains("There are 3 nodes of type Person", b.Text);
            // Until is given the relationship label and its returned text must contain it; the
            // count "(3)" and the Company link are then looked for in the current text.
            Assert.Contains("Works At", b.Until("Works At"));
            Assert.Contains("(3)", b.Text);
            Assert.Contains("link: Company", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact] // job 107
        public void ExploresTheNodesAndCreatesOne()
        {
            using var b = Browser.Start(Route("existing"));
            Assert.Contains("click: Ada Lovelace Person", b.Text);
            Assert.Contains("ada@acme.local", b.Text);
            b.ClickOn("button: Create");
            // After returns the line number of the first textbox below the "New Person node"
            // heading. It is the name box, and the box two numbers further on takes the city.
            var name = b.After("New Person node", "textbox:");
            b.Type(name, "Katherine Johnson");
            b.Type(name + 2, "Hampton");
            b.ClickOn("button: Save");
            Assert.Contains("Successfully created node!", b.Text);
            // The count in the list rises from 3 to 4 at once, and the reload shows the node was
            // stored.
            Assert.Contains("Person (4)", b.Text);
            Assert.Contains("click: Katherine Johnson Person", Reload(b, Route("existing")));
        }

        [Fact]
        public void ExploreOffersToConfigureTextSearchWhenThereIsNone()
        {
            using var b = Browser.Start(Route("existing"));
            // With no text search configured, Explore offers "Configure now", which leads to the
            // Text Search settings.
            b.ClickOn("button: Configure now");
            Assert.Contains("button: Add more", b.Text);
            Assert.Contains("link: Text Search", b.Text);
        }

        [Fact] // job 108
        public void EditsANodesFieldsAndAliases()
        {
            using var b = Browser.Start(Route("existing"));
            ClickAfter(b, "Alan Turing Person", "button: Edit node");
            // The city box is found by its current value, so typing replaces Manchester with
            // Wilmslow.
            b.TypeInto("textbox: Manchester", "Wilmslow");
            b.ClickOn("button: Save");
            Assert.Contains("Wilmslow", b.Text);
            ClickAfter(b, "Alan Turing Person", "button: Edit node");
            b.ClickOn("click: Aliases");
            b.ClickOn("button: Add Alias");
            b.TypeInto("textbox: (Alias text", "Prof T");
            b.ClickOn("button: Save");
            Assert.Contains("Prof T", b.Text);
            var page = Reload(b, Route("existing"));
            Assert.Contains("Wilmslow", page);
            // The editor is opened again after the reload because aliases are only shown on its
            // Aliases tab.
            ClickAfter(b, "Alan Turing Person", "button: Edit node");
            b.ClickOn("click: Aliases");
            Assert.Contains("Prof T", b.Text);
        }

        [Fact] // job 109
        public void MergesOtherNodesIntoANodeAsAliases()
        {
            using var b = Browser.Start(Route("existing"));
            ClickAfter(b, "Ada Lovelace Person", "button: Merge other nodes as aliases");
            // Alan Turing is added to the selection, then merged into Ada Lovelace, whose node
            // keeps Alan's name as an alias.
            ClickAfter(b, "Alan Turing", "button: Add");
            ClickAfter(b, "Available", "button: Merge");
            Assert.Contains("Nodes successfully merged", b.Text);
            Assert.DoesNotContain("click: Alan Turing Person", Reload(b, Route("existing")));
            ClickAfter(b, "Ada Lovelace Person", "button: Edit node");
            b.ClickOn("click: Aliases");
            // Searching from the "Edit Person" heading onward finds the name among the aliases in
            // the editor, not in the node list.
            Assert.Contains("Alan Turing", b.Text.Substring(b.Text.IndexOf("Edit Person")));
        }

        [Fact]
        public void MergingWithNothingSelectedSaysSo()
        {
            using var b = Browser.Start(Route("existing"));
            ClickAfter(b, "Ada Lovelace Person", "button: Merge other nodes as aliases");
            // Merging with nothing added gives a message, and the count stays at 3.
            ClickAfter(b, "Available", "button: Merge");
            Assert.Contains("No nodes were selected", b.Text);
            Assert.Contains("Person (3)", Reload(b, Route("existing")));
        }

        [Fact] // job 110
        public void ReallowsADisallowedAbbreviation()
        {
            using var b = Browser.Start(Route("disallowed-abbrevs", "_Abbreviation"));
            Assert.Contains("Customer Management", b.Text);
            b.ClickOn("button: Re-allow this abbreviation");
            // Re-allowing takes the abbreviation off the disallowed list, as seen after a reload.
            Assert.DoesNotContain("Customer Management", Reload(b, Route("disallowed-abbrevs", "_Abbreviation")));
        }

        // ---- search -----------------------------------------------------------------------------------------------

        [Fact] // job 111
        public void TogglesTheTypesOtherSearchAccessAndAuditSettings()
        {
            using var b = Browser.Start(Route("search/other"));
            // Each button's label shows the current setting, and clicking flips it to the matching
            // label in the second list, in the same order. For example "No Facet" becomes "Emit
            // Facet".
            foreach (var off in new[] { "No Facet", "Public", "Access NOT logged", "Visible on Search", "Do not save views", "Include in Time Facet", "Do not compute inferenced edges for facets" })
            {
                b.ClickOn("button: " + off);
            }
            var page = Reload(b, Route("search/other"));
            foreach (var on in new[] { "Emit Facet", "Control Access", "Access logged", "Hidden from Search", "Save views to History", "Do not include in Time Facet", "Compute inferenced edges for facets" })
            {
                Assert.Contains("button: " + on, page);
            }
        }

        [Fact] // job 111
        public void EachGearOpensTheSettingsPageForAllTypes()
        {
            using var b = Browser.Start(Route("search/other"));
            // Collects every gear line. A line such as "[17] button: (View settings for all
            // types)" gives 17, the text between "[" and "]".
            var gears = b.Text.Split('\n').Where(l => l.Contains("(View settings for all types)")).ToList();
            foreach (var gear in gears)
            {
                b.Click(int.Parse(gear.Substring(1, gear.IndexOf(']') - 1)));
                Assert.DoesNotContain("Page not found", b.Text);
                // Clicking a gear navigates away, so the page is loaded again before the next gear
                // is clicked.
                b.Go(Route("search/other"));
            }
        }

        // ---- content parsing --------------------------------------------------------------------------------------

        [Fact] // job 112
        public void ChoosesAndRemovesTheParsingPipelineOfAField()
        {
            using var b = Browser.Start(Route("parsing"));
            CreatePipeline(b);
            RegisterPipelineForName(b);
            Assert.Contains("Pipeline registered for parsing Person > Name", b.Text);
            Assert.Contains("button: DA Da Data Pipeline", Reload(b, Route("parsing")));
            b.ClickOn("button: DA Da Data Pipeline");
            b.ClickOn("click: Do not parse field");
            Assert.Contains("Pipeline removed for parsing Person > Name", b.Text);
            // Choosing "Do not parse field" removes the pipeline and the field returns to "Click
            // to configure", which shows after a reload.
            Assert.Contains("button: Click to configure", Reload(b, Route("parsing")));
        }

        [Fact] // job 112
        public void AFailedRemovalOrRegistrationOfThePipelineIsReportedAndChangesNothing()
        {
            using var b = Browser.Start(Route("parsing"));
            CreatePipeline(b);
            RegisterPipelineForName(b);
            Reload(b, Route("parsing"));
            b.ClickOn("button: DA Da Data Pipeline");
            // Emptying the server's pipelines store makes the server lose the pipeline the page
            // still shows, so both the removal and the next registration fail.
            b.Server.State.Change(s => s.Store("pipelines").Clear());
            b.ClickOn("click: Do not parse field");
            Assert.Contains("Failed to remove pipeline for parsing Person > Name", b.Text);
            // A failed removal leaves the page as it was, with Name still showing the pipeline.
            Assert.Contains("button: DA Da Data Pipeline", b.Text);
            b.ClickOn("button: Click to configure");
            b.ClickOn("click: DA Da Data Pipeline");
            Assert.Contains("Failed to register pipeline for parsing Person > Email", b.Text);
            // Name is still taken, so the registration went to Email and failed. Two fields left
            // unconfigured means it changed nothing.
            Assert.Equal(2, b.Text.Split('\n').Count(l => l.EndsWith("button: Click to configure")));
        }

        [Fact] // job 112
        public void EveryTextFieldOfTheTypeCanBeParsed()
        {
            using var b = Browser.Start(Route("parsing"));
            // Each parsable field is listed as a line with the type followed by a line with the
            // field, so Email and City both count as text fields.
            Assert.Contains("Person\nEmail\n", b.Text);
            Assert.Contains("Person\nCity\n", b.Text);
        }

        [Fact] // job 113
        public void ReparsesThisTypesData()
        {
            using var b = Browser.Start(Route("reparse-this"));
            // Before any pipeline is registered the section says there is nothing to reparse.
            Assert.Contains("There is no data parsing configured", b.Text);
            CreatePipeline(b);
            RegisterPipelineForName(b);
            b.Go(Route("reparse-this"));
            // Typing "yes" ticks the Skip box before the reparse is triggered.
            b.TypeInto("[ ] Skip", "yes");
            b.ClickOn("button: Trigger Reparse");
            Assert.Contains("Person > Name reparsing triggered", b.Text);
            // The log shows that the reparse covered all three Person nodes' Name field.
            Assert.Contains("Reparsing 3 nodes of Person.Name", b.Go("#/admin/logs"));
        }

        [Fact]
        public void ReparseReferencesListsOnlyTheFieldsLinkedToTheType()
        {
            using var b = Browser.Start(Route("reparse-where-appears"));
            CreatePipeline(b);
            RegisterPipelineForName(b);
            RegisterPipelineForName(b, "Company");
            CreateSpotter(b);
            b.Go(Route("linking"));
            b.ClickOn("option: Company > Name");
            b.ClickOn("button: Add Linking");
            var page = b.Go(Route("reparse-where-appears"));
            // A field followed on the next line by a numbered control is a listed reference. Only
            // Company > Name is linked to Person through the spotter, though both types have a
            // Name pipeline.
            Assert.Contains("Company > Name\n[", page);
            Assert.DoesNotContain("Person > Name\n[", page);
            b.TypeInto("[ ] Skip", "yes");
            b.ClickOn("button: Trigger Reparse");
            // The log line counts the two Company nodes reparsed for that reference.
            Assert.Contains("Reparsing 2 nodes of Company.Name", b.Go("#/admin/logs"));
        }

        // ---- entity exploration -----------------------------------------------------------------------------------

        [Fact] // job 114
        public void ListsTheCaptureModelsOfTheTypeAndOpensOne()
        {
            using var b = Browser.Start(Route("recognize"));
            CreateSpotter(b);
            // The new spotter only appears in the list after a reload.
            var page = Reload(b, Route("recognize"));
            Assert.Contains("button: Person spotter (Name)", page);
            b.ClickOn("button: Person spotter (Name)");
            Assert.Contains("Model: Person spotter (Name)", b.Text);
        }

        [Fact] // job 115
        public void ConfiguresEntityLinkingForTheType()
        {
            using var b = Browser.Start(Route("linking"));
            Assert.Contains("There is no model being used to capture this kind of data", b.Text);
            CreateSpotter(b);
            b.Go(Route("linking"));
            b.ClickOn("option: Company > Name");
            b.ClickOn("button: Add Linking");
            // Before a spotter exists there is no model to link with. After linking Company >
            // Name, the reloaded page reports where Person is found.
            Assert.Contains("Found in Company > Name, linked to Person", Reload(b, Route("linking")));
        }

        // ---- read-only view ---------------------------------------------------------------------------------------

        [Fact] // job 116
        public void AUserBrowsesAndSearchesOneNodeType()
        {
            // The user route is the same nodes view outside admin, without editing controls.
            using var b = Browser.Start("#/data/nodes?schema=Person");
            Assert.Contains("Person (3)", b.Text);
            Assert.DoesNotContain("button: Edit node", b.Text);
            b.TypeInto("textbox: (Search...)", "turing");
            // Searching "turing" narrows the count from 3 to 1 and hides the other nodes.
            Assert.Contains("Person (1)", b.Text);
            Assert.Contains("Alan Turing", b.Text);
            Assert.DoesNotContain("Ada Lovelace", b.Text);
            b.ClickOn("button: Data Hub");
            Assert.Contains("button: Person", b.Text);
            // Data Hub lists the types but not the admin quick actions.
            Assert.DoesNotContain("Quick actions", b.Text);
        }
    }
}
