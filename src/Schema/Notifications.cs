/*
 * Data shapes for notifications. Notification holds what the author fills in, including who may
 * see it and when it expires. NotificationDetails holds a notification as it is displayed, with
 * its creation time and sender.
 */
using System;
using System.Collections.Generic;
using UID;

namespace Mosaik.Schema
{
    /// <summary>Who sees a notification.</summary>
    public enum NotificationAccess
    {
        Everyone,
        RestrictedToSelf,
        RestrictedToUsers,
        RestrictedToGroups,
    }

    /// <summary>A notification being written (the form's model).</summary>
    public class Notification
    {
        public string Title { get; set; }

        public string HtmlContent { get; set; }

        public string JsonContent { get; set; }

        /// <summary>
        /// A new notification is visible to everyone unless Access is changed.
        /// </summary>
        public NotificationAccess Access { get; set; } = NotificationAccess.Everyone;

        public DateTimeOffset? ExpiresAtUtc { get; set; }

        /// <summary>
        /// Both sets start empty rather than null, so members can be added without a null check.
        /// </summary>
        public HashSet<UID128> UsersToRestrictTo { get; set; } = new HashSet<UID128>();

        public HashSet<UID128> GroupsToRestrictTo { get; set; } = new HashSet<UID128>();
    }

    /// <summary>A notification as shown: title (message), HTML and JSON content, when and by whom it was sent.</summary>
    public class NotificationDetails
    {
        public string Message { get; set; }

        public string HtmlContent { get; set; }

        public string JsonContent { get; set; }

        public DateTimeOffset Created { get; set; }

        public UID128 SenderUID { get; set; }

        /// <summary>
        /// Leaves every property at its default, for code that sets the properties one by one.
        /// </summary>
        public NotificationDetails()
        {
        }

        public NotificationDetails(string message, string htmlContent, string jsonContent, DateTimeOffset created, UID128 senderUID)
        {
            Message = message;
            HtmlContent = htmlContent;
            JsonContent = jsonContent;
            Created = created;
            SenderUID = senderUID;
        }
    }
}
