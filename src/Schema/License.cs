namespace Mosaik.Schema
{
    /// <summary>The licence in force. Limits above int.MaxValue / 2 mean unlimited.</summary>
    public class LicenseInfo
    {
        public bool TrialLicense { get; set; }

        public string LicensedTo { get; set; }

        public string OnlineLicenseProvider { get; set; }

        public string OnlineLicenseManageUrl { get; set; }

        public int LimitUsers { get; set; }

        public int LimitStorage { get; set; }

        public int LimitDocuments { get; set; }

        public int LimitDataSources { get; set; }

        public FeatureFlags Features { get; set; } = new FeatureFlags();

        public static bool IsUnlimited(int limit) => limit > int.MaxValue / 2;
    }

    /// <summary>The licensed features. SSO is "All", "Cloud" or anything else for none.</summary>
    public class FeatureFlags
    {
        public string SSO { get; set; }

        public bool Auditing { get; set; }

        public bool CustomFrontEnd { get; set; }

        public bool CustomAPI { get; set; }

        public bool FileContentExtraction { get; set; }

        public bool Classification { get; set; }

        public bool Similarity { get; set; }

        public bool ExternalEmbeddings { get; set; }

        /// <summary>Whether the named feature is on (SSO counts when it is "All" or "Cloud"); an empty name is always on.</summary>
        public bool FeatureEnabled(string featureFlagName)
        {
            switch (featureFlagName)
            {
                case null:
                case "": return true;
                case nameof(SSO): return SSO == "All" || SSO == "Cloud";
                case nameof(Auditing): return Auditing;
                case nameof(CustomFrontEnd): return CustomFrontEnd;
                case nameof(CustomAPI): return CustomAPI;
                case nameof(FileContentExtraction): return FileContentExtraction;
                case nameof(Classification): return Classification;
                case nameof(Similarity): return Similarity;
                case nameof(ExternalEmbeddings): return ExternalEmbeddings;
                default: return false;
            }
        }
    }

    /// <summary>A licence token to apply.</summary>
    public class LicenseData
    {
        public string LicensedTo { get; set; }

        public string LicenseToken { get; set; }
    }

    /// <summary>What the workspace holds, against the licence limits. Storage is in GB.</summary>
    public class GraphCounters
    {
        public int Users { get; set; }

        public int Documents { get; set; }

        public int DataSources { get; set; }

        public float Storage { get; set; }

        public bool IsSubscriptionWorkspace { get; set; }
    }
}
