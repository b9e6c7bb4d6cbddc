using BrowserStub;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Acts on the printed page by label, as a person reading it would.</summary>
    internal static class Harness
    {
        /// <summary>Clicks the first numbered element whose line contains the text, e.g. "button: Save".</summary>
        public static string ClickOn(this Browser browser, string text) => browser.Click(browser.Find(text));

        /// <summary>Types into the first numbered element whose line contains the text, e.g. "textbox: (Name)".</summary>
        public static string TypeInto(this Browser browser, string text, string value) => browser.Type(browser.Find(text), value);
    }
}
