/*
 * Exercises sign-in routes that send no plain password to the web site. They cover SAML sign-in
 * through the ADFS plug-in against a local identity-provider server, the plug-in's checks of
 * required claims and issuer, Windows sign-on with the user passed as LOGON_USER, web-service
 * single sign-on redirects, and a direct connection through Authenticator. The static constructor
 * adds the provider's certificate to the machine store once per application domain. Each test
 * instance keeps the install-folder registry value with Rest.Keep and releases the returned handle
 * in Dispose. Through Rest.InSite it also copies the plug-in assembly into a new install folder
 * inside the site and points the value there. Requests go through Rest.Call with a Rest.Session
 * that carries cookies from call to call.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web;
using CyviRel.API.Authentication;
using CyviRel.AuthenticationProviders;
using CyviRel.AuthenticationProviders.ADFS;
using IdentityProvider;
using Microsoft.Win32;
using PRIVITOR.Utils;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Sign-in without a plain password: the ADFS plug-in against the identity-provider stand-in, its
    /// required claims, Windows sign-on with the user the front server passes, and 008's Authenticator.
    /// </summary>
    public class AuthenticationTests : IDisposable
    {
        /// <summary>
        /// The registry key under which the WindowsSSO and REST_SSO_Urls values are set for the
        /// Windows and web-service sign-on tests.
        /// </summary>
        private const string SiteKey = @"SOFTWARE\Motive\CyviRel\10.2.3920.101\Server\GARTANO\Sites\";
        /// <summary>
        /// Claim type and value joined by '=', the form the provider server takes. The
        /// RequiredClaims configuration lists the type and the value on separate lines instead.
        /// </summary>
        private const string GroupClaim = "http://schemas.xmlsoap.org/claims/Group=Web users";
        /// <summary>
        /// The vault every vault login in this class opens; the Authenticator test also looks it up
        /// in lowercase.
        /// </summary>
        private const string SampleVault = "{476D03A0-E2A0-4441-AE3B-18D992AE4BE4}";

        static AuthenticationTests()
        {
            // As on the server's machine: the identity provider's certificate is trusted, and the
            // install folder holds the plug-in assemblies in Bin\anycpu (one folder of that name here).
            var store = new X509Store(StoreLocation.LocalMachine);
            // The X509Store(StoreLocation) constructor opens the Personal store. ReadWrite is
            // needed for Add, and writing to the LocalMachine store needs administrator rights.
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "idp.cer")));
            store.Close();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the old value is kept before
        /// InstallPlugins overwrites it.
        /// </summary>
        private readonly IDisposable installDir = Rest.Keep(@"Software\Motive\CyviRel\1.0.0.0", "InstallDir");

        public AuthenticationTests()
        {
            Rest.InSite(Site.InstallPlugins);
        }

        public void Dispose()
        {
            installDir.Dispose();
        }

        /// <summary>What runs in the site's application domain (apart from the class's initializer).</summary>
        private static class Site
        {
            internal static void InstallPlugins()
            {
                // The install folder is a sibling named server next to the test output folder, and
                // Bin\anycpu is created below it.
                string install = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "server");
                Directory.CreateDirectory(Path.Combine(install, @"Bin\anycpu"));
                // Overwrite is true, so a later test instance replaces the copy an earlier one
                // made.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "Backend.Web.dll"), Path.Combine(install, @"Bin\anycpu", "Backend.Web.dll"), true);
                SetValue(@"Software\Motive\CyviRel\1.0.0.0", "InstallDir", install);
            }

            /// <summary>Sets a value of HKLM as the site reads it (RegistryHelper and its key cache).</summary>
            internal static void SetValue(string path, string name, object value)
            {
                using (RegKey key = RegistryHelper.CreateKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, path, RegistryHelper.RegSAM.AllAccess))
                    key.SetValue(name, value, value is string[] ? RegistryValueKind.MultiString : RegistryValueKind.String);
            }
        }

        [Fact]
        public void PluginSignIn_SendsTheBrowserToTheIdentityProvider_AndItsAssertionSignsTheSessionIn()
        {
            var session = new Rest.Session();
            Rest.Response toProvider = Rest.Call("GET", "~/Authentication/ADFS/sso", null, session);
            Assert.Equal(302, toProvider.Status);
            // The plug-in answers with a redirect to the provider that carries a SAMLRequest in
            // the query.
            Assert.StartsWith("http://127.0.0.1:8183/adfs/ls/?SAMLRequest=", toProvider.Location);

            // The browser's round at the identity provider.
            string page;
            var query = HttpUtility.ParseQueryString(new Uri(toProvider.Location).Query);
            using (var provider = new IdentityProviderServer("http://127.0.0.1:8183/", @"EXT\carol", GroupClaim))
                page = provider.SignIn(query["SAMLRequest"], query["RelayState"]);
            // The SAMLResponse is base64 text, whose '+', '/' and '=' must be URL-encoded in a
            // form body. Using the same session ties the post to the redirect that started the
            // round.
            Rest.Response back = Rest.Call("POST", "~/authentication/ADFS/sso", "SAMLResponse=" + HttpUtility.UrlEncode(Field(page, "SAMLResponse"))
                + "&RelayState=" + Field(page, "RelayState"), session, Form);
            Assert.Equal(302, back.Status);
            Assert.EndsWith("/PluginAuthentication.aspx", back.Location);

            // Opening the vault works only because the session was signed in by the assertion.
            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", session).Status);
            Assert.Contains("6", Rest.Call("GET", "/session/userid", null, session).Body);
        }

        [Fact]
        public void PluginSignIn_AnAssertionThatNamesNoAccount_LeavesARoundTheHandlerCannotAnswer()
        {
            var session = new Rest.Session();
            string response;
            // An empty account name means the assertion names no account.
            using (var provider = new IdentityProviderServer("http://127.0.0.1:8183/", "", GroupClaim))
                response = provider.CreateResponse("_1", "urn:cyvirel:backend", "http://localhost/authentication/ADFS/sso");
            Rest.Response back = Rest.Call("POST", "~/authentication/ADFS/sso", "SAMLResponse=" + HttpUtility.UrlEncode(Base64(response)), session, Form);
            // Location is null when no redirect is sent, so it is replaced by an empty string
            // before the check.
            Assert.DoesNotContain("PluginAuthentication.aspx", back.Location ?? "");
            // The session was never signed in, so reading the user ID is refused with 403.
            Assert.Equal(403, Rest.Call("GET", "/session/userid", null, session).Status);
        }

        [Fact]
        public void PluginSignIn_WithAUserNameAndPassword_TheIdentityProviderIssuesTheAssertionThatSignsTheSessionIn()
        {
            var session = new Rest.Session();
            // Builds a Basic header whose value is the base64 of "account:password".
            System.Collections.Generic.Dictionary<string, string> Basic(string credentials) =>
                new System.Collections.Generic.Dictionary<string, string> { { "Authorization", "Basic " + Base64(credentials) } };
            // The provider listens only inside this block, and both username calls need it.
            using (new IdentityProviderServer("http://127.0.0.1:8183/adfs/ls/", @"EXT\carol", GroupClaim) { Password = "secret" })
            {
                // A wrong password gets 401. The right one ends in the same redirect to
                // PluginAuthentication.aspx as the SAML route.
                Assert.Equal(401, Rest.Call("GET", "~/Authentication/ADFS/username", null, session, Basic(@"EXT\carol:wrong")).Status);
                Assert.EndsWith("/PluginAuthentication.aspx", Rest.Call("GET", "~/Authentication/ADFS/username", null, session, Basic(@"EXT\carol:secret")).Location);
            }

            Assert.Equal(200, Rest.Call("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}", session).Status);
            Assert.Contains("6", Rest.Call("GET", "/session/userid", null, session).Body);
        }

        [Fact]
        public void RequiredClaims_EveryRequiredClaimMustBeInTheAssertion()
        {
            // Claim types and values alternate line by line, so this string asks for two claims:
            // the group claim and role Editors.
            IStringDictionary configuration = SamlConfiguration("http://schemas.xmlsoap.org/claims/Group\nWeb users\nrole\nEditors");

            // Assert.Throws matches the exact type, so the plug-in must throw a plain Exception
            // when a required claim is missing.
            Assert.Throws<Exception>(() => new ServerAuthenticationADFS().Validate(Assertion(GroupClaim), configuration));
            // With both claims present, the returned dictionary gives the assertion's account
            // under Principal.Identity.Name.
            Assert.Equal(@"EXT\carol", new ServerAuthenticationADFS().Validate(Assertion(GroupClaim, "role=Editors"), configuration)["Principal.Identity.Name"]);
        }

        [Fact]
        public void Issuer_OnlyAnAssertionForThisRelayingParty_AndOnlyTheConfiguredSubjectExactly_AreTrusted()
        {
            IStringDictionary configuration = SamlConfiguration("http://schemas.xmlsoap.org/claims/Group\nWeb users");
            // The assertion's audience differs from the configured RPID, so Validate refuses it.
            Exception refused = Assert.Throws<Exception>(() => new ServerAuthenticationADFS().Validate(AssertionFor("urn:cyvirel:other", GroupClaim), configuration));
            Assert.Contains("not valid", refused.Message);

            // The WS-Federation handlers ask the issuer name registry about the token's signing certificate.
            var signer = new System.IdentityModel.Tokens.X509SecurityToken(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "idp.cer")));
            Assert.Equal("CN=Identity provider stand-in", new TrustedIssuerNameRegistry("CN=Identity provider stand-in", "").GetIssuerName(signer));
            // A configured subject that is only a prefix of the certificate's subject is refused,
            // so names must match in full.
            Assert.Throws<System.IdentityModel.Tokens.SecurityTokenException>(() => new TrustedIssuerNameRegistry("CN=Identity provider", "").GetIssuerName(signer));
        }

        [Fact]
        public void WindowsLogin_SignsInTheUserThatTheFrontServerPasses()
        {
            // The using block disposes the handle Keep returned when the block ends, even after a
            // failed assertion.
            using (Rest.Keep(SiteKey, "WindowsSSO"))
            {
                Rest.InSite(() => Site.SetValue(SiteKey, "WindowsSSO", "UseAutomatically"));
                var session = new Rest.Session();
                // User puts the account into the LOGON_USER header as domain\name.
                Rest.Response login = Rest.Call("GET", "~/WindowsLogin.aspx", null, session, User(@"CORP\winuser"));
                // The message argument shows the response body when the redirect is not the
                // expected one.
                Assert.True(login.Location == "/Default.aspx", login.Body);
                Assert.Contains("4", Rest.Call("GET", "/session/userid", null, session).Body);
                // A page to go on to after the sign-on is one of this site's.
                Assert.Equal("/Listing.aspx#", Rest.Call("GET", "~/WindowsLogin.aspx?url=/Listing.aspx&vault=" + SampleVault, null, new Rest.Session(), User(@"CORP\winuser")).Location);
                // An absolute address on another host is replaced by /Default.aspx.
                Assert.Equal("/Default.aspx", Rest.Call("GET", "~/WindowsLogin.aspx?url=http://www.example.com/&vault=" + SampleVault, null, new Rest.Session(), User(@"CORP\winuser")).Location);
                // An account the server does not know gets a page with Login failed in it rather
                // than a redirect.
                Assert.Contains("Login failed", Rest.Call("GET", "~/WindowsLogin.aspx", null, new Rest.Session(), User(@"CORP\nobody")).Body);
            }
        }

        [Fact]
        public void WebServiceSSO_RedirectsOnlyToItsAllowedAddresses()
        {
            using (Rest.Keep(SiteKey + "REST_SSO_Urls", "AllowedRedirectUrls"))
            {
                // A one-entry list written as a multi-string value.
                Rest.InSite(() => Site.SetValue(SiteKey + "REST_SSO_Urls", "AllowedRedirectUrls", new[] { "http://app.localhost/" }));
                Rest.Response allowed = Rest.Call("GET", "~/WebServiceSSO.aspx?success=" + Base64("http://app.localhost/done"), null, new Rest.Session(), User(@"CORP\winuser"));
                Assert.Equal("http://app.localhost/done", allowed.Location);
                Rest.Response refused = Rest.Call("GET", "~/WebServiceSSO.aspx?success=" + Base64("http://other.localhost/"), null, new Rest.Session(), User(@"CORP\winuser"));
                // A refused address gets no redirect; the page says why instead.
                Assert.Null(refused.Location);
                Assert.Contains("Redirect not allowed", refused.Body);
                Rest.Response SignOn(string success) =>
                    Rest.Call("GET", "~/WebServiceSSO.aspx?success=" + Base64(success), null, new Rest.Session(), User(@"CORP\winuser"));
                // The refused address is shown as text.
                Assert.Contains("Redirect not allowed to http://other.localhost/?a=1&amp;b=2", SignOn("http://other.localhost/?a=1&b=2").Body);

                // An allowed address without its last '/' allows the addresses below it, not a longer host name;
                // an empty entry in the list allows nothing.
                Rest.InSite(() => Site.SetValue(SiteKey + "REST_SSO_Urls", "AllowedRedirectUrls", new[] { "http://app.localhost", "" }));
                Assert.Equal("http://app.localhost/done", SignOn("http://app.localhost/done").Location);
                // This host name starts with the allowed entry's text but is still refused, so
                // matching is not a plain string-prefix test.
                Assert.Null(SignOn("http://app.localhost.example.com/").Location);
                Assert.Null(SignOn("http://other.localhost/").Location);
            }
        }

        [Fact]
        public void Authenticator_ConnectsWithAnAccountAndLogsInToItsVault()
        {
            // Connects over RPC on TCP (ncacn_ip_tcp) to port 2266 on this machine, as the client
            // side, with an account name and password.
            CombinedAuthenticationResult result = new Authenticator("localhost", "2266", "ncacn_ip_tcp", AuthenticatorSide.Client).Connect("alice", "alice");
            CyviRelAPI.Vault vault = result.LogIn(SampleVault);
            // The vault login runs as user ID 2, unlike the IDs the web sign-ins get.
            Assert.Equal(2, vault.SessionInfo.UserID);
            // The vault is found by its lowercase GUID although it was opened with the uppercase
            // form.
            Assert.Equal("Sample Vault", result.GetVault(SampleVault.ToLowerInvariant()).Name);
        }

        private static readonly System.Collections.Generic.Dictionary<string, string> Form =
            new System.Collections.Generic.Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };

        private static System.Collections.Generic.Dictionary<string, string> User(string name)
        {
            return new System.Collections.Generic.Dictionary<string, string> { { "LOGON_USER", name } };
        }

        private static string Field(string page, string name)
        {
            // Expects the name attribute right before a double-quoted value attribute. On no
            // match, Groups[1].Value is the empty string.
            return Regex.Match(page, "name=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        private static string Base64(string text)
        {
            // Base64 of the text's UTF-8 bytes, used for Basic credentials, SAML responses and the
            // success address.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }

        /// <summary>The plug-in's SAML configuration (as in the stand-in's data file) with these required claims.</summary>
        private static IStringDictionary SamlConfiguration(string requiredClaims)
        {
            var configuration = new StringDictionary();
            configuration.Add("RPID", "urn:cyvirel:backend");
            configuration.Add("AuthenticationService", "SAML");
            configuration.Add("SAML2.PartnerIdentityProvider", IdentityProviderServer.Issuer);
            configuration.Add("SamlConfigurationPath", "SamlConfiguration.xml");
            // Passed through unchanged, so each test picks the claims the plug-in demands.
            configuration.Add("RequiredClaims", requiredClaims);
            return configuration;
        }

        private static IStringDictionary Assertion(params string[] claims)
        {
            return AssertionFor("urn:cyvirel:backend", claims);
        }

        private static IStringDictionary AssertionFor(string audience, params string[] claims)
        {
            var response = new System.Xml.XmlDocument();
            using (var provider = new IdentityProviderServer("http://127.0.0.1:8183/", @"EXT\carol", claims))
                response.LoadXml(provider.CreateResponse("_1", audience, "http://localhost/"));
            var authdata = new StringDictionary();
            // Only the first SAML 2.0 Assertion element is passed on as the Token, not the whole
            // response.
            authdata.Add("Token", response.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")[0].OuterXml);
            authdata.Add("AuthenticationType", "SAMLv20");
            // Success is true, so the only reasons to refuse are the claim and audience checks
            // under test.
            authdata.Add("Success", "true");
            return authdata;
        }
    }
}
