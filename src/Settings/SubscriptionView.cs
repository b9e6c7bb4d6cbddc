/*
 * Builds the subscription settings panel: a summary of the current license and usage counters that
 * loads asynchronously, plus modals for importing or removing a license. CurrentSubscriptionView
 * fetches license information and graph counters, then combines Badge, UsageIndicator,
 * StorageIndicator and LicenseFeatures into one stack. Import goes through OpenLicenseModal. It
 * checks the typed license data against the server after a short pause and previews it with
 * RenderLicenseInfo before SaveLicense stores it. Removal goes through TryResetLicense. After a
 * successful save or reset, the router is forced to match the current route again.
 */
using Mosaik.FrontEnd.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Tesserae;

using static TNT.T;
using static Mosaik.Schema.Types;
using Mosaik.FrontEnd.Desktop;
using static Mosaik.UI;
using static Tesserae.UI;
using TNT;

namespace Mosaik.Settings
{
    class SubscriptionView : IComponent
    {
        /// <summary>
        /// Built once in the constructor; Render returns this same tree each time instead of
        /// building a new one.
        /// </summary>
        private readonly IComponent _content;

        public SubscriptionView() =>
            _content = CreateView();

        public H5.Core.dom.HTMLElement Render() =>
            _content.Render();

        private IComponent CreateView()
        {
            return
                SettingsPage(
                SettingArea(t("Subscription"), CurrentSubscriptionView()));
        }

        /// <summary>
        /// Pill-shaped label with an icon followed by text on a colored row. Render is called here
        /// only to reach the DOM element and round its corners, so the style is already in place
        /// when the caller renders the same component.
        /// </summary>
        private static IComponent Badge(string bgColor, string fgColor, string icon, string text, TextSize textSize = TextSize.Normal)
        {
            var ret =
                UI.HStack()
                .Background(bgColor)
                .AlignItemsCenter()
                .PT(4)
                .PB(4)
                .Children(
                    UI.Icon(FontAwesome.AppendStyle(icon), fgColor).PL(4).PR(8),
                    UI.TextBlock(text)
                    .SetTextSize(textSize)
                    .Foreground(fgColor)
                    .PR(10)
                );

            ret.Render().style.borderRadius = "16px";
            return ret;
        }

        private static IComponent UsageIndicator(string name, int value, int limit)
        {
            // The danger color starts once value reaches the limit, not only when it passes it:
            // value 5 with limit 5 is flagged.
            var progressBackground = value < limit ?
                "var(--tss-default-foreground-color)" :
                "var(--tss-danger-background-color)";

            var countText = $"{value:n0}/{limit:n0}";
            // Limits above half of int.MaxValue (1,073,741,823) count as no limit, the same
            // threshold RenderLicenseInfo uses. For example, limit 2,000,000,000 with 12 used
            // shows "12/Unlimited".
            if (limit > int.MaxValue / 2) countText = $"{value:n0}/{t("Unlimited")}";

            // The progress bar gets the raw value and limit and works out the ratio itself.
            var ret =
                UI.VStack()
                    .WS()
                    .Children(
                        UI.HStack()
                        .WS()
                        .JustifyContent(ItemJustify.Left)
                        .Children(
                            UI.TextBlock(name)
                            .Foreground(progressBackground),
                            UI.TextBlock(countText)),
                        UI.ProgressIndicator()
                        .WS()
                        .Progress(value, limit)
                        .H(16)
                        .Foreground(progressBackground)
                    );

            return ret;
        }

        /// <summary>
        /// Same layout as UsageIndicator, but for storage in GB: the used amount is fractional and
        /// shown with one decimal, while the limit is a whole number.
        /// </summary>
        private static IComponent StorageIndicator(string name, float value, int limit)
        {
            var progressBackground = value < limit ?
                "var(--tss-default-foreground-color)" :
                "var(--tss-danger-background-color)";

            var countText = $"{value:n1}/{limit:n0} GB";
            if (limit > float.MaxValue / 2) countText = $"{value:n1}/{t("Unlimited")} GB";

            // Unlike UsageIndicator, the bar gets a percentage computed here. For example, 2.5 GB
            // of a 10 GB limit gives 100*2.5/10 = 25.
            var ret =
                UI.VStack()
                    .WS()
                    .Children(
                        UI.HStack()
                        .WS()
                        .JustifyContent(ItemJustify.Left)
                        .Children(
                            UI.TextBlock(name)
                            .Foreground(progressBackground),
                            UI.TextBlock(countText)),
                        UI.ProgressIndicator()
                        .WS()
                        .Progress(100*value / limit)
                        .H(16)
                        .Foreground(progressBackground)
                    );

            return ret;
        }

