using System;
using Mosaik.Components;
using Tesserae;
using static Tesserae.UI;
using TNT;

namespace Mosaik
{
    /// <summary>
    /// The notice shown where a licence limit is reached. It only tells the limit and where the
    /// licence can be seen; nothing in it raises the limit.
    /// </summary>
    public static class LicenseFeatureLimitCheckModal
    {
        /// <summary>
        /// Shown when a new data source would go beyond the number of data sources the licence
        /// allows.
        /// </summary>
        public static void ShowDataSourcesLimitReached()
        {
            var limitText = TextBlock(T.t("Your license does not allow more data sources.")).PB(16);

            FrontEnd.Helpers.LicenseFeatureFlagCheckModal.ShowNotice(T.t("Data sources limit reached"),
                limitText,
                TextBlock(T.t("Remove a data source you no longer need, or contact your administrator or your account manager to upgrade your license.")).PB(16));

            ShowLimitAsync(limitText).FireAndForget();
        }

        static async System.Threading.Tasks.Task ShowLimitAsync(TextBlock limitText)
        {
            var license = await API.License.GetLicenseInformation();
            limitText.Text = T.t($"Your license allows up to {license.LimitDataSources} data sources, and this limit has been reached.");
        }
    }
}
