/*
 * Builds the admin modals that configure single sign-on through SAML2, Google, Okta, Auth0 and
 * Microsoft. Each provider method opens a modal whose form is built inside a deferred block: the
 * block first awaits the current server configuration, then fills text boxes from it. On Save the
 * form sends the box values back, shows a toast, runs the caller's refresh callback and hides the
 * modal. In the OAuth-style forms a shared Validator gates Save, and the dependent fields are
 * required only when the provider's first field is non-blank. SAML2 instead has certificate upload
 * and removal as separate actions placed outside the deferred form.
 */
using Mosaik.API;
using Mosaik.Components;
using System;
using System.Threading.Tasks;
using Tesserae;
using TNT;

namespace Mosaik.Views
{
    /// <summary>
    /// Every member is static and no state is kept between calls, so each call builds a fresh modal
    /// with fresh controls.
    /// </summary>
    internal class SsoSettings
    {

        /// <summary>
        /// Hands the fixed feature key "SSO" to the shared license check modal; nothing else
        /// happens here.
        /// </summary>
        public static void CreateMissingFeature()
        {
            Mosaik.FrontEnd.Helpers.LicenseFeatureFlagCheckModal.ShowLicenseCheck("SSO");
        }

        /// <summary>
        /// The refresh callback runs only after the three SAML text fields are saved, not after a
        /// certificate upload or removal.
        /// </summary>
        public static void CreateSaml2Settings(Action refresh)
        {
            // LightDismiss and the close button both let the user leave without saving, in which
            // case neither the server call nor refresh runs.
            var md = UI.Modal(UI.TextBlock(T.t("SAML2 Single Sign On Settings")).SemiBold()).LightDismiss().ShowCloseButton();
            // The deferred block renders its stack only once GetConfiguration completes; the
            // certificate controls after it sit outside the block and are shown at once.
            md.Content(UI.VStack().W(500).Children(
                UI.Defer(async () =>
                {
                    var conf = await API.SAML.GetConfiguration();
                    return UI.VStack().WS().Children(
                        UI.Label(T.t("Provider ID")).PT(16).SetContent(UI.TextBox(conf.Provider).Var(out var provID)),
                        UI.Label(T.t("Application ID")).PT(16).SetContent(UI.TextBox(conf.Application).Var(out var appID)),
                        UI.Label(T.t("Endpoint")).PT(16).SetContent(UI.TextBox(conf.Endpoint).Var(out var endpoint)),
                        UI.Button(T.t("Save")).OnClickSpinWhile(async () =>
                        {
                            // No Validator is attached to the SAML fields, so all three values are
                            // sent exactly as typed, blanks included.
                            await API.SAML.Configure(provID.Text, appID.Text, endpoint.Text);
                            UI.Toast().Success(T.t("SAML configuration saved"));
                            // refresh runs before Hide, so the caller's view is refreshed while
                            // this modal is still open; if Configure throws, neither line runs.
                            refresh();
                            md.Hide();
                        }).Primary()
                    );
                }),
                UI.Label(T.t("SAML2 Certificate")).PT(16).SetContent(UI.FileSelector().OnFileSelected((fs, file) => SaveCertificate(file).FireAndForget())),
                UI.Label(T.t("Remove SAML2 Certificate")).PT(16).SetContent(UI.Button("").SetIcon(UIcons.Trash, "", TextSize.Small, UIconsWeight.Regular, false).Danger().OnClickSpinWhile(async () => await RemoveCertificate())))
            );
            // Show is called right away, so the modal appears while the deferred configuration
            // load may still be pending.
            md.Show();
        }

