/*
 * Builds the file processing settings page once in the constructor from four sections produced by
 * PreferencesView, and renders by delegating to that page.
 */
using System;
using H5;
using H5.Core;
using Mosaik.API;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Tesserae.UI;

namespace Mosaik.Settings
{
  class FileIndexingView : IComponent
  {
    readonly IComponent _content;
    public FileIndexingView()
    {
        // Only the file types section is wrapped in Defer, because its content is produced
        // asynchronously.
        _content = UI.SettingsPage(
            UI.SettingArea(T.t("File Processing"), PreferencesView.CreateFileIndexingScheduleContent()),
            UI.SettingArea(T.t("File Types to Process"), Defer(async () => await PreferencesView.CreateFileTypesContent())),
            UI.SettingArea(T.t("Processing using AI"), PreferencesView.CreateFileAISettings()),
            UI.SettingArea(T.t("File Processing Queue"), PreferencesView.CreateFileExtractionQueueContent())
        );
    }

    public HTMLElement Render() => _content.Render();
  }
}
