using System;
using Mosaik.Schema;
using Tesserae;
using static Tesserae.UI;
using TNT;
using static H5.Core.dom;

namespace Mosaik.Helpers
{
    /// <summary>
    /// Renders a notification as people see it: its title, its HTML message and when it was sent.
    /// </summary>
    public static class NotificationsView
    {
        /// <summary>The notification as it will look once sent, shown beside the editor.</summary>
        public static IComponent RenderNotificationForPreview(NotificationDetails notification)
        {
            return Card(RenderContent(notification)).WS();
        }

        /// <summary>One row of the list of active notifications.</summary>
        public static IComponent RenderNotificationForReviewList(NotificationDetails notification)
        {
            return Card(RenderContent(notification)).Compact().WS();
        }

        static Stack RenderContent(NotificationDetails notification)
        {
            var html = document.createElement("div");
            html.innerHTML = notification.HtmlContent ?? "";

            return VStack().WS().Children(
                HStack().WS().AlignItemsCenter().Children(
                    Icon(UIcons.Broadcast).PR(8),
                    TextBlock(string.IsNullOrWhiteSpace(notification.Message) ? T.t("Untitled") : notification.Message).SemiBold().Grow(1),
                    TextBlock(notification.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm")).XSmall().Secondary()),
                Raw(html).PT(8));
        }
    }
}