        public static void CreateGoogleSettings(Action refresh)
        {
            var md = UI.Modal(UI.TextBlock(T.t("Google Single Sign On Settings")).SemiBold()).LightDismiss().ShowCloseButton();
            md.Content(UI.VStack().W(500).Children(
                UI.Defer(async () =>
                {
                    var conf = await GoogleLogin.GetConfiguration();
                    // This validator collects only the rule that GetClientSecretInput attaches to
                    // the secret box, because the client ID and domain boxes have no Validation.
                    var validator = new Validator();

                    return UI.VStack().WS().Children(
                        UI.Label(T.t("Client ID")).PT(16).SetContent(UI.TextBox(conf.ClientID).Var(out var clientID)),
                        UI.TextBlock(T.t("Clear the Client ID value and click 'Save' to disable Google login")).Secondary().PL(4).PR(4),

                        GetClientSecretInput(clientID, T.t("Client ID"), conf.ServerHasClientSecret, validator, out var clientSecret),

                        UI.Label(T.t("Domain for accounts (optional)")).PT(16).SetContent(UI.TextBox(conf.RestrictToEmailDomain).Var(out var restrictToEmailDomain)),
                        UI.TextBlock(T.t("Setting a domain means that, for Users with multiple Google accounts, only accounts will be offered to select from that relate to the organisation that owns the application - this will avoid the login rejection that would be caused by selecting a User account from another domain / organisation")).Secondary().PL(4).PR(4).PaddingBottom(24.px()),

                        UI.Button(T.t("Save")).OnClickSpinWhile(async () =>
                        {
                            // If the validator fails, the click only ends the spinner: nothing is
                            // sent and the modal stays open so the error stays visible.
                            if (validator.IsValid)
                            {
                                await GoogleLogin.Configure(clientID.Text, clientSecret.Text, restrictToEmailDomain.Text);
                                UI.Toast().Success(T.t("Google Login configuration saved"));

                                // A blank client ID is the disable case, so the secret box (text
                                // and placeholder) and the domain box are cleared after saving.
                                if (string.IsNullOrWhiteSpace(clientID.Text))
                                {
                                    clientSecret.SetPlaceholder("");
                                    clientSecret.Text = "";

                                    restrictToEmailDomain.Text = "";
                                }

                                refresh();
                                md.Hide();
                            }
                        }).Primary().Var(out var saveBtn)
                    );
                })));
            md.Show();
        }

        public static void CreateOktaSettings(Action refresh)
        {
            var md = UI.Modal(UI.TextBlock(T.t("Okta Single Sign On Settings")).SemiBold()).LightDismiss().ShowCloseButton();
            md.Content(UI.VStack().W(500).Children(
                UI.Defer(async () =>
                {
                    var conf = await OktaLogin.GetConfiguration();
                    // Both dependent rules below pass when Domain is blank or the field itself is
                    // non-blank; for example, Domain "x" with an empty Client ID returns the error
                    // text and makes the validator invalid.
                    var validator = new Validator();

                    return UI.VStack().WS().Children(
                        UI.Label(T.t("Domain")).PT(16).SetContent(UI.TextBox(conf.Domain).Var(out var domain)),
                        UI.TextBlock(T.t("Clear the Domain value and click 'Save' to disable Okta login")).Secondary().PL(4).PR(4),
                        UI.Label(T.t("Authorization Server Name")).PT(16).SetContent(UI.TextBox(conf.AuthorizationServerName).Validation(tb => string.IsNullOrWhiteSpace(domain.Text) || !string.IsNullOrWhiteSpace(tb.Text) ? null : T.t("This must be specified if there is a Domain specified"), validator).Var(out var authServerName)),
                        UI.Label(T.t("Client ID")).PT(16).SetContent(UI.TextBox(conf.ClientID).Validation(tb => string.IsNullOrWhiteSpace(domain.Text) || !string.IsNullOrWhiteSpace(tb.Text) ? null : T.t("This must be specified if there is a Domain specified"), validator).Var(out var clientID)),
                        GetClientSecretInput(domain, T.t("Domain"), conf.ServerHasClientSecret, validator, out var clientSecret),

                        UI.Button(T.t("Save")).OnClickSpinWhile(async () =>
                        {
                            // Save only goes ahead when all three rules pass: Authorization Server
                            // Name, Client ID and Client Secret.
                            if (validator.IsValid)
                            {
                                await API.OktaLogin.Configure(domain.Text, authServerName.Text, clientID.Text, clientSecret.Text);
                                UI.Toast().Success(T.t("Okta Login configuration saved"));

                                // A blank Domain disables Okta, so the dependent boxes are
                                // cleared, and the secret placeholder is reset along with them.
                                if (string.IsNullOrWhiteSpace(domain.Text))
                                {
                                    authServerName.Text = "";
                                    clientID.Text = "";
                                    clientSecret.SetPlaceholder("");
                                    clientSecret.Text = "";
                                }

                                refresh();
                                md.Hide();
                            }
                        }).Primary().Var(out var saveBtn)
                    );
                })));
            md.Show();
        }

