/*
 * Drives the endpoints page and the code shell through the scripted browser. Endpoint tests start
 * a server with CustomAPI through Harness.ServerWith; without it the page shows only the licence
 * notice. Controls whose label is a prefix of another are clicked by exact line through Numbers
 * and ClickLine. Work the page finishes after a click returns, such as opening the graph window,
 * is waited for with Soon. Each test uses a fresh browser; the editor test opens a second browser
 * on the same server to read stored data back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrowserStub;
using Xunit;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Endpoints (licence CustomAPI) and the code shell.</summary>
    public class EndpointsTests
    {
        // ---- helpers ------------------------------------------------------------------------------------------------

        /// <summary>The numbers of the lines that read exactly "[n] text" (Find matches any part of a line).</summary>
        private static List<int> Numbers(Browser b, string text) => b.Text.Split('\n')
            .Where(l => l.StartsWith("[") && l.IndexOf("] ") > 0 && l.Substring(l.IndexOf("] ") + 2) == text)
            .Select(l => int.Parse(l.Substring(1, l.IndexOf(']') - 1))).ToList();

        /// <summary>
        /// Exact matching keeps "button: Create" from also hitting "button: Create an endpoint". If
        /// no line matches, Numbers is empty and indexing it throws.
        /// </summary>
        private static string ClickLine(Browser b, string text) => b.Click(Numbers(b, text)[0]);

        /// <summary>Creates an endpoint through the New Endpoint modal.</summary>
        private static string CreateEndpoint(Browser b, string path, string authorization = null)
        {
            // With no authorization the default access is kept, which the listing shows under
            // "Restricted to admin users". The page text after Create is returned for checks.
            b.ClickOn("Create an endpoint");
            b.TypeInto("textbox: (Endpoint Path)", path);
            if (authorization != null) b.ClickOn("option: " + authorization);
            return ClickLine(b, "button: Create");
        }

        private static string TempFile(string name, string content)
        {
            // Each call gets its own new directory, so the file keeps the exact name given, which
            // is the name the upload sees, without two calls colliding.
            var dir = Path.Combine(Path.GetTempPath(), "endpoints-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Work the page starts with Task.Run ends off the loop: look again (up to 5 s) until done holds.
        /// Returns every window opened meanwhile.
        /// </summary>
        private static List<string> Soon(Browser b, Func<bool> done)
        {
            var opened = new List<string>(b.NewWindows);
            // done is checked before each wait, so it may return at once. Otherwise it waits at
            // most 50 times 100 ms, calling Show so the page text and new windows are read again.
            // If done never holds, it returns after 5 s with whatever windows were collected.
            for (int i = 0; i < 50 && !done(); i++)
            {
                Thread.Sleep(100);
                b.Show();
                opened.AddRange(b.NewWindows);
            }
            return opened;
        }

        /// <summary>
        /// The code goes into the query part of the address, so it must be percent-escaped.
        /// </summary>
        private static string Esc(string code) => Uri.EscapeDataString(code);

        // ---- R2 endpoints ---------------------------------------------------------------------------------------------

        [Fact]
        public void EndpointsShowTheLicenceNoticeWhileCustomApiIsOff()
        {
            using var b = Browser.Start("#/admin/endpoints");
            Assert.Contains("Custom API is not included in your license", b.Text);
            Assert.DoesNotContain("Create an endpoint", b.Text);
        }

        [Fact]
        public void Job07_EndpointsAreGroupedByAccessAndFoundBySearch()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "alpha");
            CreateEndpoint(b, "beta", "Unrestricted");
            // alpha kept the default access and beta was made unrestricted, so each is listed
            // under its own group heading.
            Assert.Matches(@"Restricted to admin users\n\[\d+\] button: alpha", b.Text);
            Assert.Matches(@"Unrestricted\n\[\d+\] button: beta", b.Text);

            // Searching "BETA" still finds beta, so the filter ignores case.
            b.TypeInto("textbox:", "BETA");
            Assert.Contains("button: beta", b.Text);
            Assert.DoesNotContain("button: alpha", b.Text);
        }

        [Fact]
        public void Job08_CreatingAnEndpointStoresIt()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            var page = CreateEndpoint(b, "hello/world", "Restricted to logged users");
            // The create response names the run path, and the modal is gone.
            Assert.Contains("Endpoint created\nPOST to /api/endpoints/run/hello/world", page);
            Assert.DoesNotContain("New Endpoint", page);

            b.Go("#/admin/tasks");
            page = b.Go("#/admin/endpoints");
            // After a round trip through another page, the stored endpoint is grouped under
            // "Restricted to users".
            Assert.Matches(@"Restricted to users\n\[\d+\] button: hello/world", page);
        }

        [Fact]
        public void NewEndpointChecksPathAndCacheBeforeCreating()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            b.ClickOn("Create an endpoint");
            ClickLine(b, "button: Create");
            Assert.Contains("must not be blank", b.Text);

            // The textbox is found by the text it shows, so once typed into it is addressed by its
            // new value, such as "my path" and then "ok".
            b.TypeInto("textbox: (Endpoint Path)", "my path");
            Assert.Contains("cannot contain spaces", b.Text);

            b.TypeInto("textbox: my path", "ok");
            // The cache box starts at 0, and -1 fails the check on the page, so nothing is sent.
            b.TypeInto("textbox: 0", "-1");
            var page = ClickLine(b, "button: Create");
            Assert.Contains("Must be an integer, zero or bigger", page);
            Assert.DoesNotContain("Endpoint created", page);

            // what the server refuses comes back as the error toast, and the modal stays open
            b.TypeInto("textbox: ok", "a$b");
            b.TypeInto("textbox: -1", "0");
            page = ClickLine(b, "button: Create");
            Assert.Contains("Error creating endpoint\nThe endpoint path 'a$b' may only hold", page);
            Assert.Contains("New Endpoint", page);
        }

        [Fact]
        public void Job09_EditingTheCacheSavesTheEndpoint()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "hello");
            b.ClickOn("button: hello");
            // Save only appears once something in the editor has changed.
            Assert.DoesNotContain("button: Save", b.Text);

            b.TypeInto("textbox: 0", "30");
            var page = b.ClickOn("button: Save");
            Assert.Contains("Endpoint updated\nPOST to /api/cce/run/hello", page);

            // the editor stays open, so the page is loaded again to read the endpoint back
            using var again = Browser.Start("#/admin/endpoints", server);
            page = again.ClickOn("button: hello");
            Assert.Matches(@"Cache Results for\n\[\d+\] textbox: 30\n", page);
        }

        [Fact]
        public void Job10_TestingAnEndpointRunsItDownloadsTheResultAndTellsHowToCallIt()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "greet");
            b.ClickOn("button: greet");

            // Test runs the new endpoint, and its result is what Download then writes to a file.
            var page = b.ClickOn("button: Test");
            Assert.DoesNotContain("Failed", page);

            b.ClickOn("button: Download");
            Assert.Equal("hello world", File.ReadAllText(Assert.Single(b.NewDownloads)));

            page = b.ClickOn("button: How to use?");
            Assert.Contains("API.Endpoints.CallAsync<string>(\"greet\")", page);
            // The URL shown is the server address without its trailing slash, followed by the
            // token run path.
            Assert.Contains(server.Url.TrimEnd('/') + "/api/cce/token/run/greet", page);
        }

        [Fact]
        public void AFailingEndpointReportsTheFailureAndListsItsExceptions()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "first");
            b.ClickOn("Import endpoints from JSON");
            // The imported code has an unbalanced bracket, so the endpoint does not compile.
            b.Upload(b.Find("file:"), TempFile("broken.json", "[{\"EndpointPath\":\"broken\",\"Code\":\"return (1;\"}]"));
            b.ClickOn("button: Import Selected File");
            b.ClickOn("button: broken");

            var page = b.ClickOn("button: Test");
            Assert.Contains("Failed\nThe endpoint broken did not compile", page);
            Assert.Contains("Exceptions\nException: CompilationException", page);

            b.ClickOn("button: Download");
            // A failed run leaves nothing to download, and the failure stays on the page.
            Assert.Empty(b.NewDownloads);
            Assert.Contains("Failed", b.Text);

            page = b.ClickOn("button: View");
            Assert.Contains("at broken(line 1)", page);
        }

        [Fact]
        public void Job11_DeletingAnEndpointAsksFirst()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "gone");

            b.ClickOn("button: (trash)");
            // Answering No keeps the endpoint and shows no deletion toast.
            var page = b.ClickOn("button: No");
            Assert.Contains("button: gone", page);
            Assert.DoesNotContain("Endpoint deleted", page);

            b.ClickOn("button: (trash)");
            Assert.Contains("Confirm deleting endpoint gone?", b.Text);
            page = b.ClickOn("button: Delete");
            Assert.Contains("Endpoint deleted", page);
            Assert.DoesNotContain("button: gone", page);
            // With the only endpoint deleted, the page falls back to offering to create one.
            Assert.Contains("button: Create an endpoint", page);
        }

        [Fact]
        public void Job12_DownloadAllEndpointsSavesThemAsJson()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "one");
            CreateEndpoint(b, "two", "Unrestricted");

            b.ClickOn("Download all endpoints");
            var file = Assert.Single(b.NewDownloads);
            Assert.EndsWith("endpoints.json", file);
            var json = File.ReadAllText(file);
            Assert.Contains("\"EndpointPath\": \"one\"", json);
            Assert.Contains("\"EndpointPath\": \"two\"", json);
        }

        [Fact]
        public void Job13_ImportingEndpointsFromAJsonFileListsThem()
        {
            using var server = Harness.ServerWith("CustomAPI");
            using var b = Browser.Start("#/admin/endpoints", server);
            CreateEndpoint(b, "first");
            b.ClickOn("Import endpoints from JSON");
            Assert.Contains("button: Import Selected File (disabled)", b.Text);

            // The first entry allows unauthenticated access and the second is admin-only with code
            // that does not compile, so each lands in its access group and the second is marked as
            // a compilation error.
            b.Upload(b.Find("file:"), TempFile("endpoints.json",
                "[{\"EndpointPath\":\"open/data\",\"Code\":\"return \\\"x\\\";\",\"AllowUnauthenticatedAccess\":true}," +
                " {\"EndpointPath\":\"bad\",\"Code\":\"return (1;\",\"AdminOnly\":true}]"));
            var page = b.ClickOn("button: Import Selected File");
            Assert.Matches(@"Unrestricted\n\[\d+\] button: open/data", page);
            Assert.Matches(@"Restricted to admin users Compilation Error 🐞\n\[\d+\] button: bad", page);
        }

        // ---- R22 shell ------------------------------------------------------------------------------------------------

        [Fact]
        public void Job75_ASimpleQueryIsShownOnTheGraph()
        {
            using var b = Browser.Start("#/admin/shell");
            // The shell opens on the Code tab by default, with the query that View on Graph runs.
            Assert.Contains("option*: Code\n", b.Text);

            b.ClickOn("button: View on Graph");
            // The graph opens in a new window after the click returns, so Soon waits for it.
            // Exactly one window must open, at the graph route for the uid the query returns.
            var opened = Soon(b, () => b.NewWindows.Count > 0);
            Assert.Equal(b.Server.Url.TrimEnd('/') + "/#/graph?uids=AdminUser0000000000001", Assert.Single(opened));
        }

        [Fact]
        public void AQueryThatReturnsItsResultsAsTextIsShownOnTheGraph()
        {
            // The code returns its result as a JSON string, and the graph is still opened from the
            // uid found in it.
            using var b = Browser.Start("#/admin/shell?tab=query&code=" + Esc("return \"{\\\"R\\\":{\\\"N\\\":[{\\\"U\\\":\\\"AdminUser0000000000001\\\"}]}}\";"));
            b.ClickOn("button: View on Graph");
            var opened = Soon(b, () => b.NewWindows.Count > 0);
            Assert.EndsWith("/#/graph?uids=AdminUser0000000000001", Assert.Single(opened));
        }

        [Fact]
        public void AQueryThatDoesNotCompileIsReported()
        {
            using var b = Browser.Start("#/admin/shell?tab=query&code=" + Esc("return Run(q => q.StartAt(\"_User\").Emit(\"N\");"));
            var page = b.ClickOn("button: Run");
            Assert.Contains("Unable to execute query\nFailed to compile: ')' expected", page);
            // Ok closes the error dialog, so the check after View on Graph sees a new report.
            b.ClickOn("button: Ok");

            b.ClickOn("button: View on Graph");
            // No window may open while waiting for the same compile error to come back.
            Assert.Empty(Soon(b, () => b.Text.Contains("Unable to execute query")));
            Assert.Contains("Unable to execute query\nFailed to compile", b.Text);
        }

        [Fact]
        public void Job76_AdvancedCodeRunsAndCompileErrorsAreShown()
        {
            using var b = Browser.Start("#/admin/code?tab=code&code=" + Esc("return Q().StartAt(\"_User\").Emit(\"N\");"));
            // The advanced code page has no View on Graph.
            Assert.Contains("option*: Code (Advanced)", b.Text);
            Assert.DoesNotContain("View on Graph", b.Text);

            var page = b.ClickOn("button: Run");
            Assert.DoesNotContain("Code Execution Problem", page);

            b.Go("#/admin/code?tab=code&code=" + Esc("var a = 1;\nreturn (a;"));
            page = b.ClickOn("button: Run");
            Assert.Contains("Code Execution Problem\nFailed to compile: ')' expected", page);
            // The second line holds the unbalanced bracket, and the error names that line.
            Assert.Contains("on line 2", page);
        }

        [Fact]
        public void Job77_ResultsDownloadAndCodeFromHistoryIsReused()
        {
            using var b = Browser.Start("#/admin/shell");
            b.ClickOn("button: Download");
            // The default shell query's download holds a "Users" list.
            Assert.Contains("\"Users\": [", File.ReadAllText(Assert.Single(b.NewDownloads)));

            b.Go("#/admin/code?tab=code&code=" + Esc("return Q().StartAt(\"_User\").Emit(\"Admins\");"));
            b.ClickOn("button: Download");
            var json = File.ReadAllText(Assert.Single(b.NewDownloads));
            Assert.Contains("\"Admins\"", json);
            Assert.Contains("AdminUser0000000000001", json);

            b.Go("#/admin/code?tab=code&code=" + Esc("return \"second\";"));
            b.ClickOn("button: Run");
            var page = b.ClickOn("button: History");
            // History lists the newest run first, so the "second" code comes before the earlier
            // Q() query.
            Assert.Matches(@"Code History\n\[\d+\] button: \(Use this code\)\nreturn ""second"";\n\[\d+\] button: \(Use this code\)\nreturn Q\(\)", page);

            // Index 1 picks the older entry, and the download that follows must come from that
            // reused code.
            b.Click(Numbers(b, "button: (Use this code)")[1]);
            b.ClickOn("button: Download");
            Assert.Contains("\"Admins\"", File.ReadAllText(Assert.Single(b.NewDownloads)));
        }

        [Fact]
        public void TheShellOpensTheTabTheAccountCallsFor()
        {
            using var server = ServerStub.Server.Start();
            server.State.Change(s => s.User.Email = "dev@vendor.example");
            using var b = Browser.Start("#/admin/shell", server);
            // For this account the shell opens on the advanced tab instead of Code.
            Assert.Contains("option*: Code (Advanced)", b.Text);

            // An exact line match is needed because "option: Code (Advanced)" starts with the same
            // label.
            var page = ClickLine(b, "option: Code");
            Assert.Contains("option*: Code\n", page);
            Assert.Contains("button: View on Graph", page);
        }
    }
}
