/*
 * End-to-end tests of the admin screens for indexes, custom indexes, monitoring, logs and access
 * control. They drive a scripted Browser by visible labels and assert on the rendered page text,
 * on errors the page reported, on downloads and on the server's in-process stores. Most tests
 * build what they need through the UI with the helpers below, then use Reload to leave the route
 * and return, so the checks read data fetched again from the server. SeedIndex writes index types
 * that no menu offers straight into the stores, so those tests start on the tasks route and only
 * then open the indexes list.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BrowserStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Indexes (jobs 26–33), custom indexes (14–17, licence CustomAPI), monitoring (65), logs (117) and access control (88).</summary>
    public class IndexesTests
    {
        /// <summary>
        /// Route of the indexes list; Reload comes back here unless another route is given.
        /// </summary>
        private const string Route = "#/admin/settings/indexes";

        /// <summary>Creates a Text index on the node type / field chosen in the editor, as a person does.</summary>
        private static void CreateTextIndex(Browser b, string field)
        {
            // The clicks follow the dialog in order: open the create dialog, pick the Text type,
            // pick the field option labelled field (e.g. "Person / Name"), then save. Each label
            // is looked up on the page the previous click produced.
            b.ClickOn("button: (Create a new index)");
            b.ClickOn("click: Text");
            b.ClickOn("option: " + field);
            b.ClickOn("button: Save");
        }

        /// <summary>Reloads the route (leaves it and comes back), so what is shown is read again from the server.</summary>
        private static string Reload(Browser b, string route = Route)
        {
            // Leaving for the tasks route first means Go(route) renders the target again, and Go's
            // return value is the page text that callers assert on.
            b.Go("#/admin/tasks");
            return b.Go(route);
        }

        /// <summary>An index of a type no menu creates (trainable, classifier, activity tracker), put on the server in-process.</summary>
        private static void SeedIndex(Browser b, string type, string nodeType, params (string Name, string Value)[] settings)
        {
            // Both records are written in one State.Change and keyed by the same uid from
            // NewUID64, so the index and its settings stay paired.
            b.Server.State.Change(s =>
            {
                var uid = s.NewUID64();
                s.Store("indexes").Put(uid, new JObject { ["IndexUID"] = uid, ["Type"] = type, ["NodeType"] = nodeType, ["FieldName"] = "Name", ["Language"] = "Any" });
                // Each (Name, Value) pair becomes one string setting whose Default equals its
                // Value; with no pairs the array is empty. Example: ("Weights", "{}") gives
                // [{Name: Weights, Type: string, Value: {}, Default: {}}].
                var holder = new JArray(settings.Select(x => new JObject { ["Name"] = x.Name, ["Type"] = "string", ["Value"] = x.Value, ["Default"] = x.Value }));
                s.Store("index-settings").Put(uid, new JObject { ["Settings"] = holder });
            });
        }

        // ---- R6 indexes -------------------------------------------------------------------------------------------

        [Fact] // job 26
        public void BrowsesFiltersSearchesIndexesAndOpensTheStatusOfOne()
        {
            // Two indexes are made so the search box and the pending filter have something to
            // exclude: typing "person" must hide the Country index but keep Person.
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            CreateTextIndex(b, "Company / Country");
            Assert.Contains("button: Country", b.Text);
            b.TypeInto("textbox:", "person");
            Assert.DoesNotContain("button: Country", b.Text);
            Assert.Contains("button: Person", b.Text);
            // The search is emptied so that only the filter option decides what is listed.
            b.TypeInto("textbox:", "");
            b.ClickOn("option: Indexes with pending items");
            Assert.DoesNotContain("button: Person", b.Text);
            b.ClickOn("option: All Indexes");
            b.ClickOn("button: (Get index status)");
            Assert.Contains("Index Status", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact] // job 27
        public void CreatesAnIndexOfAChosenType()
        {
            using var b = Browser.Start(Route);
            b.ClickOn("button: (Create a new index)");
            b.ClickOn("click: Date & Time");
            // The dialog title confirms the chosen type before any field is picked.
            Assert.Contains("New index: Date & Time", b.Text);
            b.ClickOn("option: Person / Email");
            b.ClickOn("button: Save");
            Assert.Contains("Index created", b.Text);
            // Reload shows the index was stored on the server, not only added to the page; the
            // list labels it with the field name, here Email.
            var page = Reload(b);
            Assert.Contains("Date & Time", page);
            Assert.Contains("button: Email", page);
        }

        [Fact] // job 28
        public void EditsTheSettingsOfAnIndex()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            b.ClickOn("button: (Edit index settings)");
            Assert.Contains("Text index settings", b.Text);
            b.ClickOn("option: Person / City");
            b.ClickOn("button: Save");
            Assert.Contains("Settings updated", b.Text);
            // After reload City is listed and Name is not, so editing replaced the field of the
            // existing index rather than adding a second one.
            var page = Reload(b);
            Assert.Contains("button: City", page);
            Assert.DoesNotContain("button: Name", page);
        }

        [Fact] // job 28, hook H6: a JSON setting is checked before saving
        public void InvalidJsonKeepsSaveDisabled()
        {
            // Starts away from the indexes route so the seeded index is already on the server when
            // that route first loads.
            using var b = Browser.Start("#/admin/tasks");
            SeedIndex(b, "FullText", "Person", ("Weights", "{}"));
            // SeedIndex writes only string settings, so the first setting of the first stored
            // settings record is switched to json afterwards.
            b.Server.State.Change(s => s.Store("index-settings").All.First()["Settings"][0]["Type"] = "json");
            b.Go(Route);
            b.ClickOn("button: (Edit index settings)");
            // The textbox is found by its current value {}; malformed input must show the message
            // and leave Save disabled.
            b.TypeInto("textbox: {}", "{not json");
            Assert.Contains("entered value is not a proper json value", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
        }

        [Fact] // job 28, classifier indexes
        public void AClassifierIndexShowsItsTrainingHistory()
        {
            using var b = Browser.Start("#/admin/tasks");
            // A LabelClassification index is seeded with Person as node type and Company as label
            // node type. Its F1 chart must offer Aggregated, marked with *, plus an option for a
            // label value taken from the server's data.
            SeedIndex(b, "LabelClassification", "Person", ("NodeType", "Person"), ("LabelNodeType", "Company"));
            b.Go(Route);
            b.ClickOn("button: (Edit index settings)");
            b.ClickOn("click: Training History");
            b.ClickOn("click: F1-Scores");
            Assert.Contains("option*: Aggregated", b.Text);
            Assert.Contains("option: Globex", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact] // job 29
        public void ClearsAndDeletesAnIndexAfterConfirming()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            // Each destructive action takes two clicks: the icon button opens a confirmation and
            // the named button confirms. Clear and then delete are checked in turn on the same
            // index.
            b.ClickOn("button: (Empty the index queue");
            b.ClickOn("button: Clear Index");
            Assert.Contains("Index cleared", b.Text);
            b.ClickOn("button: (Delete this index)");
            b.ClickOn("button: Delete Index");
            Assert.Contains("Index deleted", b.Text);
            // After reload the Person index must be gone from the server's list.
            Assert.DoesNotContain("button: Person", Reload(b));
        }

        [Fact] // job 29, activity trackers
        public void TrimsAnActivityTrackerIndex()
        {
            using var b = Browser.Start("#/admin/tasks");
            // ActivityTracker indexes are seeded with no settings. The page only announces that
            // trimming runs in the background, so the logs page is checked for the word trimmed.
            SeedIndex(b, "ActivityTracker", "Person");
            b.Go(Route);
            b.ClickOn("button: (Trim the index.)");
            b.ClickOn("button: Trim Index");
            Assert.Contains("Index will trim in the background", b.Text);
            Assert.Contains("trimmed", b.Go("#/admin/logs"));
        }

        [Fact] // job 30
        public void RecreatesOneIndexAfterConfirming()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            b.ClickOn("button: (Recreate this index)");
            b.ClickOn("button: Recreate Index");
            Assert.Contains("Index recreated", b.Text);
            // The logs page must mention recreated, which shows the request reached the server.
            Assert.Contains("recreated", b.Go("#/admin/logs"));
        }

        [Fact] // job 30, trainable indexes
        public void RetrainsATrainableIndex()
        {
            using var b = Browser.Start("#/admin/tasks");
            // A FastText index is seeded as the trainable type; the Trained index log line
            // confirms the retrain on the server.
            SeedIndex(b, "FastText", "Person");
            b.Go(Route);
            b.ClickOn("button: (Retrain this index)");
            b.ClickOn("button: Retrain index");
            Assert.Contains("Index retrained", b.Text);
            Assert.Contains("Trained index", b.Go("#/admin/logs"));
        }

        [Fact] // job 31
        public void RecreatesOnlyTheIndexesMatchingTheSearch()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            CreateTextIndex(b, "Company / Country");
            // With the search set to company, only one of the two indexes is visible, so the bulk
            // action must ask about exactly 1 index.
            b.TypeInto("textbox:", "company");
            b.ClickOn("button: (Recreate all indexes currently visible");
            Assert.Contains("Confirm recreating 1 index?", b.Text);
            b.ClickOn("button: Recreate index");
            var logs = b.Go("#/admin/logs");
            // Assert.Single over the log lines fails if the hidden Person index was recreated as
            // well.
            Assert.Single(logs.Split('\n'), l => l.Contains("recreated"));
        }

        [Fact] // job 32
        public void PausesAndResumesIndexing()
        {
            using var b = Browser.Start(Route);
            // The paused notice is checked on the page and again after reload, so the state is
            // held by the server. Clicking the notice resumes indexing and brings the pause button
            // back.
            b.ClickOn("button: (pause-regular)");
            Assert.Contains("Indexing is currently paused.", b.Text);
            Assert.Contains("Indexing is currently paused.", Reload(b));
            b.ClickOn("button: (Indexing is currently paused.");
            Assert.Contains("button: (pause-regular)", b.Text);
        }

        [Fact] // job 33
        public void DownloadsTheIndexDefinitionsAsYaml()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Company / Country");
            b.ClickOn("button: (Download indexes definitions");
            // Exactly one new download must exist; its path is read from disk and checked for the
            // YAML keys of the Text index on Country.
            var file = Assert.Single(b.NewDownloads);
            var yaml = File.ReadAllText(file);
            Assert.Contains("type: Text", yaml);
            Assert.Contains("fieldName: Country", yaml);
        }

        [Fact]
        public void CancellingAConfirmationLeavesTheIndexAlone()
        {
            using var b = Browser.Start(Route);
            CreateTextIndex(b, "Person / Name");
            // Cancel on the delete confirmation must neither report a deletion nor remove the
            // index from the server.
            b.ClickOn("button: (Delete this index)");
            b.ClickOn("button: Cancel");
            Assert.DoesNotContain("Index deleted", b.Text);
            Assert.Contains("button: Person", Reload(b));
        }

        [Fact]
        public void TheEditorStartsWithNoFieldChosenAndReportsAFailedSave()
        {
            using var b = Browser.Start(Route);
            b.ClickOn("button: (Create a new index)");
            b.ClickOn("click: Keyword");
            // The first check rejects any *-marked option containing /, the second an option line
            // that is only /. Either one would mean a node type / field was set before the user
            // chose one.
            Assert.DoesNotContain("option*: /", b.Text);
            Assert.DoesNotContain("option: /\n", b.Text);
            b.ClickOn("option: Person / Name");
            b.ClickOn("button: Save");
            b.ClickOn("button: (Edit index settings)");
            // Emptying the indexes store while the settings editor is open makes Save refer to an
            // index the server no longer has, which must produce the failure message.
            b.Server.State.Change(s => s.Store("indexes").Clear());
            b.ClickOn("button: Save");
            Assert.Contains("Failed to save settings", b.Text);
        }

        // ---- R3 custom indexes (licence CustomAPI) ----------------------------------------------------------------------

        [Fact]
        public void CustomIndexes_ShowTheLicenceNoticeWhileCustomApiIsOff()
        {
            // A default server has no CustomAPI, so the page shows the licence notice and no
            // create button.
            using var b = Browser.Start("#/admin/custom-indexes");
            Assert.Contains("Custom API is not included in your license", b.Text);
            Assert.DoesNotContain("Create a custom index", b.Text);
        }

        /// <summary>Creates a custom C# index on Person through the onboarding button.</summary>
        private static string NewCustomIndex(Browser b)
        {
            // Needs a server with CustomAPI. It checks that the editor opened for C#, and returns
            // what ClickOn returns for the Save click.
            b.ClickOn("button: Create a custom index");
            Assert.Contains("New index: C#", b.Text);
            b.ClickOn("option: Person");
            return b.ClickOn("button: Save");
        }

        [Fact]
        public void Job14_CustomIndexListShowsLiveStatus()
        {
            // The server is declared before the browser, and using declarations are disposed in
            // reverse order, so the browser is disposed first.
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/custom-indexes", server);
            NewCustomIndex(b);
            Assert.Contains("button: Person", b.Text);
            Assert.DoesNotContain("Queue: 7", b.Text);
            // The server picks up work for the index meanwhile.
            server.State.Change(s => s.Store("index-status").All.First()["QueueSize"] = 7);
            Assert.Contains("Queue: 7", b.Until("Queue: 7", 70));
        }

        [Fact]
        public void Job15_CreateCustomIndex()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/custom-indexes", server);
            NewCustomIndex(b);
            Assert.Contains("Index created", b.Text);
            // A successful create also closes the editor.
            Assert.DoesNotContain("New index: C#", b.Text);
            b.Go("#/admin/tasks");
            // The round trip through the tasks route shows the index was kept on the server.
            Assert.Contains("button: Person", b.Go("#/admin/custom-indexes"));
            Assert.Contains("button: Recreate", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job16_EditCustomIndexCodeAndUpdate()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/custom-indexes", server);
            NewCustomIndex(b);
            // Clicking the index's button opens its code editor; Update saves the code unchanged.
            b.ClickOn("button: Person");
            Assert.Contains("Custom Index: Person", b.Text);
            b.ClickOn("button: Update");
            Assert.Contains("Custom index updated", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job17_RecreateThenDeleteCustomIndex()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/custom-indexes", server);
            NewCustomIndex(b);
            b.ClickOn("button: Recreate");
            Assert.Contains("Index recreated", b.Text);
            // The trash icon opens a confirmation that names the node type.
            b.ClickOn("button: (trash)");
            Assert.Contains("Confirm deleting custom index for Person?", b.Text);
            b.ClickOn("button: Delete");
            Assert.Contains("Custom Index deleted", b.Text);
            Assert.Contains("button: Create a custom index", b.Text);
            // The tasks page text and the custom-indexes page text are joined, so Person must
            // appear on neither.
            Assert.DoesNotContain("button: Person", b.Go("#/admin/tasks") + b.Go("#/admin/custom-indexes"));
        }

        [Fact]
        public void CustomIndexes_AnsweringNoKeepsTheIndex()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/custom-indexes", server);
            NewCustomIndex(b);
            b.ClickOn("button: (trash)");
            // Answering No must keep the index on the server as well as on the page.
            b.ClickOn("button: No");
            Assert.DoesNotContain("Custom Index deleted", b.Text);
            Assert.Contains("button: Person", b.Go("#/admin/tasks") + b.Go("#/admin/custom-indexes"));
        }

        // ---- R13 monitoring -----------------------------------------------------------------------------------------

        [Fact] // job 65
        public void ChartsTheChosenCountersAndRemembersThem()
        {
            // Charts keeps the text after the first (sync) button, so counter names in the picker
            // above it are not mistaken for drawn charts. It throws if the button is missing.
            static string Charts(string page) => page.Split("button: (sync)")[1];
            using var b = Browser.Start("#/admin/monitoring");
            Assert.Contains("CPU Usage", Charts(b.Text));
            Assert.DoesNotContain("GC Heap Size", Charts(b.Text));
            // The counter and the 30-minute range are chosen first and applied by (sync); the
            // reload at the end shows the choice was remembered.
            b.ClickOn("option: RuntimeGC Heap Size");
            b.ClickOn("option: 30 minutes");
            b.ClickOn("button: (sync)");
            Assert.Contains("GC Heap Size", Charts(b.Text));
            Assert.Empty(b.NewErrors);
            Assert.Contains("GC Heap Size", Charts(Reload(b, "#/admin/monitoring")));
        }

        // ---- R31 logs ----------------------------------------------------------------------------------------------

        [Fact] // job 117
        public void ShowsNewServerLogLinesAsTheyCome()
        {
            using var b = Browser.Start("#/admin/logs");
            Assert.Contains("Server stand-in started", b.Text);
            // A log line is added on the server after the logs page has loaded.
            b.Server.State.Change(s => s.AddLog(3, "disk almost full"));
            // Waits 2.7 seconds, then Show reads the page; the line must have arrived without any
            // navigation.
            Thread.Sleep(2700);
            var page = b.Show();
            Assert.Contains("warn  | disk almost full", page);
            // Newest lines come first: the added line must appear above the startup line.
            Assert.True(page.IndexOf("disk almost full") < page.IndexOf("Server stand-in started"));
        }

        // ---- R26 access control ------------------------------------------------------------------------------------

        [Fact] // job 88
        public void AddsAndTogglesAccessControlledNodeTypes()
        {
            using var b = Browser.Start("#/admin/access-control");
            // The new row takes a node type, and "x" is typed into its Public checkbox before
            // saving. The page is reloaded after each change, so both the save and the Control
            // Access toggle are checked against the server.
            b.ClickOn("button: Add more");
            b.TypeInto("[ ] Public", "x");
            b.ClickOn("button: Save");
            Assert.Contains("Company", b.Text);
            Assert.Contains("button: Control Access", Reload(b, "#/admin/access-control"));
            b.ClickOn("button: Control Access");
            Assert.Contains("button: Public", b.Text);
            Assert.DoesNotContain("Company", Reload(b, "#/admin/access-control"));
        }
    }
}