        public static IComponent CurrentSubscriptionView()
        {
            // The deferred content appears only after both requests finish. They run one after the
            // other, license first, and the trailing S() stretches the deferred component.
            return UI.Defer(async () =>
            {
                var license = await API.License.GetLicenseInformation();
                var counters = await API.Graph.GetCounters();
                // A trial license shows "Unlicensed" whatever its LicensedTo value is.
                var licensedTo = license.TrialLicense ?
                    t("Unlicensed") : 
                    t($"Licensed to {license.LicensedTo}");

                IComponent manageBtn = null;
                // A license tied to an online provider is managed outside the app: the button
                // opens OnlineLicenseManageUrl in a new window through the Electron bridge.
                // Without a provider, the user imports a token through the modal instead.
                if (!string.IsNullOrEmpty(license.OnlineLicenseProvider))
                {
                    manageBtn =
                        UI.Button(t("Manage Subscription"))
                        .Color("var(--tss-default-background-color)", "var(--tss-primary-background-color)", "var(--tss-primary-background-color)", "var(--tss-primary-background-color)")
                        .NoWrap()
                        .SetIcon(UIcons.Badge)
                        .OnClick(() =>
                            ElectronBridge.OpenNewWindow(license.OnlineLicenseManageUrl, true));
                }
                else
                {
                    manageBtn =
                        UI.Button(t("Import License"))
                        .SetIcon(UIcons.FileSignature)
                        .OnClickSpinWhile(() => OpenLicenseModal());
                }

                IComponent removeBtn = null;
                // Only a non-trial license can be removed. Trial licenses get an empty component
                // so the button row still has two children.
                if (!license.TrialLicense)
                    removeBtn =
                        UI.Button(t("Remove License"))
                        .SetIcon(UIcons.FileCircleXmark, "var(--tss-danger-background-color)")
                        .OnClickSpinWhile(async () =>
                        {
                            // The route is matched again only when the user confirmed and the
                            // reset call completed.
                            if (await TryResetLicense())
                                Router.ForceMatchCurrent();
                        });
                else
                    removeBtn = UI.Empty();

                // Subscription workspaces show storage instead of the document and data source
                // counts, and hide the manage and remove buttons. The badge always reads Active.
                var ret =
                UI.VStack()
                .P(8)
                .S()
                .Children(
                    UI.HStack()
                    .WS()
                    .JustifyContent(ItemJustify.Left)
                    .Children(
                        UI.TextBlock(licensedTo).SemiBold(),
                        Badge("var(--tss-success-background-color)", "var(--tss-success-foreground-color)", "badge-check", t("Active"))),
                    UsageIndicator(t("Users"), counters.Users, license.LimitUsers).PT(24),
                    If(counters.IsSubscriptionWorkspace,
                        StorageIndicator(t("Storage"), counters.Storage, license.LimitStorage).PT(24)),
                    If(!counters.IsSubscriptionWorkspace,
                        UsageIndicator(t("Documents"), counters.Documents, license.LimitDocuments).PT(24)),
                    If(!counters.IsSubscriptionWorkspace,
                        UsageIndicator(t("Data Sources"), counters.DataSources, license.LimitDataSources).PT(24)),
                    LicenseFeatures(license.Features).PT(32),
                    If(!counters.IsSubscriptionWorkspace,
                        UI.HStack()
                        .AlignItemsCenter()
                        .JustifyContent(ItemJustify.Center)
                        .Children(
                            manageBtn,
                            removeBtn))
                );

                return ret;
            }).S();

        }

