/*
 * Builds a settings page for downloading a JSON snapshot of the graph that is split into several
 * files. A deferred view asks the server for the file count and renders one button per file. Each
 * click requests a fresh token and loads the download URL in a hidden 1×1 iframe.
 */
using H5;
using Mosaik.FrontEnd.Desktop;
using Mosaik.Helpers;
using System.Linq;
using System.Threading.Tasks;
using TNT;
using Tesserae;

namespace Mosaik.Settings
{
    class DownloadGraphSettings : ISettingsPage
    {
        public string Path => "download-graph";

        public string Name => TNT.T.t("Download Graph");

        public string Title => Name;

        public string Description => TNT.T.t("Allows admin users to download a snapshot of the graph in JSON format");

        public UIcons Icon => UIcons.Download;

        public async Task<IComponent> CreateView(string path, System.Collections.Generic.List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);


            return UI.Defer(async () =>
            {
                var numberOfFilesStr = await REQ.New("dump", "json", "filescount").GetAsync();
                // The count arrives wrapped in double quotes, so those are stripped before
                // parsing; for example "3" becomes 3.
                var numberOfFiles = int.Parse(numberOfFilesStr.Trim('\"'));

                // Buttons are labelled from 1 but pass a zero-based id, so with 3 files the
                // buttons request ids 0, 1 and 2.
                return UI.VStack().Children(Enumerable.Range(1, numberOfFiles).Select(i =>
                                    UI.Button(TNT.T.t($"Download file {i}")).SetIcon("fal fa-download").OnClick(() => DownloadFile(i - 1, numberOfFiles).FireAndForget())
                                    ).ToArray());
            });
        }

        private async Task DownloadFile(int fileID, int fileCount)
        {
            var token = await REQ.New("dump", "token").GetAsync();
            var frame = UI.IFrame(UI._());
            ElectronBridge.Body.appendChild(frame);

            frame.width = "1";
            frame.height = "1";
            frame.frameBorder = "0";

            frame.src = REQ.New("dump", "json", "download", fileCount.ToString(), fileID.ToString(), token).GetURL();
        }
    }
}
