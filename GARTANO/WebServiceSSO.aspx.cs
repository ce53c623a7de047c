/*
 * Logs the current Windows user in by SSO, then in to a vault, and sends the browser on to a
 * success or error address. Outside popup mode, the two addresses come base64url-encoded in the
 * query string and must fall under an allowed list kept in the registry; a missing one falls back
 * to the configured default. The vault comes from the query, or is the user's only vault. An
 * ArgumentException shows its message in litError instead of redirecting, while other failures go
 * to Finalize(false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PRIVITOR.Utils;
using System.Security.Principal;

namespace GARTANO
{
    public partial class WebServiceSSO : System.Web.UI.Page
    {
        public MivaLia.LogicContext LogicContext;
        public bool PopupMode = false;
        /// <summary>
        /// Cast when the page object is built; it throws if the request identity is not a
        /// WindowsIdentity.
        /// </summary>
        public WindowsIdentity identity = (WindowsIdentity)HttpContext.Current.User.Identity;
        string successUrl;
        string errorUrl;

        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = MivaLia.LogicContext.Acquire(Context);

            // Popup mode is on whenever the popup parameter is present, whatever its value.
            PopupMode = Request.QueryString["popup"] != null;
            string vault = Request.QueryString["vault"];
            try
            {
                if (!PopupMode)
                {
                    errorUrl = FromBase64(Request.QueryString["error"]);
                    successUrl = FromBase64(Request.QueryString["success"]);

                    // Runs before the login, so a disallowed address ends the request with a
                    // message before any login is tried.
                    ValidateRedirectUrls();
                }

                LogicContext.LogIn(new CyviRel.Web.Service.Structs.Input.Authentication() { AuthenticationType = "SSO" });

                if (String.IsNullOrEmpty(vault))
                {
                    var vaults = LogicContext.Connection.Vaults;
                    // No vault was given and the user has zero or several vaults, so no single
                    // vault can be chosen and the message is shown instead.
                    if (vaults == null || vaults.Count() != 1)
                        throw new ArgumentException("Vault GUID missing.");
                    vault = vaults.First().GUID;
                }

                // Adds braces if they are missing, so "1A2B" becomes "{1A2B}" and "{1A2B}" stays
                // as it is.
                if (vault[0] != '{')
                    vault = '{' + vault;


                if (vault[vault.Length - 1] != '}')
                    vault = vault + '}';


                LogicContext.LogInToVault(vault);

                Finalize(true);
            }
            catch (ArgumentException ae)
            {
                // HTML-encoded because the message can hold the rejected address taken from the
                // query string.
                litError.Text = HttpUtility.HtmlEncode(ae.Message);
                litError.Visible = true;
            }
            catch
            {
                Finalize(false);
            }
        }

        protected void ValidateRedirectUrls()
        {
            List<string> allowedRedirectUrls = new List<string>();

            // The list lives under REST_SSO_Urls below the site-specific registry key, so each
            // site keeps its own list.
            string keyPath = Helper.GetSiteSpecificKey(LogicContext.CyviRelVersion, LogicContext.HttpContext.Request) + @"\REST_SSO_Urls";

            RegKey urlKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eRA_Read, keyPath, RegistryHelper.RegSAM.KEY_READ);

            if (urlKey == null)
                throw new ArgumentException("No allowed redirect URLs defined (registry key missing).");

            string configuredUrls = (string)urlKey.GetValue("AllowedRedirectUrls", string.Empty);

            if (!string.IsNullOrEmpty(configuredUrls))
            {
                // Several addresses are stored in one string, separated by null characters; empty
                // pieces, such as one after a final separator, are dropped.
                string[] urls = configuredUrls.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string url in urls)
                    allowedRedirectUrls.Add(url);
            }
            // The defaults count as allowed addresses too, so they pass validation and also stand
            // in when no address was given.
            string defaultSuccessUrl = (string)urlKey.GetValue("DefaultSuccessRedirectUrl", string.Empty);
            if (!string.IsNullOrEmpty(defaultSuccessUrl))
                allowedRedirectUrls.Add(defaultSuccessUrl);

            string defaultErrorUrl = (string)urlKey.GetValue("DefaultErrorRedirectUrl", string.Empty);
            if (!string.IsNullOrEmpty(defaultErrorUrl))
                allowedRedirectUrls.Add(defaultErrorUrl);

            if (allowedRedirectUrls.Count == 0)
                throw new ArgumentException("No allowed redirect URLs defined.");

            if (!String.IsNullOrEmpty(successUrl))
            {
                // An address passes if it falls under any allowed entry, as IsBelow decides.
                var matched = from s in allowedRedirectUrls
                              where IsBelow(successUrl, s)
                              select s;

                if (matched.Count() == 0)
                    throw new ArgumentException("Redirect not allowed to " + successUrl);
            }
            else
            {
                // Can still be empty if no default is configured; Finalize then shows an error
                // instead of redirecting.
                successUrl = defaultSuccessUrl;
            }

            if (!String.IsNullOrEmpty(errorUrl))
            {
                var matched = from s in allowedRedirectUrls
                              where IsBelow(errorUrl, s)
                              select s;

                if (matched.Count() == 0)
                    throw new ArgumentException("Redirect not allowed to " + errorUrl);
            }
            else
            {
                errorUrl = defaultErrorUrl;
            }
           

        }

        /// <summary>
        /// Whether the address is the allowed one or one below it: the allowed address ends in '/',
        /// or the rest of the address begins with '/', '?' or '#' (not another host or port).
        /// </summary>
        protected static bool IsBelow(string url, string allowed)
        {
            return url.StartsWith(allowed, StringComparison.Ordinal)
                && (url.Length == allowed.Length || allowed.EndsWith("/") || "/?#".IndexOf(url[allowed.Length]) >= 0);
        }

        /// <summary>
        /// Outside popup mode, redirects to the success or error address. In popup mode, only a
        /// failure changes the page: PopupMode is turned off and the localized login-failure text
        /// is shown.
        /// </summary>
        protected void Finalize(bool loginSuccessful)
        {
            if (!PopupMode)
            {
                string redirectUrl = loginSuccessful ? successUrl : errorUrl;

                if (!String.IsNullOrEmpty(redirectUrl))
                {
                    // false keeps the response running instead of ending it, so the rest of the
                    // page lifecycle still runs.
                    Response.Redirect(redirectUrl, false);
                }
                else
                {
                    litError.Text = "No redirect address defined.";
                    litError.Visible = true;
                }
            }
            else
            {
                if (!loginSuccessful)
                {
                    PopupMode = false;
                    litError.Text = CyviRel.Web.Service.I18n.GetString("Login_LoginFailed");
                    litError.Visible = true;
                }
            }
            
        }

        protected string FromBase64(string value)
        {
            // A missing parameter becomes "", which ValidateRedirectUrls treats as no address
            // given and replaces with the default.
            if (string.IsNullOrEmpty(value))
                return "";

            // The value goes through Helper.Base64UriToBase64 before standard base64 decoding.
            byte[] data = Convert.FromBase64String(Helper.Base64UriToBase64(value));
            try{
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("Redirect URL is not UTF-8 encoded.");
            }
        }
    }
}
