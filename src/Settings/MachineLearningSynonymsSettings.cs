/*
 * Settings page under the "auto-synonyms" path that adds itself to the visible settings list and
 * shows the synonyms configuration component from DataHubActions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tesserae;
using static TNT.T;

namespace Mosaik.Settings
{
    class MachineLearningSynonymsSettings : ISettingsPage
    {
        public string Path => "auto-synonyms";
        public string Name => t("AI Synonyms");
        public string Title => Name;
        public string Description => t("Configure synonyms for search");
        public UIcons Icon => UIcons.WandMagicSparkles;

        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            // The page appends itself to the caller's list on each call, so calling twice adds it
            // twice.
            visibleSettings.Add(this);

            return Components.Data.DataHubActions.MachineLearningSynonymsConfig().AsTask();
        }

        internal class Config
        {
            public Language Language = default;
            public float Tolerance = 0.9f;
        }
    }
}