        public static void CreateAuth0Settings(Action refresh)
        {
            var md = UI.Modal(UI.TextBlock(T.t("Auth0 Single Sign On Settings")).SemiBold()).LightDismiss().ShowCloseButton();
            md.Content(UI.VStack().W(500).Children(
                UI.Defer(async () =>
                {
                    var conf = await Auth0Login.GetConfiguration();
                    // Same pattern as the Okta form: Authorization Server Name and Client ID are
                    // required only while Domain is non-blank, and the secret rule comes from
                    // GetClientSecretInput.
                    var validator = new Validator();

                    return UI.VStack().WS().Children(
                        UI.Label(T.t("Domain")).PT(16).SetContent(UI.TextBox(conf.Domain).Var(out var domain)),
                        UI.TextBlock(T.t("Clear the Domain value and click 'Save' to disable Auth0 login")).Secondary().PL(4).PR(4),
                        UI.Label(T.t("Authorization Server Name")).PT(16).SetContent(UI.TextBox(conf.AuthorizationServerName).Validation(tb => string.IsNullOrWhiteSpace(domain.Text) || !string.IsNullOrWhiteSpace(tb.Text) ? null : T.t("This must be specified if there is a Domain specified"), validator).Var(out var authServerName)),
                        UI.Label(T.t("Client ID")).PT(16).SetContent(UI.TextBox(conf.ClientID).Validation(tb => string.IsNullOrWhiteSpace(domain.Text) || !string.IsNullOrWhiteSpace(tb.Text) ? null : T.t("This must be specified if there is a Domain specified"), validator).Var(out var clientID)),
                        GetClientSecretInput(domain, T.t("Domain"), conf.ServerHasClientSecret, validator, out var clientSecret),

                        UI.Button(T.t("Save")).OnClickSpinWhile(async () =>
                        {
                            if (validator.IsValid)
                            {
                                await API.Auth0Login.Configure(domain.Text, authServerName.Text, clientID.Text, clientSecret.Text);
                                UI.Toast().Success(T.t("Auth0 Login configuration saved"));

                                // When Domain is blank the saved state is "Auth0 off", so the
                                // authorization server, client ID and secret boxes are emptied.
                                if (string.IsNullOrWhiteSpace(domain.Text))
                                {
                                    authServerName.Text = "";
                                    clientID.Text = "";
                                    clientSecret.SetPlaceholder("");
                                    clientSecret.Text = "";
                                }

                                refresh();
                                md.Hide();
                            }
                        }).Primary().Var(out var saveBtn)
                    );
                })));
            md.Show();
        }

