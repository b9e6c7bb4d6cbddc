using System;
using System.Collections.Generic;
using System.Reflection;
using Mosaik.Schema;

namespace Mosaik
{
    /// <summary>
    /// The type of <see cref="App.InterfaceSettings"/>, as the server sends it (GET api/ui/settings).
    /// </summary>
    public sealed class InterfaceSettings
    {
        public string AppName { get; set; }

        public InterfaceFeatures Features { get; set; } = new InterfaceFeatures();

        public string[] AvailableSources { get; set; } = Array.Empty<string>();

        public Dictionary<string, SourceDisplaySetting> WorkspaceSourcesDisplaySettings { get; set; }

        public bool HasIssues { get; set; }

        public bool HasTickets { get; set; }
    }

    /// <summary>The licence feature flags the pages check (all off for a trial licence).</summary>
    public sealed class InterfaceFeatures
    {
        public bool CustomAPI { get; set; }

        public bool CustomFrontEnd { get; set; }

        public bool Classification { get; set; }

        public bool Similarity { get; set; }

        public bool ExternalEmbeddings { get; set; }

        public bool Auditing { get; set; }

        public bool FileContentExtraction { get; set; }

        /// <summary>"None", "Cloud" or "All".</summary>
        public string SSO { get; set; } = "None";

        /// <summary>True when the flag of that name is on; a setting that names no flag is not gated.</summary>
        public bool FeatureEnabled(string featureFlagName)
        {
            if (string.IsNullOrWhiteSpace(featureFlagName))
            {
                return true;
            }

            var property = typeof(InterfaceFeatures).GetProperty(featureFlagName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (property is null)
            {
                return false;
            }

            var value = property.GetValue(this);

            return value switch
            {
                bool b => b,
                string s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "None", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
    }
}