        /// <summary>
        /// Feature summary for display only: the checkboxes sit in a container with the
        /// disable-pointer-events class and are checked from the flags. SSO is a string, not a
        /// bool. The value "All" shows a checked box, and any other value is shown as text, the
        /// display name followed by ": " and the value.
        /// </summary>
        private static IComponent LicenseFeatures(FeatureFlags featureFlags)
        {
            return UI.Class(UI.VStack(), "disable-pointer-events").Children(
                    UI.TextBlock(t("Features")),
                    UI.Grid(1.fr(), 1.fr()).WS().Children(
                        UI.If(featureFlags.SSO == "All",
                            UI.CheckBox(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("SSO")).Checked(true),
                            UI.TextBlock(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("SSO") + ": " + featureFlags.SSO)),
                        UI.CheckBox(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("Auditing")).Checked(featureFlags.Auditing),
                        UI.CheckBox(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("CustomFrontEnd")).Checked(featureFlags.CustomFrontEnd),
                        UI.CheckBox(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("CustomAPI")).Checked(featureFlags.CustomAPI),
                        UI.CheckBox(LicenseFeatureFlagCheckModal.DisplayFeatureFlagName("FileContentExtraction")).Checked(featureFlags.FileContentExtraction))
                        );
        }

        /// <summary>
        /// License preview used inside the import modal, pairing each limit with the current
        /// counter. An empty LicensedTo shows a TRIAL MODE banner in place of the licensee, and a
        /// trial license adds a Developer Mode row.
        /// </summary>
        private static Stack RenderLicenseInfo(LicenseInfo license, GraphCounters counters)
        {
            // Same threshold as UsageIndicator: a limit above it prints "Unlimited" instead of
            // "used of limit".
            var unlimited = int.MaxValue / 2;
            var view = UI.Stack(Tesserae.Stack.Orientation.Vertical).WS().Children(
                UI.If(!string.IsNullOrEmpty(license.LicensedTo),
                    UI.Label(t("Licensed To"))
                            .Inline()
                            .AutoWidth()
                            .SetContent(
                                UI.TextBlock(license.LicensedTo)
                                .Primary().SemiBold()),
                    UI.TextBlock(t("TRIAL MODE"))
                            .TextCenter()
                            .SemiBold().Danger()).PB(16),
                UI.If(license.TrialLicense,
                    UI.Label(t("Developer Mode"))
                            .Inline()
                            .AutoWidth()
                            .SetContent(
                                UI.TextBlock(t("Yes"))
                                .Primary().SemiBold()),
                    UI.Raw()),
                UI.Label(t("Documents"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(
                        UI.TextBlock(license.LimitDocuments > unlimited ? 
                                t("Unlimited") : $"{counters.Documents:n0} of {license.LimitDocuments:n0}")
                        .Primary().SemiBold()),
                UI.Label(t("Users"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(
                        UI.TextBlock(license.LimitUsers > unlimited ? 
                                t("Unlimited") : $"{counters.Users:n0} of {license.LimitUsers:n0}")
                        .Primary().SemiBold()),
                UI.Label(t("Data Sources"))
                    .Inline()
                    .AutoWidth()
                    .SetContent(
                        UI.TextBlock(license.LimitDataSources > unlimited ? 
                            t("Unlimited") : $"{counters.DataSources:n0} of {license.LimitDataSources:n0}")
                        .Primary().SemiBold())
            );

            return view;

        }

        private static async Task OpenLicenseModal()
        {
            // Handle of the pending check timer, shared with CheckValidationState so each new
            // validation cancels the previous scheduled check.
            double checkTimeout = 0;

            // Holds the last license returned by CheckLicense, or null when the check failed or
            // has not run yet. The Defer in the modal re-renders from it.
            var licenseObs = new SettableObservable<LicenseInfo>(null);
            // Counters are read once when the modal opens and reused for every preview.
            var counters = await API.Graph.GetCounters();

            var md =
                UI.Modal(
                    UI.TextBlock(t("Import Existing License")).Primary().SemiBold()
                ).LightDismiss().ShowCloseButton().W(800);

            var validator =
                UI.Validator();

            // Both inputs are required and share one validator, which gates Save and triggers the
            // live license check.
            var licensedTo =
                UI.TextBox("")
                .Required()
                .Validation(Validation.NotEmpty, validator)
                .SetPlaceholder(t("Enter the [Licensed To] value provided to you."));

            var licenseToken =
                UI.TextArea("")
                .Required()
                .Validation(Validation.NotEmpty, validator)
                .SetPlaceholder(t("Enter the [License Token] provided to you. License tokens are bound to a licensee, and will only work with the correct [Licensed To] value."))
                .H(200.px());

            var saveBtn =
                UI.Button(t("Save"))
                .Primary()
                .SetIcon(UIcons.FloppyDisk)
                .OnClick((_, __) =>
                {
                    // Save does nothing until both fields pass NotEmpty. The save then runs
                    // detached: the modal closes and the route is matched again only when
                    // SaveLicense returns true. On failure the modal stays open, and the error
                    // toast from SaveLicense is the only feedback.
                    if (!validator.IsValid) return;
                    SaveLicense(licensedTo.Text, licenseToken.Text)
                        .ContinueWith(t =>
                        {
                            if (t.Result)
                            {
                                md.Hide();
                                Router.ForceMatchCurrent();
                            }
                        })
                        .FireAndForget();
                });

            // Each validation pass, whether valid or not, schedules a license check.
            validator.OnValidation(isValid => CheckValidationState());

            md.Content(
               UI.Stack(Tesserae.Stack.Orientation.Vertical).S().Children(
                    UI.HorizontalSeparator(UI.TextBlock(t("Enter license data")).SemiBold()),

                    UI.Label(t("Licensed To"))
                        .SetContent(licensedTo),

                    UI.Label(t("License")),
                    licenseToken,

                    UI.HorizontalSeparator(UI.TextBlock(t("License information")).SemiBold()),

                    UI.Defer(licenseObs,
                        async license =>
                        {
                            if (license != null)
                                return RenderLicenseInfo(license, counters);

                            return UI.TextBlock(t("Enter your license data above. If the license is valid, the license information will show here. Click on Save to persist it on the system."))
                                .XSmall()
                                .Secondary();
                        }).WS().PT(16)
                )
                );
            md.SetFooter(saveBtn);
            md.Show();

            // The method ends here. CheckValidationState below is a local function, reached only
            // through the validator callback, and it captures the modal's inputs, timer handle and
            // observable.
            return;

            void CheckValidationState()
            {
                // Debounce: cancel any pending check and start a new 400 ms timer, so typing sends
                // one CheckLicense call only after the user pauses for 400 ms.
                H5.Core.dom.window.clearTimeout(checkTimeout);
                checkTimeout = H5.Core.dom.window.setTimeout((_) =>
                {
                    var t = API.License.CheckLicense(new LicenseData
                    {
                        LicensedTo = licensedTo.Text,
                        LicenseToken = licenseToken.Text
                    });
                    t.ContinueWith(t =>
                    {
                        // A failed check clears the preview and disables Save. A successful one
                        // shows the returned license and enables Save.
                        if (t.IsFaulted)
                        {
                            licenseObs.Value = null;
                            saveBtn.IsEnabled = false;
                        }
                        else
                        {
                            licenseObs.Value = t.Result;
                            saveBtn.IsEnabled = true;
                        }
                    })
                    .FireAndForget();

                }, 400);
            }
        }

        /// <summary>
        /// Stores the license on the server and reports the outcome both as a toast and as the
        /// return value. Any exception from SetLicense becomes an "Invalid license" toast showing
        /// its message, and the method returns false.
        /// </summary>
        public static async Task<bool> SaveLicense(string licensedTo, string licenseToken)
        {
            try
            {
                await API.License.SetLicense(new LicenseData
                {
                    LicensedTo = licensedTo,
                    LicenseToken = licenseToken
                });

                UI.Toast().Success(t("License information applied successfully"));

                return true;
            }
            catch (Exception E)
            {
                UI.Toast().Error(t("Invalid license"), E.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks for confirmation first. Only the Ok response calls ResetLicense, and true means the
        /// reset finished, so callers can refresh the view.
        /// </summary>
        public static async Task<bool> TryResetLicense()
        {
            var response = await
                UI.Dialog(t("Are you sure you want to remove the license information and go back to the free license? This operation cannot be undone."), true)
                 .OkCancelAsync(ok =>
                    ok.Danger().SetText("DELETE LICENSE").SetIcon(UIcons.FileCircleXmark));

            if (response == Tesserae.Dialog.Response.Ok)
            {
                await API.License.ResetLicense();
                UI.Toast().Success(t("License removed successfully"));
                return true;
            }
            return false;
        }


    }
}
