/*
 * Wraps the single sign-on settings endpoints for SAML, Google, Microsoft, Okta and Auth0. Each
 * provider class reads its configuration, replacing a null reply with an empty object. It writes
 * by posting a new configuration object built from the arguments. SAML also uploads and removes a
 * certificate file. Okta and Auth0 share OpenIdLoginConfiguration and differ only in the path
 * segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.API
{
    public static class SAML
    {
        public sealed class SAMLConfiguration
        {
            public string Provider { get; set; }
            public string Application { get; set; }
            public string Endpoint { get; set; }
        }

        public static async Task<SAMLConfiguration> GetConfiguration()
        {
            // A null reply gives a configuration with all three strings null.
            return await REQ.New("sso", "saml").GetAsync<SAMLConfiguration>() ?? new SAMLConfiguration();
        }

        public static Task Configure(string providerID, string applicationID, string endpoint)
        {
            // Only the three given values are sent; any argument left null goes out as null.
            return REQ.New("sso", "saml").WithBody(new SAMLConfiguration { Provider = providerID, Application = applicationID, Endpoint = endpoint }).PostAsync();
        }

        public static Task UploadCertificate(File file)
        {
            // File here is the browser file type from the H5 dom static import; it is attached as
            // a blob under the form name "file".
            return REQ.New("sso", "saml", "certificate").WithBlob(file, "file").PostAsync();
        }

        public static Task RemoveCertificate()
        {
            return REQ.New("sso", "saml", "certificate").DeleteAsync();
        }
    }

    public static class GoogleLogin
    {
        /// <summary>The Google login settings; the secret itself is never sent back, only whether the server has one.</summary>
        public sealed class GoogleLoginConfiguration
        {
            public string ClientID { get; set; }
            public string ClientSecret { get; set; }
            /// <summary>
            /// Configure never sets this, so a write always sends false.
            /// </summary>
            public bool ServerHasClientSecret { get; set; }
            public string RestrictToEmailDomain { get; set; }
        }

        public static async Task<GoogleLoginConfiguration> GetConfiguration()
        {
            return await REQ.New("sso", "google").GetAsync<GoogleLoginConfiguration>() ?? new GoogleLoginConfiguration();
        }

        public static Task Configure(string clientID, string clientSecret, string restrictToEmailDomain)
        {
            // The client secret is part of the body on each call; the other two values are sent as
            // given.
            return REQ.New("sso", "google").WithBody(new GoogleLoginConfiguration { ClientID = clientID, ClientSecret = clientSecret, RestrictToEmailDomain = restrictToEmailDomain }).PostAsync();
        }
    }

    public static class MicrosoftLogin
    {
        public sealed class MicrosoftLoginConfiguration
        {
            public string TenantID { get; set; }
            public string ClientID { get; set; }
            public string ClientSecret { get; set; }
            /// <summary>
            /// Configure never sets this, so writes always carry false.
            /// </summary>
            public bool ServerHasClientSecret { get; set; }
        }

        public static async Task<MicrosoftLoginConfiguration> GetConfiguration()
        {
            return await REQ.New("sso", "microsoft").GetAsync<MicrosoftLoginConfiguration>() ?? new MicrosoftLoginConfiguration();
        }

        public static Task Configure(string tenantID, string clientID, string clientSecret)
        {
            // Tenant, client ID and secret are posted together; no call here updates one of them
            // alone.
            return REQ.New("sso", "microsoft").WithBody(new MicrosoftLoginConfiguration { TenantID = tenantID, ClientID = clientID, ClientSecret = clientSecret }).PostAsync();
        }
    }

    /// <summary>The settings of an OpenID login provider (Okta, Auth0); the secret is never sent back.</summary>
    public sealed class OpenIdLoginConfiguration
    {
        public string Domain { get; set; }
        public string AuthorizationServerName { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// Neither Configure below sets this, so writes always carry false.
        /// </summary>
        public bool ServerHasClientSecret { get; set; }
    }

    public static class OktaLogin
    {
        public static async Task<OpenIdLoginConfiguration> GetConfiguration()
        {
            return await REQ.New("sso", "okta").GetAsync<OpenIdLoginConfiguration>() ?? new OpenIdLoginConfiguration();
        }

        public static Task Configure(string domain, string authServerName, string clientID, string clientSecret)
        {
            // authServerName fills AuthorizationServerName; the body has the same shape as the one
            // Auth0Login sends.
            return REQ.New("sso", "okta").WithBody(new OpenIdLoginConfiguration { Domain = domain, AuthorizationServerName = authServerName, ClientID = clientID, ClientSecret = clientSecret }).PostAsync();
        }
    }

    public static class Auth0Login
    {
        public static async Task<OpenIdLoginConfiguration> GetConfiguration()
        {
            return await REQ.New("sso", "auth0").GetAsync<OpenIdLoginConfiguration>() ?? new OpenIdLoginConfiguration();
        }

        public static Task Configure(string domain, string authServerName, string clientID, string clientSecret)
        {
            // Same body as OktaLogin.Configure, posted to the auth0 path instead.
            return REQ.New("sso", "auth0").WithBody(new OpenIdLoginConfiguration { Domain = domain, AuthorizationServerName = authServerName, ClientID = clientID, ClientSecret = clientSecret }).PostAsync();
        }
    }
}
