using static H5.Core.dom;

namespace Mosaik
{
    /// <summary>The bridge to the desktop shell. In the web front end (App.IsDesktopApp is false) it uses the browser's own means.</summary>
    public static class ElectronBridge
    {
        /// <summary>Where hidden helper elements (download frames) go.</summary>
        public static HTMLElement Body => document.body;

        /// <summary>Opens the address in a new browser window.</summary>
        public static void OpenNewWindow(string url, bool external = false)
        {
            window.open(url);
        }

        /// <summary>The desktop shell routes link clicks inside embedded documents itself; the browser needs nothing.</summary>
        public static void CaptureLinkClicks(object embeddedDocument)
        {
        }
    }
}
