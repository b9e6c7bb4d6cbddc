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
            using var browser = Browser.Start("#/admin/settings/indexes");
            Assert.Contains("Indexes", browser.Text);
            Assert.Contains("button: (Create a new index)", browser.Text);
            Assert.Empty(browser.NewErrors);
        }
    }
}
