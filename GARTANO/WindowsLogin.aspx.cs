/*
 * Logs the current Windows user in by SSO, then in to a vault, unless the WindowsSSO system
 * setting is DefaultLogin; in that case only an error text is shown. A vault GUID from
 * Helper.GetVaultGUID is used directly. Otherwise a user with one vault is logged in to it, and a
 * user with several gets VaultList, a block of links back to this page. Any exception during this
 * puts its text in InvalidVaultError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PRIVITOR.Utils;
using CyviRel.Web.Service;
using System.Security.Principal;
using System.Collections;
using System.Configuration;

namespace GARTANO
{
    public partial class WindowsLogin : System.Web.UI.Page
    {
        public MivaLia.LogicContext LogicContext;
        /// <summary>
        /// True only when the Minified app setting is exactly "true"; it is read each time a page
        /// object is created.
        /// </summary>
        public bool minified = ConfigurationManager.AppSettings["Minified"] == "true";

        public WindowsIdentity identity = (WindowsIdentity)HttpContext.Current.User.Identity;
        /// <summary>
        /// HTML written into the page: either the no-vaults message or the vault links built by
        /// ListVaults.
        /// </summary>
        public string VaultList = "";
        public string InvalidVault = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = MivaLia.LogicContext.Acquire(Context);

            if (LogicContext.Settings.SystemLevel.WindowsSSO == "DefaultLogin")
            {
                InvalidVaultError.InnerText = I18n.GetString("Login.ErrorCurrentWindowsUserAuthenticationNotEnabled");
                return;
            }

            try
            {

                LogicContext.LogIn(new CyviRel.Web.Service.Structs.Input.Authentication() { AuthenticationType = "SSO" });


                string vaultGuid = Helper.GetVaultGUID(LogicContext, Request);
                if (!string.IsNullOrEmpty(vaultGuid))
                {
                    LoginToVaultAndRedirect(vaultGuid);
                    return;
                }
                var vaults = LogicContext.Connection.Vaults;
                if (vaults == null || vaults.Any() == false)
                {
                    VaultList = I18n.GetString("Login.NoVaultsForCurrentUser");
                }
                else if (vaults.Count() == 1)
                {
                    LoginToVaultAndRedirect(vaults.First().GUID);
                }
                else
                {

                    ListVaults(vaults);
                }
            }
            catch (Exception err)
            {
                InvalidVaultError.InnerText = err.ToString();
            }


        }

        private void LoginToVaultAndRedirect(string vaultGuid)
        {
            // Trimmed, then wrapped in braces where missing, so " 1A2B " becomes "{1A2B}".
            vaultGuid = vaultGuid.Trim();
            if (vaultGuid[0] != '{')
                vaultGuid = '{' + vaultGuid;

            if (vaultGuid[vaultGuid.Length - 1] != '}')
                vaultGuid = vaultGuid + '}';

            bool loggedInToVault = false;

            try
            {
                LogicContext.LogInToVault(vaultGuid);
                loggedInToVault = true;
            }
            catch (Exception)
            {
                // Any vault login failure shows the same no-login-account text, and no redirect
                // follows.
                InvalidVaultError.InnerText = I18n.GetString("Login.NoLoginAccount");
            }

            if (loggedInToVault)
            {
                string openFile = Request.QueryString["openfile"];
                if (string.IsNullOrEmpty(openFile))
                {
                    // The url parameter is followed only when Helper.IsLocalUrl accepts it and it
                    // is not exactly "default.aspx", compared case-sensitively. The v parameter
                    // goes after '#', so url=Docs.aspx and v=5 give Docs.aspx#5.
                    if (Request.QueryString["url"] != null && Request.QueryString["url"] != "default.aspx" && Helper.IsLocalUrl(Request, Request.QueryString["url"]))
                    {
                        Response.Redirect(Request.QueryString["url"] + "#" + Request["v"]);
                    }
                    else
                        Response.Redirect("Default.aspx");
                }
                else
                {
                    string redirectParams = Helper.GetRedirectableParamsForURL(Request, false);
                    // allowwindowslogin=false comes first, followed by the parameters
                    // Helper.GetRedirectableParamsForURL picks from this request.
                    Response.Redirect("openfile.aspx?allowwindowslogin=false&" + redirectParams);
                }
            }
        }

        private void ListVaults(IEnumerable<CyviRelAPI.VaultOnServer> vaults)
        {

            // load vaults in a list
            foreach (CyviRelAPI.VaultOnServer vault in vaults)
            {
                // Each href is query-only, so it reloads this page with the vault and, if given,
                // the url parameter. The values are URL-encoded, the whole href is
                // attribute-encoded and the vault name is HTML-encoded.
                if (Request.QueryString["url"] != null)
                    this.VaultList = this.VaultList + "<a href=\"" + HttpUtility.HtmlAttributeEncode("?url=" + HttpUtility.UrlEncode(Request.QueryString["url"]) + "&vault=" + HttpUtility.UrlEncode(vault.GUID)) + "\">" + HttpUtility.HtmlEncode(vault.Name) + "</a><br />";
                else
                    this.VaultList = this.VaultList + "<a href=\"" + HttpUtility.HtmlAttributeEncode("?vault=" + HttpUtility.UrlEncode(vault.GUID)) + "\">" + HttpUtility.HtmlEncode(vault.Name) + "</a><br />";
            }
        }



    }
}
