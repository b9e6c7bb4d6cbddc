/*
 * Exercises each section of the search hub through the stub browser: a test starts at Hub plus a
 * section name, acts through clicks and typing, and usually reopens the section to confirm that
 * the change persisted. Below finds the number of a control in the browser text beneath a chain of
 * heading lines, and Pick, AddPersonThenSwitchOff and AddColourReplacement build on it. Some tests
 * seed a ServerStub through State.Change before starting the browser. Others stop or alter the
 * server mid-test to drive the failure paths.
 */
using System;
using System.Linq;
using BrowserStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Jobs of the search hub, #/admin/search?show=… (JOBS.md 40–44, 55–63).</summary>
    public class SearchTests
    {
        /// <summary>
        /// The section name is appended after show=, e.g. Hub + "config" gives
        /// #/admin/search?show=config.
        /// </summary>
        private const string Hub = "#/admin/search?show=";

        /// <summary>The number of the first numbered line holding the text below the lines equal to each anchor, in order.</summary>
        private static int Below(Browser b, string text, params string[] anchors)
        {
            // Anchors are matched in order, each search starting after the line of the one before,
            // so "Company", "Name" finds the first Name line below Company.
            var lines = b.Text.Split('\n');
            var i = 0;
            foreach (var a in anchors)
            {
                while (i < lines.Length && lines[i].Trim() != a) i++;
                // Moves past the anchor line. If an anchor is never found, i ends beyond the last
                // line, the scan below is skipped and the method throws.
                i++;
            }
            // The first numbered line after the last anchor that contains the text wins, even if
            // it lies past that anchor's own block. For example, "[17] button: Save" yields 17.
            for (; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[") && lines[i].Contains(text)) return int.Parse(lines[i].Substring(1, lines[i].IndexOf(']') - 1));
            }
            throw new ArgumentException("nothing matches \"" + text + "\" below " + string.Join(" > ", anchors));
        }

        /// <summary>Leaves the section and opens it again, so what shows is read back from the server.</summary>
        private static void Reopen(Browser b, string show)
        {
            // Goes to a different section first, dashboard unless show is dashboard itself, in
            // which case replacements, so the second Go always changes the route.
            b.Go(Hub + (show == "dashboard" ? "replacements" : "dashboard"));
            b.Go(Hub + show);
        }

        /// <summary>Ticks the picker's box of the node type (or of its field) and saves the picker.</summary>
        private static void Pick(Browser b, string no, params string[] anchors)
        {
            // The same anchors locate both the box and the Save button, so the Save taken is the
            // first one after the anchor lines.
            b.ClickOn("button: Add more");
            b.Type(Below(b, no, anchors), "x");
            b.Click(Below(b, "button: Save", anchors));
        }

        /// <summary>Adds Person to the area's list, clicks <paramref name="on"/> (which then reads <paramref name="off"/>), and checks that the reopened list drops Person.</summary>
        private static void AddPersonThenSwitchOff(string show, string no, string on, string off)
        {
            // Used by the four Job58 to Job61 tests. The no argument is the picker label beside
            // Person's box, and on is the button Person shows once added.
            using var b = Browser.Start(Hub + show);
            Pick(b, no, "Person");
            Reopen(b, show);
            // Clicked after a reopen, so it acts on the saved entry rather than on the picker's
            // local state.
            b.ClickOn("button: " + on);
            Assert.Contains("button: " + off, b.Text);
            Reopen(b, show);
            Assert.DoesNotContain("Person", b.Text);
        }

        /// <summary>Adds the replacement of colour by color on the replacements page.</summary>
        private static void AddColourReplacement(Browser b)
        {
            b.ClickOn("button: Add Replacement");
            // Each textbox is found as the first "textbox:" line below its label line.
            b.Type(Below(b, "textbox:", "Pattern / Word:"), "colour");
            b.Type(Below(b, "textbox:", "Replacement:"), "color");
            b.ClickOn("button: Save");
        }

        /// <summary>
        /// Returns the line right after the first line whose trimmed text equals after, or null if
        /// there is none. For example, after "Searches Today" it returns the line holding the count
        /// button.
        /// </summary>
        private static string Line(Browser b, string after) => b.Text.Split('\n').SkipWhile(l => l.Trim() != after).Skip(1).FirstOrDefault();

        /// <summary>A server that also knows a Product type with a text Name and a number Price.</summary>
        private static ServerStub.Server WithProductSchema()
        {
            // The caller owns the returned server, disposes it with using, and passes it to
            // Browser.Start.
            var server = ServerStub.Server.Start();
            // Product's Name is a string key and its Price is a double, which lets tests check
            // that pickers filter fields by type.
            server.State.Change(s => s.Store("schemas").Put("Node:Product", JObject.Parse(
                "{Name:'Product',Type:'Node',Key:'Name',DeletedFieldNames:[],HideOnDataHub:false,Fields:[" +
                "{SchemaType:'Primitive',Name:'Name',Type:'string',Hidden:false},{SchemaType:'Field',Name:'Price',Type:'double',Hidden:false}]}")));
            return server;
        }

        // ---- one test per job ------------------------------------------------------------------------------------

        [Fact]
        public void Job40_DashboardCountsTodaysSearchesAndListsActiveUsers()
        {
            using var b = Browser.Start(Hub + "dashboard");
            // A fresh start shows zero searches, and after a reopen the count must no longer read
            // 0.
            Assert.EndsWith("button: 0", Line(b, "Searches Today"));
            // The button below "Users Online" opens the active-user list, which must include the
            // local admin.
            b.Click(Below(b, "button:", "Users Online"));
            Assert.Contains("Active Users", b.Text);
            Assert.Contains("Admin Local", b.Text);
            Reopen(b, "dashboard");
            Assert.DoesNotContain("button: 0", Line(b, "Searches Today"));
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job41_FullTextFieldIsAddedBoostedMadeUnsearchableAndRemoved()
        {
            using var b = Browser.Start(Hub + "config");
            // Picking Company > Name makes the field searchable at once, so its toggle reads
            // Searchable before any reopen.
            Pick(b, "Not Searchable", "Company", "Name");
            Assert.Contains("button: Searchable", b.Text);
            // One increment raises the boost from the default to 1.5x, which the reopen below
            // confirms together with the toggle switched to Not Searchable.
            b.ClickOn("button: (Increment boost factor)");
            b.ClickOn("button: Searchable");
            Reopen(b, "config");
            Assert.Contains("button: Not Searchable", b.Text);
            Assert.Contains("boost 1.5x", b.Text);
            b.ClickOn("button: (Advanced settings for index of Company > Name)");
            Assert.Contains("option*: Company / Name", b.Text);
            // The boost field is found by its current value, 1.5, and set to 3, which then shows
            // as 3.0x.
            b.TypeInto("textbox: 1.5", "3");
            b.Click(Below(b, "button: Save", "Search Boost Factor"));
            Assert.Contains("Settings updated", b.Text);
            Assert.Contains("boost 3.0x", b.Text);
            b.ClickOn("button: (Remove full-text index of Company > Name)");
            // Removal needs a confirmation click before the index disappears from the reopened
            // list.
            b.ClickOn("button: Remove Index");
            Assert.Contains("Index removed", b.Text);
            Reopen(b, "config");
            Assert.DoesNotContain("Company", b.Text);
        }

        [Fact]
        public void FailedIndexRemovalHidesTheProgressAndSaysSo()
        {
            using var b = Browser.Start(Hub + "config");
            Pick(b, "Not Searchable", "Company", "Name");
            b.ClickOn("button: (Remove full-text index of Company > Name)");
            // The server is stopped after the confirm dialog opens, so only the removal request
            // itself fails.
            b.Server.Stop();
            b.ClickOn("button: Remove Index");
            Assert.Contains("Failed to remove index", b.Text);
            // The progress message must be cleared on failure rather than left on screen.
            Assert.DoesNotContain("Removing index, please wait", b.Text);
        }

        [Fact]
        public void Job42_AiSearchIndexIsAddedDisabledMadeStricterAndRemoved()
        {
            using var b = Browser.Start(Hub + "ai-search");
            Pick(b, "Not Searchable", "Person", "Name");
            // Both thresholds move together by 0.01 per click: 0.50/0.30 becomes 0.51/0.31 after
            // one stricter click, then 0.49/0.29 after two looser ones.
            Assert.Contains("rerank > 0.50, added > 0.30", b.Text);
            b.ClickOn("button: (More strict matching)");
            // Clicking Enabled switches the index off, so the reopened page shows Disabled.
            b.ClickOn("button: Enabled");
            Reopen(b, "ai-search");
            Assert.Contains("button: Disabled", b.Text);
            Assert.Contains("rerank > 0.51, added > 0.31", b.Text);
            b.ClickOn("button: (Less strict matching)");
            b.ClickOn("button: (Less strict matching)");
            Assert.Contains("rerank > 0.49, added > 0.29", b.Text);
            b.ClickOn("button: (Remove AI index of Person > Name)");
            b.ClickOn("button: Remove Index");
            Reopen(b, "ai-search");
            Assert.DoesNotContain("Person", b.Text);
        }

        [Fact]
        public void Job43_PropertyFacetsGetValueOrderedForTextAndNoFacetForNumbers()
        {
            using var server = WithProductSchema();
            using var b = Browser.Start(Hub + "property-facets", server);
            // Both Product fields are ticked in one picker and saved with a single Save, so Pick
            // is not used here.
            b.ClickOn("button: Add more");
            b.Type(Below(b, "No Facet", "Product", "Name"), "x");
            b.Type(Below(b, "No Facet", "Product", "Price"), "x");
            b.ClickOn("button: Save");
            // The double Price field opens No Facet settings and the string Name field opens Value
            // Ordered settings.
            b.ClickOn("button: (Advanced settings for index of Product > Price)");
            Assert.Contains("No Facet index settings", b.Text);
            b.Click(Below(b, "button: Save", "No Facet index settings"));
            b.ClickOn("button: (Advanced settings for index of Product > Name)");
            Assert.Contains("Value Ordered index settings", b.Text);
            b.Click(Below(b, "button: Save", "Value Ordered index settings"));
            // Clicks the first Emit Facet button below the Price line. After the reopen, Price
            // shows No Facet while Name still shows Emit Facet.
            b.Click(Below(b, "button: Emit Facet", "Price"));
            Reopen(b, "property-facets");
            Assert.Contains("No Facet", Line(b, "Price"));
            Assert.Contains("Emit Facet", Line(b, "Name"));
            b.ClickOn("button: (Remove facet index of Product > Price)");
            b.ClickOn("button: Remove Index");
            Reopen(b, "property-facets");
            Assert.DoesNotContain("Price", b.Text);
        }

        [Fact]
        public void Job44_RelatedFacetIsAddedThenSwitchedOff()
        {
            using var b = Browser.Start(Hub + "related-facets");
            // The picker label here is "No facet" with a lower-case f, unlike the "No Facet"
            // button used elsewhere.
            Pick(b, "No facet", "Person");
            Reopen(b, "related-facets");
            // A newly added related facet shows Emit Facet, and one click turns it to No Facet,
            // after which the reopened list no longer holds Person.
            Assert.EndsWith("button: Emit Facet", Line(b, "Person"));
            b.ClickOn("button: Emit Facet");
            Assert.Contains("button: No Facet", b.Text);
            Reopen(b, "related-facets");
            Assert.DoesNotContain("Person", b.Text);
        }

        [Fact]
        public void Job55_PinnedResultIsPreviewedAndDeleted()
        {
            using var b = Browser.Start(Hub + "pinned-results");
            // Relies on the stub's default state holding a pinned result for "acme" that points to
            // Acme Corporation.
            Assert.Contains("acme", b.Text);
            b.ClickOn("button: Acme Corporation");
            Assert.Contains("Germany", b.Text);
            // The preview is closed with × before the delete button of the pinned result is used.
            b.ClickOn("button: ×");
            b.ClickOn("button: (Delete this pinned result)");
            Reopen(b, "pinned-results");
            Assert.DoesNotContain("Acme Corporation", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job56_PredefinedSynonymIsAddedAndOpenedAgain()
        {
            using var b = Browser.Start(Hub + "synonyms");
            b.TypeInto("textbox: (Type to search existing", "car");
            b.ClickOn("button: Add Synonym");
            Assert.Contains("Synonyms for: 'car'", b.Text);
            b.TypeInto("textbox: (Search or add synonyms)", "automobile");
            b.Click(Below(b, "button: Add", "Synonyms"));
            b.ClickOn("button: Save");
            Assert.Contains("Saved", b.Text);
            Reopen(b, "synonyms");
            Assert.Contains("automobile", b.Text);
            b.ClickOn("button: (eye)");
            Assert.Contains("Synonyms for: 'car'", b.Text);
            // Searches only from the reopened dialog's heading onward, and requires automobile to
            // be followed there by a numbered control line.
            Assert.Contains("automobile\n[", b.Text.Substring(b.Text.IndexOf("Synonyms for: 'car'")));
        }

        [Fact]
        public void Job57_AiSynonymsTrainEmbeddingsSetThresholdAndTestAQuery()
        {
            using var server = ServerStub.Server.Start();
            server.State.Change(s =>
            {
                // Seeds an English embeddings index for Train to recreate, plus a stored synonym
                // car → automobile for the query test to find.
                s.Store("indexes").Put("EmbEnglish0", JObject.Parse("{IndexUID:'EmbEnglish0',Type:'Embeddings',NodeType:'_FileEntry',FieldName:'Content',Language:'English'}"));
                s.Store("synonyms").Put("English|car", JObject.Parse("{Word:'car',Language:'English',Synonyms:['automobile'],Linked:[],Alternates:[],Blocked:[]}"));
            });
            using var b = Browser.Start(Hub + "auto-synonyms", server);
            b.ClickOn("button: Train");
            Assert.Contains("Index Recreated", b.Text);
            // The threshold is typed without pressing Save, yet the reopen must show 95, so the
            // edit is expected to persist on its own.
            b.TypeInto("textbox: 90", "95");
            Reopen(b, "auto-synonyms");
            Assert.Contains("button: Retrain", Line(b, "English Model"));
            Assert.Contains("textbox: 95", b.Text);
            b.TypeInto("textbox: (Enter a search query...)", "car");
            // Only the text from the "9. TEST SYNONYMS" heading onward is searched, so automobile
            // must appear in the query result.
            Assert.Contains("automobile", b.Text.Substring(b.Text.IndexOf("9. TEST SYNONYMS")));
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job58_HiddenTypeIsAddedThenMadeVisible() => AddPersonThenSwitchOff("hidden", "Not hidden by default", "Hidden from Search", "Visible on Search");

        [Fact]
        public void Job59_SearchHistoryTypeIsAddedThenSwitchedOff() => AddPersonThenSwitchOff("search-history", "Do not save views", "Save views to History", "Do not save views");

        [Fact]
        public void Job60_TypeIsExcludedFromTimeFacetThenIncludedAgain() => AddPersonThenSwitchOff("search-timestamp", "Include in Time Facet", "Do not include in Time Facet", "Include in Time Facet");

        [Fact]
        public void Job61_InferencingForFacetsIsEnabledThenDisabled() => AddPersonThenSwitchOff("inferencing-for-facets", "Do not compute for facets", "Compute inferenced edges for facets", "Do not compute inferenced edges for facets");

        [Fact]
        public void Job62_SearchParametersAreSaved()
        {
            using var b = Browser.Start(Hub + "search-settings");
            // The field is found by its current value, 1000, and set to 50.
            b.TypeInto("textbox: 1000", "50");
            b.ClickOn("button: Save");
            Assert.Contains("Settings updated", b.Text);
            Reopen(b, "search-settings");
            Assert.Contains("textbox: 50", Line(b, "Maximum Number Of Results"));
        }

        [Fact]
        public void Job63_ReplacementIsAddedEditedAndDeleted()
        {
            using var b = Browser.Start(Hub + "replacements");
            AddColourReplacement(b);
            Assert.Contains("Replacement added ✔", b.Text);
            // A new replacement starts as Exact Match and Case Sensitive, and the four lines
            // appear consecutively in this order.
            Assert.Contains("Exact Match\ncolour\ncolor\nCase Sensitive", b.Text);
            b.ClickOn("button: (Edit)");
            b.ClickOn("option: Regex");
            b.ClickOn("option: Ignore Case");
            // Switches to Regex with Ignore Case and replaces the pattern with colou?r before
            // saving.
            b.TypeInto("textbox: colour", "colou?r");
            b.ClickOn("button: Save");
            Reopen(b, "replacements");
            Assert.Contains("Regex\ncolou?r\ncolor\nIgnore Case", b.Text);
            Assert.DoesNotContain("Exact Match", b.Text);
            b.ClickOn("button: (Delete)");
            Assert.Contains("Replacement deleted", b.Text);
            Reopen(b, "replacements");
            Assert.DoesNotContain("colou?r", b.Text);
        }

        [Fact]
        public void ReplacementEditTheServerRefusesKeepsTheOriginal()
        {
            using var b = Browser.Start(Hub + "replacements");
            AddColourReplacement(b);
            b.ClickOn("button: (Edit)");
            b.ClickOn("option: Regex");
            // Under Regex, "colou(r" has an unclosed group, and the saved entry must stay the
            // original exact match both before and after reopening.
            b.TypeInto("textbox: colour", "colou(r");
            b.ClickOn("button: Save");
            Assert.Contains("Exact Match\ncolour\ncolor\nCase Sensitive", b.Text);
            Reopen(b, "replacements");
            Assert.Contains("Exact Match\ncolour\ncolor\nCase Sensitive", b.Text);
        }

        // ---- rules, branches and error paths these jobs rest on ---------------------------------------------------

        [Fact]
        public void FieldPickersOfferOnlyFieldsOfTheRightTypeNotYetIndexed()
        {
            using var server = WithProductSchema();
            using var b = Browser.Start(Hub + "config", server);
            Pick(b, "Not Searchable", "Company", "Name");
            b.ClickOn("button: Add more");
            // Cuts the picker text from its heading and then takes the Company block up to the
            // Person line.
            var picker = b.Text.Substring(b.Text.IndexOf("Configure search for other node types"));
            var company = picker.Substring(0, picker.IndexOf("Person\n"));
            Assert.Contains("Country", company);
            // Name is already indexed for Company, so the picker must no longer offer it, while
            // the unindexed Country remains.
            Assert.DoesNotContain("Name", company);
            // The double Price field is never offered for full-text search, but the property-facet
            // picker below does offer it.
            Assert.DoesNotContain("Price", picker);
            b.ClickOn("button: Cancel");
            b.Go(Hub + "property-facets");
            b.ClickOn("button: Add more");
            Assert.Contains("Price", b.Text);
        }

        [Fact]
        public void RemovingAnIndexAsksFirstAndCancelKeepsIt()
        {
            using var b = Browser.Start(Hub + "property-facets");
            Pick(b, "No Facet", "Person", "City");
            b.ClickOn("button: (Remove facet index of Person > City)");
            // The confirmation names the type and field, and Cancel must leave the index in place
            // after a reopen.
            Assert.Contains("Are you sure you want to remove the index for Person > City?", b.Text);
            b.ClickOn("button: Cancel");
            Reopen(b, "property-facets");
            Assert.Contains("button: (Remove facet index of Person > City)", b.Text);
        }

        [Fact]
        public void SearchParametersRejectTextWhereANumberIsNeeded()
        {
            using var b = Browser.Start(Hub + "search-settings");
            // The field is found by its current value, 0.8. Text there shows an error and disables
            // Save.
            b.TypeInto("textbox: 0.8", "abc");
            Assert.Contains("Invalid number", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
        }

        [Fact]
        public void ReplacementCannotBeSavedUntilPatternAndReplacementAreFilled()
        {
            using var b = Browser.Start(Hub + "replacements");
            b.ClickOn("button: Add Replacement");
            // With both fields empty the form shows the empty-field error, and Save stays disabled
            // until both are filled.
            Assert.Contains("Field cannot be empty", b.Text);
            b.Type(Below(b, "textbox:", "Pattern / Word:"), "colour");
            Assert.Contains("button: Save (disabled)", b.Text);
            b.Type(Below(b, "textbox:", "Replacement:"), "color");
            Assert.DoesNotContain("Field cannot be empty", b.Text);
            Assert.Contains("button: Save", b.Text);
            Assert.DoesNotContain("button: Save (disabled)", b.Text);
        }

        [Fact]
        public void AddSynonymNeedsATermInTheSearchBox()
        {
            using var b = Browser.Start(Hub + "synonyms");
            b.ClickOn("button: Add Synonym");
            Assert.Contains("Please add a term in the search box first.", b.Text);
            // Without a search term no synonym dialog opens.
            Assert.DoesNotContain("Synonyms for:", b.Text);
        }

        [Fact]
        public void LinkedSynonymIsWrittenFromBothSides()
        {
            using var b = Browser.Start(Hub + "synonyms");
            b.TypeInto("textbox: (Type to search existing", "car");
            b.ClickOn("button: Add Synonym");
            b.TypeInto("textbox: (Search or add synonyms)", "automobile");
            b.Click(Below(b, "button: Add", "Synonyms"));
            b.ClickOn("button: (Link)");
            b.ClickOn("button: Save");
            // After linking, both directions are listed: car with automobile and automobile with
            // car.
            Assert.Contains("car\nautomobile\n", b.Text);
            Assert.Contains("automobile\ncar\n", b.Text);
        }

        [Fact]
        public void FailedSynonymSaveIsNotShownAsSaved()
        {
            using var b = Browser.Start(Hub + "synonyms");
            b.TypeInto("textbox: (Type to search existing", "car");
            b.ClickOn("button: Add Synonym");
            b.TypeInto("textbox: (Search or add synonyms)", "automobile");
            b.Click(Below(b, "button: Add", "Synonyms"));
            // Stops the server just before Save, so the save request fails and the page must not
            // report Saved.
            b.Server.Stop();
            b.ClickOn("button: Save");
            Assert.Contains("Failed to save synonyms", b.Text);
            Assert.DoesNotContain("Saved", b.Text);
        }

        [Fact]
        public void DisablingEmbeddingSynonymsRaisesBothThresholdsAndStaysOff()
        {
            using var b = Browser.Start(Hub + "auto-synonyms");
            // The checkbox is clicked by its label. After a reopen its label and state change, and
            // both threshold fields show 99 with 0.999 beneath.
            b.ClickOn("[x] Enable word-embedding synonyms");
            Reopen(b, "auto-synonyms");
            Assert.Contains("[ ] Disable word-embeddings synonyms", b.Text);
            Assert.Contains("textbox: 99\n0.999\nSimilarity Tolerance Low", b.Text);
            Assert.Contains("textbox: 99\n0.999\n9. TEST SYNONYMS", b.Text);
        }

        [Fact]
        public void TrainingAnIndexThatIsGoneReportsAnError()
        {
            using var server = ServerStub.Server.Start();
            server.State.Change(s => s.Store("indexes").Put("EmbEnglish0", JObject.Parse("{IndexUID:'EmbEnglish0',Type:'Embeddings',NodeType:'_FileEntry',FieldName:'Content',Language:'English'}")));
            using var b = Browser.Start(Hub + "auto-synonyms", server);
            // The index is removed after the page has loaded, so Train is still offered but must
            // report an error rather than success.
            server.State.Change(s => s.Store("indexes").Remove("EmbEnglish0"));
            b.ClickOn("button: Train");
            Assert.Contains("Error while trying to recreate index", b.Text);
            Assert.DoesNotContain("Index Recreated", b.Text);
        }

        [Fact]
        public void UnknownSectionShowsNotFound()
        {
            // hidden-types is not a section name. The page must show a not-found message and none
            // of the hidden section's buttons.
            using var b = Browser.Start(Hub + "hidden-types");
            Assert.Contains("Not Found: hidden", b.Text);
            Assert.DoesNotContain("button: Hidden from Search", b.Text);
        }
    }
}
