/*
 * Browser-level tests for the admin settings, subscription, single sign-on and audit pages. Each
 * test starts a stub browser on a hash route, drives it through typed labels and element numbers,
 * and asserts on the rendered page text, downloads, new windows and the error list. A value counts
 * as saved only if it reappears after navigating to another route and back. Licensed features are
 * switched on through WithFeature, or by changing the stub server's state before the browser
 * starts, and a few tests seed server stores directly. Private helpers build temporary upload
 * files and zip bundles, read entries from downloaded zips, and find element numbers after an
 * anchor.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BrowserStub;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Settings pages (jobs 21–25, 34–36, 39, 68–74), the subscription (18–20), single sign-on (78–81) and audit (82–86).</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Writes the bytes into a fresh directory under the system temp path and returns the file
        /// path. Because each call gets its own directory, the file keeps the exact name the page
        /// reports (for example site.txt in the refusal message), and tests running in parallel
        /// with the same name never overwrite each other.
        /// </summary>
        private static string TempFile(string name, byte[] bytes)
        {
            // A GUID formatted with N is 32 hex digits with no hyphens, which gives each call a
            // distinct folder name.
            var dir = Path.Combine(Path.GetTempPath(), "settings-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Builds an in-memory zip archive holding a single text entry and saves it as a temp file.
        /// The file name and the entry name are independent, so one.zip can carry one.html.
        /// </summary>
        private static string Zip(string name, string entry, string text)
        {
            using var ms = new MemoryStream();
            // leaveOpen is true so that disposing the archive, which writes its central directory,
            // leaves the MemoryStream readable. The inner writer closes the entry first. Both
            // blocks must end before ToArray, or the bytes would not form a complete archive.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
            // Runs only after the archive block has closed, so the copied bytes are the finished
            // archive.
            return TempFile(name, ms.ToArray());
        }

        /// <summary>A page opened with one licence flag switched on in-process.</summary>
        private static Browser WithFeature(string feature, string route) => Browser.Start(route, Harness.ServerWith(feature));

        /// <summary>
        /// Opens a downloaded zip and returns the whole text of one named entry. A missing entry
        /// makes the call throw, which fails the test.
        /// </summary>
        private static string ZipText(string path, string entry)
        {
            using var zip = ZipFile.OpenRead(path);
            using var r = new StreamReader(zip.GetEntry(entry).Open());
            return r.ReadToEnd();
        }

        /// <summary>The number of the first element matching <paramref name="text"/> after the one matching <paramref name="after"/>.</summary>
        private static int After(Browser b, string after, string text)
        {
            // Element number of the anchor. Only elements numbered after it are considered.
            var from = b.Find(after);
            // Element lines start with their number in brackets, and lines not starting with [ are
            // skipped. If the anchor is 12 and Save buttons are numbered 5 and 17, the line [17]
            // button: Save is chosen. First throws if no later line contains the text.
            var line = b.Text.Split('\n').First(l => l.StartsWith("[") && int.Parse(l.Substring(1, l.IndexOf(']') - 1)) > from && l.Contains(text));
            // Parses the bracketed number again from the chosen line to return it.
            return int.Parse(line.Substring(1, line.IndexOf(']') - 1));
        }

        // ---- jobs -----------------------------------------------------------------------------------------------

        [Fact]
        public void Job21_BrandingSavesNameIconAndTerms()
        {
            // The workspace name is saved as soon as it is typed. No Save click happens before the
            // saved notice is checked.
            using var b = Browser.Start("#/admin/settings/interface");
            b.TypeInto("textbox: Workspace", "Acme Space");
            Assert.Contains("App name saved", b.Text);
            // The first file input on the page takes the logo.
            b.Upload(b.Find("file:"), TempFile("logo.svg", Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"/>")));
            Assert.Contains("Logo uploaded", b.Text);
            // Find("file:") + 1 targets the element right after the first file input, which
            // receives the terms document.
            b.Upload(b.Find("file:") + 1, TempFile("terms.docx", new byte[] { 80, 75, 3, 4 }));
            Assert.Contains("Terms of service uploaded", b.Text);
            // The setup route reads the workspace name back, which shows it was stored and not
            // just displayed.
            b.Go("#/oobe");
            Assert.Contains("textbox: Acme Space", b.Text);
            // No page error may have been raised anywhere in the flow.
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job22_CustomFrontEndTemplateUpdateAndReset()
        {
            // The custom front-end controls exist only with the CustomFrontEnd flag on (compare
            // LicenceNoticesShowWhileFlagsAreOff).
            using var b = WithFeature("CustomFrontEnd", "#/admin/settings/interface");
            b.ClickOn("button: Download");
            // The default template must contain index.html with the Workspace title. Single also
            // fails if the click produced no file or more than one.
            Assert.Contains("<title>Workspace</title>", ZipText(b.NewDownloads.Single(), "index.html"));
            // The bundle file input is the element right after the Download button.
            b.Upload(b.Find("button: Download") + 1, Zip("site.zip", "hello.html", "<p>hello</p>"));
            // Update opens a confirmation that Upload accepts. Until then waits for the completed
            // dialog titled Upload website.
            b.ClickOn("button: Update");
            b.ClickOn("button: Upload");
            Assert.Contains("Upload website\nCompleted!", b.Until("Completed!"));
            b.ClickOn("button: Ok");
            // A second download must now carry the uploaded hello.html, which shows the server's
            // template was replaced.
            b.ClickOn("button: Download");
            Assert.Contains("<p>hello</p>", ZipText(b.NewDownloads.Single(), "hello.html"));
            // Factory Reset also asks first. After it completes, the download must no longer
            // contain hello.html.
            b.ClickOn("button: Factory Reset");
            b.ClickOn("button: Reset");
            Assert.Contains("Factory Reset\nCompleted!", b.Until("Completed!"));
            b.ClickOn("button: Download");
            using (var zip = ZipFile.OpenRead(b.NewDownloads.Single())) Assert.Null(zip.GetEntry("hello.html"));
        }

        [Fact]
        public void Job22_ABundleTheServerRefusesIsReportedAsAnError()
        {
            using var b = WithFeature("CustomFrontEnd", "#/admin/settings/interface");
            // A plain text file is offered as the bundle so that the server refuses it.
            b.Upload(b.Find("button: Download") + 1, TempFile("site.txt", Encoding.UTF8.GetBytes("hello")));
            // Both Update and Patch must report the same refusal, each under its own dialog title.
            foreach (var (button, title) in new[] { ("Update", "Upload website"), ("Patch", "Patch website") })
            {
                b.ClickOn("button: " + button);
                // The confirm button sits just before Cancel in the dialog, so Find(Cancel) − 1
                // clicks it.
                b.Click(b.Find("button: Cancel") - 1);
                Assert.Contains(title + "\nThe file site.txt is not a zip archive", b.Until("not a zip"));
                // No completion message may appear alongside the error.
                Assert.DoesNotContain("Completed!", b.Text);
                // Ok closes the error dialog so the next loop pass starts from the plain page.
                b.ClickOn("button: Ok");
            }
        }

        [Fact]
        public void Job23_SourceDisplayNameAndImageAreSavedAndReset()
        {
            using var b = Browser.Start("#/admin/settings/interface");
            // The display name box is the element right after the Upload Image link.
            b.Type(b.Find("(Upload Image)") + 1, "My Files");
            b.ClickOn("(Upload Image)");
            // In the image dialog the file input comes before Cancel and the confirm button comes
            // after it.
            b.Upload(b.Find("button: Cancel") - 1, TempFile("files.svg", Encoding.UTF8.GetBytes("<svg/>")));
            b.Click(b.Find("button: Cancel") + 1);
            Assert.Contains("Image uploaded", b.Text);
            // Until waits for the Reset Image link, which is expected once an image is stored.
            Assert.Contains("(Reset Image)", b.Until("(Reset Image)"));
            // Going to the network page and back reloads the interface page from the server.
            b.Go("#/admin/settings/network");
            b.Go("#/admin/settings/interface");
            Assert.Contains("textbox: My Files", b.Text);
            // Both resets are applied; after a reload, neither the custom name nor the reset link
            // may remain.
            b.ClickOn("(Reset Display Name)");
            b.ClickOn("(Reset Image)");
            b.Go("#/admin/settings/network");
            b.Go("#/admin/settings/interface");
            Assert.DoesNotContain("My Files", b.Text);
            Assert.DoesNotContain("(Reset Image)", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job24_InjectedCssAndHtmlTabsLoad()
        {
            // With the flag on, the CSS tab is shown with Save disabled until something changes.
            // The HTML tab behaves the same after switching to it.
            using var b = WithFeature("CustomFrontEnd", "#/admin/settings/interface");
            Assert.Contains("click: CSS", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
            b.ClickOn("click: HTML");
            Assert.Contains("button: Save (disabled)", b.Text);
        }

        [Fact]
        public void Job25_AdvancedOptionsAreSaved()
        {
            using var b = Browser.Start("#/admin/settings/interface");
            b.TypeInto("[ ] Enable Chat", "x");
            b.ClickOn("option: Table");
            b.Click(b.Find("button: Save"));
            Assert.Contains("Settings updated", b.Text);
            b.Go("#/admin/settings/network");
            b.Go("#/admin/settings/interface");
            Assert.Contains("[x] Enable Chat", b.Text);
            // option* marks the selected option in the page text.
            Assert.Contains("option*: Table", b.Text);
        }

        [Fact]
        public void Job34_FileIndexingScheduleTypesAndQueue()
        {
            using var b = Browser.Start("#/admin/settings/file-indexing");
            // The textbox is located by its current value, 100, and changed to 250.
            b.TypeInto("textbox: 100", "250");
            b.ClickOn("button: Save");
            Assert.Contains("File processing settings updated", b.Text);
            // Toggling the first Skip box must produce the processing notice for .jpg files.
            b.Type(b.Find("[ ] Skip"), "x");
            Assert.Contains("Files of type .jpg will be processed", b.Text);
            // Refresh reloads the processing queue, which is expected to be empty.
            b.ClickOn("button: Refresh");
            Assert.Contains("The file processing queue is empty.", b.Text);
            b.Go("#/admin/settings/network");
            b.Go("#/admin/settings/file-indexing");
            Assert.Contains("textbox: 250", b.Text);
            // After the reload, exactly one line may contain a Skip checkbox, whatever its tick
            // state.
            Assert.Single(b.Text.Split('\n'), l => l.Contains("] Skip"));
        }

        [Fact]
        public void Job35_ProxySettingsAreSaved()
        {
            using var b = Browser.Start("#/admin/settings/network");
            // The proxy address goes into the fourth textbox on the page, three past the first.
            b.Type(b.Find("textbox:") + 3, "http://proxy.local:3128");
            b.TypeInto("[ ] Use Proxy", "x");
            b.ClickOn("button: Save");
            // The saved notice for this section also carries a restart hint.
            Assert.Contains("Settings updated - You need to restart", b.Text);
            b.Go("#/admin/settings/interface");
            b.Go("#/admin/settings/network");
            Assert.Contains("textbox: http://proxy.local:3128", b.Text);
            Assert.Contains("[x] Use Proxy", b.Text);
        }

        [Fact]
        public void Job36_CloudServiceSettingsAreSaved()
        {
            using var b = Browser.Start("#/admin/settings/network");
            b.TypeInto("textbox: eu-west", "us-east");
            b.TypeInto("[ ] Enable Cloud Services", "x");
            // The save control for this section is the element right after the Enable Cloud
            // Services label.
            b.Click(b.Find("Enable Cloud Services") + 1);
            Assert.Contains("Settings updated", b.Text);
            b.Go("#/admin/settings/interface");
            b.Go("#/admin/settings/network");
            Assert.Contains("textbox: us-east", b.Text);
            Assert.Contains("[x] Enable Cloud Services", b.Text);
        }

        [Fact]
        public void Job39_TokenIsCreatedShownOnceListedAndRevoked()
        {
            using var b = Browser.Start("#/admin/api-integrations");
            b.ClickOn("button: Create API Token");
            b.TypeInto("textbox: (Token name)", "CI Token");
            // The create button is the element right after the filled token name box.
            b.Click(b.Find("textbox: CI Token") + 1);
            Assert.Contains("Copy it now", b.Text);
            // The new token value, beginning tok_, is shown in a textbox together with the
            // copy-now warning. Done closes that dialog.
            Assert.Contains("textbox: tok_", b.Text);
            b.ClickOn("button: Done");
            b.Go("#/admin/settings/tokens");
            Assert.Contains("CI Token", b.Text);
            b.ClickOn("button: Revoke");
            // Confirms the revoke through the button just before Cancel.
            b.Click(b.Find("button: Cancel") - 1);
            Assert.Contains("Token revoked", b.Text);
            // A round trip through another route reloads the token list, which must then be empty.
            b.Go("#/admin/obsolete");
            b.Go("#/admin/settings/tokens");
            Assert.Contains("No API tokens have been created yet.", b.Text);
        }

        [Fact]
        public void Job68_AiIntegrationSettingsAreSaved()
        {
            using var b = Browser.Start("#/admin/ai-integrations");
            b.ClickOn("option: Ollama");
            // After choosing the provider, the first textbox is the key field, followed by the
            // address and model fields.
            var password = b.Find("textbox:");
            b.Type(password, "secret-key");
            b.Type(password + 1, "http://ollama.local:11434");
            b.Type(password + 2, "llama3");
            b.ClickOn("button: Save");
            Assert.Contains("AI settings updated", b.Text);
            b.Go("#/preferences");
            b.Go("#/admin/ai-integrations");
            Assert.Contains("option*: Ollama", b.Text);
            Assert.Contains("textbox: http://ollama.local:11434", b.Text);
            Assert.Contains("textbox: llama3", b.Text);
            // After the reload, the key itself must not appear; only the note that a key is stored
            // remains.
            Assert.DoesNotContain("secret-key", b.Text);
            Assert.Contains("A key is stored", b.Text);
        }

        [Fact]
        public void Job69_ConnectorCardsShowTheirLogs()
        {
            using var b = Browser.Start("#/admin/api-integrations");
            Assert.Contains("Website crawler", b.Text);
            b.ClickOn("button: (Show latest logs)");
            Assert.Contains("Logs from Website crawler", b.Text);
            // The latest log output is shown inside a textbox, here the crawler's reach error.
            Assert.Contains("textbox: Could not reach http://intranet.local", b.Text);
        }

        [Fact]
        public void Job70_ConnectorTemplatesDownloadForThisAddress()
        {
            using var b = Browser.Start("#/admin/api-integrations");
            // Each template download is a zip whose main source file must contain the stub
            // server's base address without its trailing slash.
            b.ClickOn("C#-based connector");
            Assert.Contains(b.Server.Url.TrimEnd('/'), ZipText(b.NewDownloads.Single(), "Program.cs"));
            b.ClickOn("Python-based data connector");
            Assert.Contains(b.Server.Url.TrimEnd('/'), ZipText(b.NewDownloads.Single(), "main.py"));
        }

        [Fact]
        public void Job71_AllowAndRemoveAnApp()
        {
            using var b = Browser.Start("#/admin/allowed-apps");
            b.ClickOn("button: Allow App");
            b.TypeInto("textbox: (App name)", "Portal");
            b.TypeInto("textbox: (https://app.example.com)", "https://portal.local");
            // The add button is the element after the filled address box.
            b.Click(b.Find("textbox: https://portal.local") + 1);
            Assert.Contains("App Portal allowed", b.Text);
            b.Go("#/admin/obsolete");
            b.Go("#/admin/allowed-apps");
            Assert.Contains("https://portal.local", b.Text);
            b.ClickOn("button: Remove");
            b.Click(b.Find("button: Cancel") - 1);
            Assert.Contains("App Portal removed", b.Text);
            // Removing the only app brings back the empty-list text.
            Assert.Contains("No apps have been allowed yet.", b.Text);
        }

        [Fact]
        public void Job72_InitialSetupNamesTheWorkspaceAndOpensTheDataHub()
        {
            using var b = Browser.Start("#/admin/initial-setup");
            b.TypeInto("textbox: Workspace", "Research");
            // The German choice must later appear as German data in the NLP pipelines view.
            b.ClickOn("option: German");
            b.ClickOn("button: Finish Setup");
            Assert.Contains("Your workspace is ready", b.Text);
            // Finishing setup lands on a ready page with quick actions.
            Assert.Contains("Quick actions", b.Text);
            b.Go("#/admin/settings/interface");
            Assert.Contains("textbox: Research", b.Text);
            b.Go("#/admin/settings/nlp?show=pipelines");
            Assert.Contains("German data", b.Text);
        }

        [Fact]
        public void Job73_ObsoletePageLeadsToTheNewPages()
        {
            // The URL-encoded from value is decoded and echoed in the notice.
            using var b = Browser.Start("#/admin/obsolete?from=Old%20Settings");
            Assert.Contains("The page 'Old Settings' is no longer part of this version", b.Text);
            // Tasks navigates away from the obsolete page, so its notice must be gone.
            b.ClickOn("button: Tasks");
            Assert.DoesNotContain("This page is obsolete", b.Text);
            Assert.Empty(b.NewErrors);
        }

        [Fact]
        public void Job74_PreferencesAreSaved()
        {
            using var b = Browser.Start("#/preferences");
            // The display name box is located by its current value.
            b.TypeInto("textbox: Admin Local", "Ada");
            b.ClickOn("option: German");
            // Typing false into a ticked checkbox unticks it, which the reload at the end
            // confirms.
            b.TypeInto("[x] Email Notifications", "false");
            b.ClickOn("button: Save");
            Assert.Contains("Preferences saved", b.Text);
            b.Go("#/admin/obsolete");
            b.Go("#/preferences");
            Assert.Contains("textbox: Ada", b.Text);
            Assert.Contains("option*: German", b.Text);
            Assert.Contains("[ ] Email Notifications", b.Text);
        }

        // ---- rules, branches and error paths ----------------------------------------------------------------------

        [Fact]
        public void LicenceNoticesShowWhileFlagsAreOff()
        {
            using var b = Browser.Start("#/admin/settings/interface");
            // Two separate notices must appear, so the matching lines are counted instead of
            // checked with Contains.
            Assert.Equal(2, b.Text.Split('\n').Count(l => l == "Custom Front-End is not included in your license"));
            // With the flag off, neither the reset button nor the CSS tab may be rendered.
            Assert.DoesNotContain("button: Factory Reset", b.Text);
            Assert.DoesNotContain("click: CSS", b.Text);
            b.Go("#/admin/settings/file-indexing");
            Assert.Contains("File Content Extraction is not included in your license", b.Text);
        }

        [Fact]
        public void FileAiProcessingIsSavedWhenLicensed()
        {
            using var b = WithFeature("FileContentExtraction", "#/admin/settings/file-indexing");
            b.TypeInto("[ ] Describe Images", "x");
            b.TypeInto("textbox: Summarize the document", "Describe {FileName}.");
            // The page has several Save buttons. After picks the first one that follows the prompt
            // box, which belongs to the AI processing section.
            b.Click(After(b, "textbox: Describe {FileName}.", "button: Save"));
            Assert.Contains("AI processing settings updated", b.Text);
            b.Go("#/admin/settings/network");
            b.Go("#/admin/settings/file-indexing");
            Assert.Contains("[x] Describe Images", b.Text);
            Assert.Contains("textbox: Describe {FileName}.", b.Text);
        }

        [Fact]
        public void BlankWorkspaceNameIsRejectedAndAnUnchangedOneIsNotSent()
        {
            using var b = Browser.Start("#/admin/settings/interface");
            // A name made only of spaces must not be saved.
            b.TypeInto("textbox: Workspace", "   ");
            Assert.DoesNotContain("App name saved", b.Text);
            // The box now holds only spaces, so its label is just textbox:. Typing the unchanged
            // name back must not trigger a save either.
            b.TypeInto("textbox:", "Workspace");
            Assert.DoesNotContain("App name saved", b.Text);
            // The setup page still shows the original name.
            b.Go("#/oobe");
            Assert.Contains("textbox: Workspace", b.Text);
        }

        [Fact]
        public void TokenNeedsANameAndRevokingCanBeCancelled()
        {
            using var b = Browser.Start("#/admin/settings/tokens");
            b.ClickOn("button: Create API Token");
            // Clicking create with an empty name must not create a token.
            b.Click(b.Find("textbox: (Token name)") + 1);
            Assert.DoesNotContain("Token created", b.Text);
            b.TypeInto("textbox: (Token name)", "Keep");
            b.Click(b.Find("textbox: Keep") + 1);
            b.ClickOn("button: Done");
            b.ClickOn("button: Revoke");
            // Cancelling the revoke keeps the token; after a reload exactly one line equals Keep.
            b.ClickOn("button: Cancel");
            b.Go("#/admin/obsolete");
            b.Go("#/admin/settings/tokens");
            Assert.Single(b.Text.Split('\n'), l => l == "Keep");
        }

        [Fact]
        public void AllowedAppNeedsAWebAddress()
        {
            using var b = Browser.Start("#/admin/allowed-apps");
            b.ClickOn("button: Allow App");
            b.TypeInto("textbox: (App name)", "Share");
            // An ftp address is refused with a message, and nothing is stored, as the reload
            // shows.
            b.TypeInto("textbox: (https://app.example.com)", "ftp://share.local");
            b.Click(b.Find("textbox: ftp://share.local") + 1);
            Assert.Contains("Enter the app's address, starting with http:// or https://", b.Text);
            b.Go("#/admin/obsolete");
            b.Go("#/admin/allowed-apps");
            Assert.Contains("No apps have been allowed yet.", b.Text);
        }

        [Fact]
        public void SetupCannotFinishWithoutAName()
        {
            using var b = Browser.Start("#/oobe");
            // A single space counts as no name, so Finish Setup stays disabled.
            b.TypeInto("textbox: Workspace", " ");
            Assert.Contains("button: Finish Setup (disabled)", b.Text);
        }

        [Fact]
        public void SettingsFormKeepsSaveDisabledWhileANumberIsInvalid()
        {
            using var b = Browser.Start("#/preferences");
            // The numeric field, found by its value 20, receives text. This marks it invalid and
            // disables Save until a valid number re-enables it.
            b.TypeInto("textbox: 20", "twenty");
            Assert.Contains("Invalid number", b.Text);
            Assert.Contains("button: Save (disabled)", b.Text);
            b.TypeInto("textbox: twenty", "50");
            Assert.Contains("button: Save", b.Text);
            Assert.DoesNotContain("button: Save (disabled)", b.Text);
        }

        [Fact]
        public void BundlePatchKeepsEarlierFilesAndCancelSendsNothing()
        {
            using var b = WithFeature("CustomFrontEnd", "#/admin/settings/interface");
            // The file input number is taken once and reused for both uploads.
            var input = b.Find("button: Download") + 1;
            b.Upload(input, Zip("one.zip", "one.html", "1"));
            b.ClickOn("button: Update");
            // Update is confirmed; Until waits for completion before Ok closes the dialog.
            b.Click(b.Find("button: Cancel") - 1);
            b.Until("Completed!");
            b.ClickOn("button: Ok");
            b.Upload(input, Zip("two.zip", "two.html", "2"));
            // Patch and Factory Reset are both cancelled, so the download must still hold one.html
            // and lack two.html.
            b.ClickOn("button: Patch");
            b.ClickOn("button: Cancel");
            b.ClickOn("button: Factory Reset");
            b.ClickOn("button: Cancel");
            b.ClickOn("button: Download");
            using (var zip = ZipFile.OpenRead(b.NewDownloads.Single()))
            {
                Assert.NotNull(zip.GetEntry("one.html"));
                Assert.Null(zip.GetEntry("two.html"));
            }
            // Patch again, this time confirmed, with two.zip still in the input. Both files must
            // then be present, so a patch adds to the bundle rather than replacing it.
            b.ClickOn("button: Patch");
            b.Click(b.Find("button: Cancel") - 1);
            Assert.Contains("Patch website\nCompleted!", b.Until("Completed!"));
            b.ClickOn("button: Download");
            using (var zip = ZipFile.OpenRead(b.NewDownloads.Single()))
            {
                Assert.NotNull(zip.GetEntry("one.html"));
                Assert.NotNull(zip.GetEntry("two.html"));
            }
        }

        [Fact]
        public void ConnectorStatusFollowsItsRunTimes()
        {
            // A bare stub server is started so that connectors can be seeded into its
            // external-connectors store before the browser opens.
            var server = ServerStub.Server.Start();
            var store = server.State.Store("external-connectors");
            // Each seeded connector has its start and finish times in round-trip format and
            // Success set to false.
            void Add(string name, DateTime start, DateTime finished) => store.Put(name, new Newtonsoft.Json.Linq.JObject
            {
                ["Name"] = name, ["LastStart"] = start.ToString("o"), ["LastFinished"] = finished.ToString("o"), ["Success"] = false,
            });
            // Start and finish both at the Unix epoch must read as never having run.
            Add("Never ran", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // Started 20 days ago but last finished 30 days ago, so the finish is older than the
            // start; this must read as never reported finished.
            Add("Stuck", DateTime.UtcNow.AddDays(-20), DateTime.UtcNow.AddDays(-30));
            // Started five minutes ago and last finished a day ago; this must read as currently
            // running.
            Add("Busy", DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddDays(-1));
            using var b = Browser.Start("#/admin/api-integrations", server);
            var lines = b.Text.Split('\n').ToList();
            // Each status note is the line directly below its connector's name.
            Assert.Contains("(Hasn't run yet)", lines[lines.IndexOf("Never ran") + 1]);
            Assert.Contains("(Task has never reported as finished)", lines[lines.IndexOf("Stuck") + 1]);
            Assert.Contains("(Currently running)", lines[lines.IndexOf("Busy") + 1]);
            Assert.Contains("Running since:", b.Text);
            Assert.Contains("Last run:", b.Text);
            // Order check: Busy is listed before the Website crawler card, and Stuck before Never
            // ran.
            Assert.True(lines.IndexOf("Busy") < lines.IndexOf("Website crawler") && lines.IndexOf("Stuck") < lines.IndexOf("Never ran"));
        }

        // ---- R4 subscription ------------------------------------------------------------------------------------------

        [Fact]
        public void Job18_SubscriptionShowsTheLicenceUsageAndFeatures()
        {
            using var b = Browser.Start("#/admin/settings/subscriptions");
            // The trial state shows Unlicensed, Active, Users and 1/5 on consecutive lines.
            Assert.Contains("Unlicensed\nActive\nUsers\n1/5\nDocuments\n", b.Text);
            Assert.Contains("Data Sources\n0/3", b.Text);
            Assert.Contains("Single Sign-On: None", b.Text);
            Assert.Contains("[ ] Custom API", b.Text);
            Assert.DoesNotContain("Remove License", b.Text);

            // A feature turned on in server state shows only after visiting another page and
            // coming back. Go returns the new page text.
            b.Server.State.Change(s => s.License.Features["CustomAPI"] = true);
            b.Go("#/admin/tasks");
            Assert.Contains("[x] Custom API", b.Go("#/admin/settings/subscriptions"));
        }

        [Fact]
        public void AnOnlineLicenceOffersManageSubscriptionInsteadOfImport()
        {
            using var server = ServerStub.Server.Start();
            // The licence is marked as online with a manage address before the page opens, so
            // Import is hidden and Manage Subscription opens that address in a new window.
            server.State.Change(s =>
            {
                s.License.OnlineLicenseProvider = "online";
                s.License.OnlineLicenseManageUrl = "https://licences.example/manage";
            });
            using var b = Browser.Start("#/admin/settings/subscriptions", server);
            Assert.DoesNotContain("Import License", b.Text);

            b.ClickOn("button: Manage Subscription");
            Assert.Contains("https://licences.example/manage", b.NewWindows);
        }

        [Fact]
        public void Job19_AnImportedLicenceIsCheckedAndRefused()
        {
            using var b = Browser.Start("#/admin/settings/subscriptions");
            b.ClickOn("button: Import License");
            Assert.Contains("Import Existing License", b.Text);

            b.TypeInto("textbox: (Enter the [Licensed To]", "Example Ltd");
            // TypeInto returns the page text after typing. Save stays disabled and the preview
            // hint remains until a licence is verified.
            var page = b.TypeInto("textbox: (Enter the [License Token]", "TOKEN-123");
            Assert.Contains("button: Save (disabled)", page);
            Assert.Contains("If the license is valid, the license information will show here", page);

            // Saving the unverifiable token must not apply it; a reload still shows Unlicensed.
            page = b.ClickOn("button: Save");
            Assert.DoesNotContain("License information applied successfully", page);
            b.Go("#/admin/tasks");
            Assert.Contains("Unlicensed", b.Go("#/admin/settings/subscriptions"));
        }

        [Fact]
        public void Job20_RemovingTheLicenceAsksFirstAndGoesBackToTheTrial()
        {
            using var server = ServerStub.Server.Start();
            // A named, non-trial licence with Auditing on is set up so that removing it has a
            // visible effect.
            server.State.Change(s =>
            {
                s.License.Trial = false;
                s.License.LicensedTo = "Example Ltd";
                s.License.Features["Auditing"] = true;
            });
            using var b = Browser.Start("#/admin/settings/subscriptions", server);
            Assert.Contains("Licensed to Example Ltd", b.Text);

            b.ClickOn("button: Remove License");
            // Cancel keeps the licence in place.
            var page = b.ClickOn("button: Cancel");
            Assert.Contains("Licensed to Example Ltd", page);

            b.ClickOn("button: Remove License");
            // After the DELETE LICENSE confirmation, the page returns to Unlicensed with Auditing
            // unticked and no remove button.
            page = b.ClickOn("button: DELETE LICENSE");
            Assert.Contains("License removed successfully", page);
            Assert.Contains("Unlicensed", page);
            Assert.Contains("[ ] Auditing", page);
            Assert.DoesNotContain("Remove License", page);
        }

        // ---- R23 single sign-on ------------------------------------------------------------------------------------

        [Fact]
        public void SingleSignOnShowsTheLicenceNoticeWhileTheFeatureIsOff()
        {
            using var b = Browser.Start("#/admin/sso");
            // Without the SSO flag, choosing a provider shows the licence notice instead of its
            // settings dialog.
            b.ClickOn("button: Okta");
            Assert.Contains("Single Sign-On is not included in your license", b.Text);
            Assert.DoesNotContain("Okta Single Sign On Settings", b.Text);
        }

        [Fact] // job 78
        public void ConfiguresSaml2AndItsCertificate()
        {
            using var b = WithFeature("SSO", "#/admin/sso");
            b.ClickOn("button: SAML2");
            // Fields are filled by position: the first textbox, then the next two.
            b.TypeInto("textbox:", "idp-1");
            b.Type(b.Find("textbox:") + 1, "app-1");
            b.Type(b.Find("textbox:") + 2, "https://idp.example/sso");
            b.ClickOn("button: Save");
            Assert.Contains("SAML configuration saved", b.Text);
            // Once its settings are saved, the provider button's label reads Enabled.
            Assert.Contains("button: SAML2 Enabled", b.Text);
            b.ClickOn("button: SAML2");
            Assert.Contains("textbox: https://idp.example/sso", b.Text);
            // A certificate file with a random name is written to temp, containing a short
            // PEM-framed text.
            var cert = Path.Combine(Path.GetTempPath(), "saml-" + Path.GetRandomFileName() + ".cer");
            File.WriteAllText(cert, "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n");
            b.Upload(b.Find("file:"), cert);
            Assert.Contains("SSO certificate updated on the server", b.Text);
            // Removing the certificate asks for confirmation through a Remove button.
            b.ClickOn("button: (trash)");
            b.ClickOn("button: Remove");
            Assert.Contains("Certificate removed", b.Text);
        }

        [Fact] // job 79
        public void ConfiguresAndDisablesGoogleLogin()
        {
            using var b = WithFeature("SSO", "#/admin/sso");
            b.ClickOn("button: Google");
            b.TypeInto("textbox:", "client-1");
            b.Type(b.Find("textbox:") + 1, "secret-1");
            b.ClickOn("button: Save");
            Assert.Contains("Google Login configuration saved", b.Text);
            Assert.Contains("button: Google Enabled", b.Text);
            b.ClickOn("button: Google");
            // Clearing the client ID and saving turns the provider back to Configure.
            b.TypeInto("textbox: client-1", "");
            b.ClickOn("button: Save");
            Assert.Contains("button: Google Configure", b.Text);
        }

        [Fact] // job 80
        public void ConfiguresMicrosoftLogin()
        {
            using var b = WithFeature("SSO", "#/admin/sso");
            b.ClickOn("button: Microsoft");
            // Three fields are filled by position, tenant first.
            b.TypeInto("textbox:", "tenant-1");
            b.Type(b.Find("textbox:") + 1, "client-1");
            b.Type(b.Find("textbox:") + 2, "secret-1");
            b.ClickOn("button: Save");
            Assert.Contains("Microsoft Login configuration saved", b.Text);
            Assert.Contains("button: Microsoft Enabled", b.Text);
        }

        [Fact] // job 81
        public void ConfiguresOktaAndAuth0Login()
        {
            using var b = WithFeature("SSO", "#/admin/sso");
            foreach (var provider in new[] { "Okta", "Auth0" })
            {
                b.ClickOn("button: " + provider);
                // The domain is built from the lower-cased provider name, and the other three
                // fields follow by position.
                b.TypeInto("textbox:", provider.ToLower() + ".example.com");
                b.Type(b.Find("textbox:") + 1, "default");
                b.Type(b.Find("textbox:") + 2, "client-1");
                b.Type(b.Find("textbox:") + 3, "secret-1");
                b.ClickOn("button: Save");
                Assert.Contains(provider + " Login configuration saved", b.Text);
                Assert.Contains("button: " + provider + " Enabled", b.Text);
            }
        }

        [Fact]
        public void LoginProvidersNeedTheirDependentFieldsBeforeSaving()
        {
            using var b = WithFeature("SSO", "#/admin/sso");
            b.ClickOn("button: Okta");
            b.TypeInto("textbox:", "okta.example.com");
            // With only a domain filled in, saving fails with two dependent-field messages and no
            // saved notice.
            b.ClickOn("button: Save");
            Assert.Contains("This must be specified if there is a Domain specified", b.Text);
            Assert.Contains("If a Domain is specified then a Client Secret must be provided as well", b.Text);
            Assert.DoesNotContain("configuration saved", b.Text);
            // The × button closes the dialog before the next provider is opened.
            b.ClickOn("button: ×");
            b.ClickOn("button: Google");
            b.TypeInto("textbox:", "client-1");
            b.ClickOn("button: Save");
            // A client ID without a secret is refused too, and the provider stays at Configure.
            Assert.Contains("If a Client ID is specified then a Client Secret must be provided as well", b.Text);
            Assert.Contains("button: Google Configure", b.Text);
        }
        // ---- R24 audit ----------------------------------------------------------------------------------------------

        // 82
        [Fact]
        public void EnableAuditingWithDefaults()
        {
            using var b = Browser.Start("#/admin/audit");
            // Configuring turns auditing on with default event and node types, after which the
            // Configure button is gone.
            b.ClickOn("button: Configure Auditing");
            Assert.Contains("[x] Data Downloaded", b.Text);
            Assert.Contains("File Entry", b.From("Audit node types"));
            Assert.DoesNotContain("button: Configure Auditing", b.Text);
        }

        // 83
        [Fact]
        public void SetRetentionPeriodAndAuditTypes()
        {
            using var b = Browser.Start("#/admin/audit");
            b.ClickOn("button: Configure Auditing");
            b.ClickOn("option: Three Months");
            // Clicking the ticked Searched And Found box unticks it, while File Opened stays
            // ticked.
            b.ClickOn("[x] Searched And Found");
            // Visiting the languages page and back reloads the saved audit settings.
            b.Go("#/admin/languages");
            b.Go("#/admin/audit");
            Assert.Contains("option*: Three Months", b.Text);
            Assert.Contains("[ ] Searched And Found", b.Text);
            Assert.Contains("[x] File Opened", b.Text);
        }

        // 84
        [Fact]
        public void AddAndToggleAuditedNodeTypes()
        {
            using var b = Browser.Start("#/admin/audit");
            b.ClickOn("button: Configure Auditing");
            b.ClickOn("button: Add");
            // After Add, ticking the first Not Audited entry and saving must list Company among
            // the audited node types.
            b.ClickOn("[ ] Not Audited");
            b.ClickOn("button: Save");
            Assert.Contains("Company", b.From("Audit node types"));
            // Clicking the control after File Entry removes it from the list, which the reload
            // confirms; Company's line then ends with Access logged.
            b.ClickAfter("File Entry");
            b.Go("#/admin/languages");
            b.Go("#/admin/audit");
            Assert.EndsWith("button: Access logged", b.LineAfter("Company"));
            Assert.DoesNotContain("File Entry", b.From("Audit node types"));
        }

        /// <summary>Audits Person and opens one person, so the log holds one entry.</summary>
        private static void AuditOnePersonView(Browser b)
        {
            b.ClickOn("button: Configure Auditing");
            b.ClickOn("button: Add");
            // Clicks the control after the Person label to audit that node type.
            b.ClickAfter("Person");
            b.ClickOn("button: Save");
            // The person's UID is read straight from the server's nodes store by its Name field.
            // Opening its edit page is the single view that gets logged.
            var ada = b.Server.State.Store("nodes").All.First(n => (string)n["Fields"]["Name"] == "Ada Lovelace")["UID"].ToString();
            b.Go("#/edit/" + ada);
            b.Go("#/admin/audit");
            // Back on the audit page, Open shows the log entries.
            b.ClickOn("button: Open");
        }

        // 85
        [Fact]
        public void BrowseAuditLogWithFilters()
        {
            using var b = Browser.Start("#/admin/audit");
            AuditOnePersonView(b);
            Assert.Contains("Ada Lovelace", b.From("Audit logs"));
            // Filtering by File Opened hides the entry, because the logged event was a direct
            // access.
            b.ClickOn("option: File Opened");
            Assert.Contains("No audit logs found!", b.From("Audit logs"));
        }

        // 85
        [Fact]
        public void ClearTheAuditLogDateFilters()
        {
            using var b = Browser.Start("#/admin/audit");
            AuditOnePersonView(b);
            // A From date far in the future and a To date far in the past each exclude the entry;
            // clearing the box brings it back.
            foreach (var (picker, date) in new[] { ("From:", "2999-01-01T00:00"), ("To:", "2000-01-01T00:00") })
            {
                // b.After finds the textbox that follows the picker's label.
                b.Type(b.After(picker, "textbox"), date);
                Assert.Contains("No audit logs found!", b.From("Audit logs"));
                b.Type(b.After(picker, "textbox"), "");
                Assert.Contains("Ada Lovelace", b.From("Audit logs"));
            }
        }

        // 86
        [Fact]
        public void DownloadAuditLog()
        {
            using var b = Browser.Start("#/admin/audit");
            AuditOnePersonView(b);
            b.ClickOn("button: Download All");
            // Single also returns the path of the only downloaded file.
            var file = Assert.Single(b.NewDownloads);
            // The downloaded log lists the access kind, node type and name on one line.
            Assert.Contains("DirectlyAccessed Person Ada Lovelace", File.ReadAllText(file));
        }
    }
}
