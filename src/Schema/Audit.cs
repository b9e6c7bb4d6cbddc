using System;
using UID;

namespace Mosaik.Schema
{
    /// <summary>What the audit log can record; only the first four are logged so far.</summary>
    public enum AuditType
    {
        DirectlyAccessed,
        SearchedAndFound,
        FileOpened,
        DataDownloaded,
        AssociationAdded,
        AssociationRemoved,
        NodeEdited,
        UserCreated,
        UserChangedPassword,
        GroupCreated,
        GroupUpdated,
        UserChangedGroup,
        GroupDeleted,
    }

    /// <summary>How long audit entries are kept.</summary>
    public enum AuditLogRetention
    {
        Never,
        OneWeek,
        OneMonth,
        ThreeMonths,
        SixMonths,
        OneYear,
        TwoYears,
        Forever,
    }

    public class AuditLogRetentionResponse
    {
        public AuditLogRetention AuditLogRetention { get; set; }
    }

    /// <summary>One audit log entry: who (UserUID) did what (Type) to which node (TargetUID), when.</summary>
    public class AuditActivity
    {
        public AuditType Type { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public UID128 UserUID { get; set; }

        public UID128 TargetUID { get; set; }

        public string Details { get; set; }
    }
}
