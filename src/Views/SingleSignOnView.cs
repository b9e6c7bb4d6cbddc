/*
 * Renders the admin Single Sign On page: a hub layout whose grown section is a deferred grid of
 * one card per provider (SAML2, Google, Microsoft, Okta, Auth0). Inside the deferred block, each
 * provider's configuration is fetched in turn. A card shows as configured when that configuration
 * has a non-empty endpoint or client ID. Clicking a card opens that provider's settings, or the
 * missing-feature notice when the SSO feature level does not cover it. The settings dialogs
 * receive a refresh action that re-runs the whole deferred block, rebuilding every card with fresh
 * configuration.
 */
using System;
using Tesserae;

namespace Mosaik.Views
{
    using UI = Tesserae.UI;

    public sealed class SingleSignOnView : IComponent
    {
        private readonly IComponent _content;

        public SingleSignOnView(Parameters state) 
        { 
            _content = Mosaik.UI.HubStack(TNT.T.t("Single Sign On"), "#/admin/sso", "#/admin/home")
                .Section(CreateView().S(), grow: true)
                .S();
        }

        private IComponent CreateView()
        {
            // "All" unlocks every provider, while "Cloud" unlocks only Google and Microsoft. For
            // example, "Cloud" gives allEnabled false and cloudEnabled true, and any other value
            // leaves both false.
            var allEnabled = App.InterfaceSettings.Features.SSO == "All";
            var cloudEnabled = allEnabled || App.InterfaceSettings.Features.SSO == "Cloud";

            // defer is declared before it is assigned so the refresh closure can capture it.
            // Refresh is only invoked later from settings dialogs, by which time the assignment
            // below has run.
            IDefer defer = null;
            System.Action refresh = () => defer.Refresh();

            return defer = UI.Defer(async () =>
            {
                // Returns the given action when val is true, and otherwise an action showing the
                // missing-feature notice. The choice is fixed when the cards are built and only
                // changes on refresh.
                System.Func<bool, System.Action, System.Action> performIfFeatureEnabled = (val, perform) => { return val ? perform : () => SsoSettings.CreateMissingFeature(); };
                
                var connectAppsGrid = UI.Grid(1.fr(), 1.fr(), 1.fr())
                    .WS()
                    .Class("connect-apps-grid");

                System.Action configureSaml2 = performIfFeatureEnabled(allEnabled, () => SsoSettings.CreateSaml2Settings(refresh));
                // The five configurations are awaited one after another, so the grid appears only
                // once all of them have returned.
                var saml2Config = await API.SAML.GetConfiguration();
                // SAML2 counts as configured by its Endpoint, and the other providers by their
                // ClientID.
                var Saml2BTN = new SearchableSSO("SAML2", "./assets/img/icons/shield.svg", configureSaml2, !string.IsNullOrEmpty(saml2Config.Endpoint));

                System.Action configureGoogle = performIfFeatureEnabled(cloudEnabled, () => SsoSettings.CreateGoogleSettings(refresh));
                var googleconfig = await API.GoogleLogin.GetConfiguration();
                var GoogleBTN = new SearchableSSO("Google", "./assets/img/icons/logos/google.svg", configureGoogle, !String.IsNullOrEmpty(googleconfig.ClientID));

                System.Action configureMicrosoft = performIfFeatureEnabled(cloudEnabled, () => SsoSettings.CreateMicrosoftSettings(refresh));
                var microsoftConfig = await API.MicrosoftLogin.GetConfiguration();
                var MicrosoftBTN = new SearchableSSO("Microsoft", "./assets/img/icons/logos/microsoft.svg", configureMicrosoft, !String.IsNullOrEmpty(microsoftConfig.ClientID));

                System.Action configureOkta = performIfFeatureEnabled(allEnabled, () => SsoSettings.CreateOktaSettings(refresh));
                var oktaConfig = await API.OktaLogin.GetConfiguration();
                var OktaBTN = new SearchableSSO("Okta", "./assets/img/icons/logos/okta.svg", configureOkta, !String.IsNullOrEmpty(oktaConfig.ClientID));

                System.Action configureAuth0 = performIfFeatureEnabled(allEnabled, () => SsoSettings.CreateAuth0Settings(refresh));
                var authConfig = await API.Auth0Login.GetConfiguration();
                var AuthBTN = new SearchableSSO("Auth0", "./assets/img/icons/logos/auth0.svg", configureAuth0, !String.IsNullOrEmpty(authConfig.ClientID));

                return connectAppsGrid
                    .Children(Saml2BTN,GoogleBTN, MicrosoftBTN, OktaBTN, AuthBTN);
            });
        }

        public H5.Core.dom.HTMLElement Render() => _content.Render();

        /// <summary>
        /// A clickable card with a provider logo, its name, and a status button reading Enabled
        /// when the provider is configured and Configure otherwise.
        /// </summary>
        class SearchableSSO : IComponent
        {
            readonly Button _container;

            public SearchableSSO(string displayName, string imageSrc, System.Action config, bool isConfigured)
            {
                // The empty outer button becomes the card's clickable surface once its content is
                // replaced by the layout below.
                var click = UI.Button("");
                var statusBtn = UI.Button("").NoWrap().NoBorder().Class("app-card-btn");
                // Drives the deferred status button. It is never set again in this class, so
                // status changes only show after the view is refreshed and the cards are rebuilt.
                var configState = new SettableObservable<bool>(isConfigured);

                var labels = UI.HStack().S()
                        .Children(
                            UI.Image(imageSrc)
                                .Contain()
                            .Class("app-card-img"),
                            UI.VStack().W(10).Grow(1).HS()
                                .JustifyContent(ItemJustify.Between)
                                .PT(10)
                                .PL(4)
                                .Children(
                                    UI.HStack().WS().AlignItemsCenter()
                                        .Children(
                                            UI.VStack().W(10).Grow(1).Children(
                                                UI.TextBlock(displayName)
                                                    .SemiBold()
                                                    .NoWrap()
                                                    .Ellipsis()
                                            )
                                        ),
                                    UI.HStack().WS().AlignItemsCenter()
                                        .JustifyContent(ItemJustify.End)
                                        .Children(
                                            UI.Defer(configState, allowed =>
                            {
                                if (allowed)
                                {
                                    // Wrapped in a task because this Defer overload expects an
                                    // asynchronous renderer.
                                    return statusBtn
                                        .SetText(TNT.T.t("Enabled"))
                                        .Tooltip(TNT.T.t("Click to configure"))
                                        .Foreground("var(--tss-success-background-color)")
                                        .SetIcon(UIcons.Checkmark)
                                        .AsTask();
                                }
                                else
                                {
                                    return statusBtn
                                        .SetText(TNT.T.t("Configure"))
                                        .SetIcon(UIcons.Settings)
                                        .Class("app-card-btn")
                                        .AsTask();
                                }
                            })
                        )
                )
            );

                // The config action already encodes whether this click opens settings or the
                // missing-feature notice.
                click.OnClick(config);
                _container = click.TextLeft().Class("app-card").ReplaceContent(labels);
            }
            public H5.Core.dom.HTMLElement Render() => _container.Render();
        }
    }
}
