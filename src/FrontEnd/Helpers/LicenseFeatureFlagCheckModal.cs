using System;
using Mosaik.Components;
using Tesserae;
using static Tesserae.UI;
using TNT;
using static H5.Core.dom;

namespace Mosaik.FrontEnd.Helpers
{
    /// <summary>
    /// The notice shown where the licence lacks a feature. It only tells what is missing and where
    /// the licence can be seen; nothing in it can switch the feature on.
    /// </summary>
    public static class LicenseFeatureFlagCheckModal
    {
        /// <summary>
        /// The name of a feature flag as people read it, e.g. "CustomAPI" gives "Custom API".
        /// Unknown flags get a space before each capital letter.
        /// </summary>
        public static string DisplayFeatureFlagName(string featureFlagName)
        {
            switch (featureFlagName)
            {
                case null:
                case "": return T.t("this feature");
                case "SSO": return T.t("Single Sign-On");
                case "CustomAPI": return T.t("Custom API");
                case "CustomFrontEnd": return T.t("Custom Front-End");
                case "FileContentExtraction": return T.t("File Content Extraction");
                case "ExternalEmbeddings": return T.t("External Embeddings");
                case "Auditing": return T.t("Auditing");
                case "Similarity": return T.t("Similarity");
                case "Classification": return T.t("Classification");
                default: return T.t(Mosaik.Helpers.StringHelpers.InsertSpaceBeforeUpperCase(featureFlagName));
            }
        }

        /// <summary>
        /// A component telling that the licence does not include the feature. It is placed where
        /// the feature's page would be.
        /// </summary>
        public static IComponent LicenseCheckEmbedded(string featureFlagName)
        {
            var name = DisplayFeatureFlagName(featureFlagName);
            return Card(
                VStack().AlignItemsCenter().Children(
                    Icon(UIcons.Lock).PB(8),
                    TextBlock(T.t($"{name} is not included in your license")).SemiBold().PB(8),
                    TextBlock(T.t($"Your current license does not allow the use of {name}. Contact your administrator or your account manager to upgrade your license.")).TextCenter().PB(16),
                    Button(T.t("View Subscription")).SetIcon(UIcons.Key)
                        .OnClick(() => Router.Navigate("#/admin/settings/subscriptions"))
                )
            ).MaxWidth(600.px());
        }

        /// <summary>
        /// Shows the licence notice as a modal, where an action needs a feature that the licence
        /// does not include. Closing it leaves everything as it was.
        /// </summary>
        public static void ShowLicenseCheck(string featureFlagName)
        {
            var name = DisplayFeatureFlagName(featureFlagName);
            ShowNotice(T.t("License required"),
                TextBlock(T.t($"{name} is not included in your license")).SemiBold().PB(8),
                TextBlock(T.t($"Your current license does not allow the use of {name}. Contact your administrator or your account manager to upgrade your license.")).PB(16));
        }

        /// <summary>A modal with the notice's lines and a way to the subscription page.</summary>
        internal static void ShowNotice(string title, params IComponent[] lines)
        {
            Modal modal = null;
            modal = Modal(TextBlock(title).SemiBold())
                .Content(VStack().Children(lines.Append(
                    Button(T.t("View Subscription")).SetIcon(UIcons.Key)
                        .OnClick(() =>
                        {
                            modal.Hide();
                            Router.Navigate("#/admin/settings/subscriptions");
                        }))))
                .ShowCloseButton()
                .LightDismiss()
                .MinWidth(400.px());
            modal.Show();
        }
    }
}
