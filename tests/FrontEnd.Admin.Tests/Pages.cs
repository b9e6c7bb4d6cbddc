/*
 * Two smoke tests that start a stub browser at an admin hash route and check the rendered text and
 * the browser's new errors. The assembly attribute below turns off parallel runs, so test classes
 * in this assembly run one at a time.
 */
using BrowserStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontEnd.Admin.Tests
{
    public class Pages
    {
        [Fact]
        public void IndexesPageOpensFromTheStart()
        {
            // A fresh browser opened directly on the indexes route must already show the heading
            // and the create button, with no errors.
            using var browser = Browser.Start("#/admin/settings/indexes");
            Assert.Contains("Indexes", browser.Text);
            Assert.Contains("button: (Create a new index)", browser.Text);
            Assert.Empty(browser.NewErrors);
        }

        [Fact]
        public void EveryRouteOfTheRouteTableOpens()
        {
            // One browser walks every route in turn, so each page is reached by navigating from
            // the previous one rather than by a fresh start.
            using var browser = Browser.Start("#/admin/data/nodes?schema=Person");
            var routes = new[]
            {
                "#/admin/tasks", "#/admin/endpoints", "#/admin/custom-indexes", "#/admin/settings/subscriptions",
                "#/admin/settings/interface", "#/admin/settings/indexes", "#/admin/settings/file-indexing",
                "#/admin/settings/network", "#/admin/settings/backup", "#/admin/settings/tokens", "#/admin/search?show=synonyms",
                "#/admin/settings/nlp?show=pipelines", "#/admin/monitoring", "#/admin/workspace-integrations",
                "#/admin/ai-integrations", "#/admin/api-integrations", "#/admin/allowed-apps", "#/admin/initial-setup", "#/oobe",
                "#/admin/obsolete", "#/preferences", "#/admin/shell", "#/admin/code?tab=code", "#/admin/sso", "#/admin/audit",
                "#/admin/languages", "#/admin/access-control", "#/admin/data", "#/data", "#/admin/data/nodes?schema=Person",
                "#/data/nodes?schema=Person", "#/admin/logs", "#/data/import/csv/nodes", "#/data/import/csv/edges",
                "#/edit/AdminUser0000000000001",
            };
            foreach (var route in routes)
            {
                var page = browser.Go(route);
                Assert.DoesNotContain("Page not found", page);
                // A page of three lines or fewer counts as blank, and the message names the route.
                Assert.True(page.Split('\n').Length > 3, route + " shows nothing");
                // Checked after every route, so a failure names the route that raised the errors
                // and lists them joined by semicolons.
                Assert.True(browser.NewErrors.Count == 0, route + ": " + string.Join("; ", browser.NewErrors));
            }
        }
    }
}
