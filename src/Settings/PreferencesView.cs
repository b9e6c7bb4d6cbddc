using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components;
using Mosaik.FrontEnd.Helpers;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static Tesserae.UI;

namespace Mosaik.Settings
{
    /// <summary>
    /// The personal preferences page (#/preferences) and the four areas of the file indexing page.
    /// Each form is loaded from the server and saved back with its own Save button.
    /// </summary>
    static class PreferencesView
    {
        /// <summary>A file type the server can process, and whether it does.</summary>
        public sealed class FileTypeInfo
        {
            public string Extension { get; set; }
            public string Description { get; set; }
            public bool Enabled { get; set; }
        }

        /// <summary>A file waiting in, or going through, the extraction queue.</summary>
        public sealed class QueuedFile
        {
            public string FileName { get; set; }
            public string Status { get; set; }
            public DateTimeOffset Queued { get; set; }
        }

        /// <summary>The signed-in user's own preferences.</summary>
        public static IComponent CreateView(Parameters state)
        {
            return Mosaik.UI.SettingsPage(
                Mosaik.UI.SettingArea(T.t("Preferences"),
                    SettingsForm(() => REQ.New("user", "preferences").GetAsync<SettingsHolder>(),
                        s => REQ.New("user", "preferences").WithBody(s).PostAsync(),
                        T.t("Preferences saved"))));
        }

        /// <summary>Whether and when files are processed, and how large they may be.</summary>
        public static IComponent CreateFileIndexingScheduleContent()
        {
            return SettingsForm(() => REQ.New("files", "processing-settings").GetAsync<SettingsHolder>(),
                s => REQ.New("files", "processing-settings").WithBody(s).PostAsync(),
                T.t("File processing settings updated"));
        }

        /// <summary>One toggle per file type, saved as soon as it is switched.</summary>
        public static async Task<IComponent> CreateFileTypesContent()
        {
            var types = await REQ.New("files", "types").GetAsync<FileTypeInfo[]>();

            if (types.Length == 0)
                return TextBlock(T.t("No file types are known to the server.")).Secondary();

            var grid = VStack().WS();
            foreach (var type in types.OrderBy(t => t.Extension))
            {
                var toggle = Toggle(T.t("Process"), T.t("Skip")).Checked(type.Enabled);
                toggle.OnChange((tg, e) =>
                {
                    SetFileTypeAsync(type, tg.IsChecked, tg).FireAndForget();
                });
                grid.Add(Label(type.Extension + (string.IsNullOrWhiteSpace(type.Description) ? "" : " - " + type.Description))
                    .Inline().AutoWidth().SetContent(toggle));
            }
            return grid;
        }

        static async Task SetFileTypeAsync(FileTypeInfo type, bool enabled, Toggle toggle)
        {
            try
            {
                await REQ.New("files", "types", type.Extension).WithParameter("enabled", enabled ? "true" : "false").PostAsync();
                type.Enabled = enabled;
                Toast().Success(enabled ? T.t($"Files of type {type.Extension} will be processed") : T.t($"Files of type {type.Extension} will be skipped"));
            }
            catch (Exception e)
            {
                toggle.IsChecked = type.Enabled;
                Toast().Error(T.t("Failed to update file type"), e.Message);
            }
        }

        /// <summary>
        /// Settings for extracting file content with AI. The licence must include File Content
        /// Extraction; without it only the licence notice is shown.
        /// </summary>
        public static IComponent CreateFileAISettings()
        {
            if (!App.InterfaceSettings.Features.FeatureEnabled("FileContentExtraction"))
                return LicenseFeatureFlagCheckModal.LicenseCheckEmbedded("FileContentExtraction");

            return SettingsForm(() => REQ.New("files", "ai-settings").GetAsync<SettingsHolder>(),
                s => REQ.New("files", "ai-settings").WithBody(s).PostAsync(),
                T.t("AI processing settings updated"));
        }

        /// <summary>The files waiting to be processed, with a button to look again.</summary>
        public static IComponent CreateFileExtractionQueueContent()
        {
            IDefer queue = null;
            queue = Defer(async () =>
            {
                var files = await REQ.New("files", "queue").GetAsync<QueuedFile[]>();
                var stack = VStack().WS();
                if (files.Length == 0)
                {
                    stack.Add(TextBlock(T.t("The file processing queue is empty.")).Secondary());
                }
                else
                {
                    stack.Add(TextBlock(files.Length == 1 ? T.t("1 file in the queue") : T.t($"{files.Length} files in the queue")).SemiBold().PB(8));
                    foreach (var f in files.OrderBy(f => f.Queued))
                    {
                        stack.Add(HStack().WS().AlignItemsCenter().Children(
                            Icon(UIcons.File).PR(8),
                            TextBlock(f.FileName).Grow(1),
                            TextBlock(f.Status ?? "").Secondary().PR(8),
                            TextBlock(f.Queued.ToLocalTime().ToString("yyyy-MM-dd HH:mm")).XSmall().Secondary()));
                    }
                }
                stack.Add(Button(T.t("Refresh")).SetIcon(UIcons.Refresh).OnClick(() => queue.Refresh()).PT(8));
                return stack;
            });
            return queue.WS();
        }

        /// <summary>
        /// A settings form loaded with <paramref name="load"/>; Save is disabled while anything is
        /// invalid, sends the edited settings with <paramref name="save"/> and loads them again.
        /// </summary>
        internal static IComponent SettingsForm(Func<Task<SettingsHolder>> load, Func<SettingsHolder, Task> save, string savedMessage)
        {
            var settingsObs = new SettableObservable<SettingsHolder>(null);

            async Task LoadAsync()
            {
                settingsObs.Value = await load();
            }

            LoadAsync().FireAndForget();

            return Defer(settingsObs, settings =>
            {
                if (settings == null)
                    return Mosaik.UI.CenteredCardWithBackground(TextBlock(T.t("Loading..."))).AsTask();

                var validator = Validator();
                var btnSave = Button(T.t("Save")).SetIcon(UIcons.CloudUploadAlt).Primary();

                var form = VStack().WS().Children(
                    SettingsHolderEditor.Create(validator, settings),
                    Raw().H(10.px()),
                    btnSave);

                validator.OnValidation(validity => btnSave.Disabled(validity == ValidationState.Invalid));
                validator.Revalidate();

                btnSave.OnClickSpinWhile(async () =>
                {
                    if (!validator.IsValid)
                        return;
                    try
                    {
                        await save(settings);
                        Toast().Success(savedMessage);
                        await LoadAsync();
                    }
                    catch (Exception e)
                    {
                        Alert.Error(T.t("Failed to save settings"), e.Message);
                    }
                });

                return form.AsTask();
            }).WS();
        }
    }
}