        public static void CreateMicrosoftSettings(Action refresh)
        {
            var md = UI.Modal(UI.TextBlock(T.t("Microsoft Single Sign On Settings")).SemiBold()).LightDismiss().ShowCloseButton();
            md.Content(UI.VStack().W(500).Children(
                UI.Defer(async () =>
                {
                    var conf = await MicrosoftLogin.GetConfiguration();
                    // Tenant ID here plays the part that Domain plays in the Okta and Auth0 forms:
                    // it is the field whose blankness switches the other rules off.
                    var validator = new Validator();

                    return UI.VStack().WS().Children(
                        UI.Label(T.t("Tenant ID")).PT(16).SetContent(UI.TextBox(conf.TenantID).Var(out var tenantID)),
                        UI.TextBlock(T.t("Clear the Tenant ID value and click 'Save' to disable Microsoft login")).Secondary().PL(4).PR(4),
                        UI.Label(T.t("Client ID")).PT(16).SetContent(UI.TextBox(conf.ClientID).Validation(tb => string.IsNullOrWhiteSpace(tenantID.Text) || !string.IsNullOrWhiteSpace(tb.Text) ? null : T.t("This must be specified if there is a Domain specified"), validator).Var(out var clientID)),
                        GetClientSecretInput(tenantID, T.t("Tenant ID"), conf.ServerHasClientSecret, validator, out var clientSecret),

                        UI.Button(T.t("Save")).OnClickSpinWhile(async () =>
                        {
                            if (validator.IsValid)
                            {
                                await MicrosoftLogin.Configure(tenantID.Text, clientID.Text, clientSecret.Text);
                                UI.Toast().Success(T.t("Microsoft Login configuration saved"));

                                // Clearing Tenant ID is the disable case, so the client ID and
                                // secret boxes are emptied after the save completes.
                                if (string.IsNullOrWhiteSpace(tenantID.Text))
                                {
                                    clientID.Text = "";
                                    clientSecret.SetPlaceholder("");
                                    clientSecret.Text = "";
                                }

                                refresh();
                                md.Hide();
                            }
                        }).Primary().Var(out var saveBtn)
                    );
                })));
            md.Show();
        }

        /// <summary>
        /// Started through FireAndForget from the file selector, so the selector does not wait for
        /// it; the success alert appears only after the upload completes.
        /// </summary>
        private static async Task SaveCertificate(H5.Core.dom.File file)
        {
            await API.SAML.UploadCertificate(file);
            Alert.Success("SAML2", T.t("SSO certificate updated on the server. We recomend you test this on a private tab, another browser or computer before logging out, so you can still correct any mistakes."));
        }

        /// <summary>
        /// Removal runs only on an explicit confirmation and does not call the settings refresh
        /// callback.
        /// </summary>
        private static async Task RemoveCertificate()
        {
            // The OK button of the confirmation dialog is restyled as a red "Remove" button with a
            // trash icon; its Cancel button keeps the default look.
            var resp = await UI.Dialog(T.t("Remove SAML2 certificate? \n\nThis cannot be undone!"), true).OkCancelAsync(btn => btn.SetText(T.t("Remove")).Danger().SetIcon(UIcons.Trash, "", TextSize.Small, UIconsWeight.Regular, false));
            // Any response other than Ok, such as Cancel, leaves the certificate untouched.
            if (resp == Dialog.Response.Ok)
            {
                await API.SAML.RemoveCertificate();
                Alert.Success("SAML2", T.t("Certificate removed, you need to restart the server update the settings."));
            }
        }

        /// <summary>
        /// Builds the Client Secret box shared by the Google, Okta, Auth0 and Microsoft forms and
        /// ties it to the related field that switches the provider on.
        /// </summary>
        private static IComponent GetClientSecretInput(TextBox relatedTextbox, string relatedTextboxName, bool serverHasClientSecret, Validator validator, out TextBox clientSecret)
        {
            // The box always starts empty, so an existing secret is never loaded into the form;
            // only the placeholder tells the user whether one exists.
            var clientSecretTextBox = UI.TextBox("");
            if (serverHasClientSecret)
                clientSecretTextBox.SetPlaceholder(T.t("The server has a client secret configured, updating it is optional"));
            // An error is returned only when the related box is non-blank, the secret box is blank
            // and the server has no stored secret. For example, Domain "a" with an empty secret
            // fails when serverHasClientSecret is false and passes when it is true.
            clientSecretTextBox.Validation(_ => string.IsNullOrWhiteSpace(relatedTextbox.Text) || !string.IsNullOrWhiteSpace(clientSecretTextBox.Text) || serverHasClientSecret ? null : T.t($"If a {relatedTextboxName} is specified then a Client Secret must be provided as well"), validator);

            // The bare TextBox goes out to the caller so its Save handler can read and reset it,
            // while the labelled wrapper is returned for layout.
            clientSecret = clientSecretTextBox;
            return UI.Label(T.t("Client Secret")).PT(16).SetContent(clientSecretTextBox);
        }
    }
}
