/*
 * Master page that requires a logged-in vault session before content renders, then decides which
 * panes and layout to show. When no vault is logged in, Page_Load tries a cookie login, then any
 * configured auto-login, and otherwise transfers to RedirectLogin.aspx with the page name and
 * query string. SetConfigurationItems then reads vault-level settings and lets query parameters
 * override them, and the user's name is looked up for display. Content pages read these public
 * fields and may change LayOut in their own PreRender, which runs after this Page_Load.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using CyviRelAPI;
using CyviRel.Web.Service;
using static MivaLia.Settings;
using PRIVITOR.Utils;
using PRIVITOR.RestFilters;
using MivaLia;

namespace GARTANO
{
    /// <summary>
    /// The Master Page 
    /// </summary>
    public partial class GARTANOMaster : System.Web.UI.MasterPage
    {
        /// <summary>
        /// Pane flags start true; SetConfigurationItems overwrites them, and those with no
        /// vault-level setting stay true unless the query string says otherwise.
        /// </summary>
        public bool TopMenu = true;
        public bool ShowBreadCrumb = true;
        public bool ShowApplet = true;
        public bool ShowTaskPane = true;
        public bool ShowNavigator = true;
        public bool ShowProperties = true;
        public bool PropertiesDialog = true;
        public bool SearchPane = true;
        public bool UseUTC;
        public bool EmbedAuthenticationToken;
        public bool CanSaveColumnSettings;
        public int LayOut;
        public string UserNameForDisplay;
        private LogicContext LogicContext;

        /// <summary>
        /// Reads the value through Request, converts it with Convert.ChangeType, and returns
        /// defaultValue when it is missing, empty or unconvertible: ?Topmenu=false gives false,
        /// while ?Topmenu=abc gives the default.
        /// </summary>
        protected T ReadSettings<T>(string queryParameter, T defaultValue)
        {
            string strValue = Request[queryParameter];
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    return (T) Convert.ChangeType(strValue, typeof(T));
                }
                catch
                {
                    // Ignore
                }
            }
            return defaultValue;
        }
        
        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(Context);
            
            if (LogicContext.Vault == null || !LogicContext.Vault.LoggedIn)
            {
                bool autologinSucessfull = false;
                //Auth cookies to see if and login details and vault are in cookies
                if ((Request.Cookies["gartano-username"] != null) && (Request.Cookies["gartano-token"] != null || Request.Cookies["gartano-password"] != null) && (Request.Cookies["gartano-vault"] != null))
                {
                    // A failure in decoding or in either login step leaves autologinSucessfull
                    // false, and the steps below decide what happens next.
                    try
                    {
                        //Log in with cookies: the password comes from the authentication token that the server encrypted,
                        //or from a password cookie that was kept before login.aspx kept the token instead
                        LogicContext.LogIn(new CyviRel.Web.Service.Structs.Input.Authentication
                        {
                            Username = HttpUtility.UrlDecode(Request.Cookies["gartano-username"].Value),
                            Password = Request.Cookies["gartano-token"] != null ? CyviRel.Web.Service.Structs.Input.Authentication.Decode(HttpUtility.UrlDecode(Request.Cookies["gartano-token"].Value)).Password : HttpUtility.UrlDecode(Request.Cookies["gartano-password"].Value),
                            Domain = null,
                            AuthenticationType = "automatic"
                        });
                        LogicContext.LogInToVault(HttpUtility.UrlDecode(Request.Cookies["gartano-vault"].Value));
                        // Acquired again so that the field reflects the session that now holds the
                        // logged-in vault.
                        LogicContext = LogicContext.Acquire(Context);
                        autologinSucessfull = true;
                    }
                    catch
                    {
                        // Fall through
                    }                    
                }

                // This runs even after a cookie login; the result of an application-level
                // auto-login is not recorded, so unless the cookie login worked, the page still
                // transfers to login.
                if (LogicContext.Options.IsAutoLoginEnabled)
                {
                    if (string.IsNullOrEmpty(LogicContext.Options.AutoLoginVault))
                    {
                        AutoLoginFilter.TryPerformAutoLogin(MethodSecurity.Application,
                            LogicContext);
                    }
                    else
                    {
                        // |= keeps a cookie-login success even if this attempt fails.
                        autologinSucessfull |= AutoLoginFilter.TryPerformAutoLogin(MethodSecurity.Vault, LogicContext);
                        LogicContext = LogicContext.Acquire(Context);
                    }
                }

                if (!autologinSucessfull)
                {
                    // The last URL segment is the page name: /app/Listing.aspx gives Listing.aspx.
                    int endIndex = this.Request.Url.Segments.Length;
                    if (this.Request.QueryString.Count > 0)
                    {
                        string remainParameter = "";
                        foreach (string key in this.Request.QueryString)
                        {
                            string val = "";
                            // Keys are lower-cased before being forwarded: ?Topmenu=false&View=1
                            // becomes url=Listing.aspx&topmenu=false&view=1.
                            string keystr = key.ToLower();
                            val = this.Request.QueryString[keystr];
                            remainParameter += "&" + HttpUtility.UrlEncode(keystr) + "=" + HttpUtility.UrlEncode(val);
                        }
                        // Server.Transfer ends this page's execution, so the code below runs only
                        // when a vault was already logged in or a login step worked.
                        this.Server.Transfer("RedirectLogin.aspx?url=" + this.Request.Url.Segments[endIndex - 1] + remainParameter);
                    }
                    else
                    {
                        this.Server.Transfer("RedirectLogin.aspx?url=" + this.Request.Url.Segments[endIndex - 1]);
                    }                
                }
            }
        
            SetConfigurationItems();           
            
            int userid = LogicContext.Vault.SessionInfo.UserID;

            {
                // The display name is the name of the user's item in the built-in users value
                // list.
                ValueListItem vli = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListUsers, userid);
                UserNameForDisplay = vli.Name;
                // Asks Internet Explorer to render in IE9 document mode.
                Response.AppendHeader("X-UA-Compatible", "IE=9,requiresActiveX=true");
            }          
        }

        /// <summary>
        /// Vault-level values are the defaults, and query parameters override them;
        /// EmbedAuthenticationToken and CanSaveColumnSettings come from settings only and cannot be
        /// changed from the URL.
        /// </summary>
        private void SetConfigurationItems()
        {
            //Take vault level settings
            LayOut = ReadSettings<int>("LayOut", LogicContext.Settings.VaultLevel.LayOut);
            TopMenu = ReadSettings<bool>("Topmenu", LogicContext.Settings.VaultLevel.ShowTopMenu);
            ShowBreadCrumb = ReadSettings<bool>("Breadcrumb", LogicContext.Settings.VaultLevel.ShowBreadCrumb);
            PropertiesDialog = ReadSettings<bool>("Propertiesdialog", LogicContext.Settings.controls.ShowDocumentCard);
            EmbedAuthenticationToken = LogicContext.Settings.VaultLevel.EmbedAuthenticationToken;
            CanSaveColumnSettings = LogicContext.Settings.controls.CanSaveColumnSettings;
            //overwrite settings with query string values if present.
            LayOut = ReadSettings<int>("LayOut", LayOut);
            TopMenu = ReadSettings<bool>("Topmenu", TopMenu);
            ShowBreadCrumb = ReadSettings<bool>("Breadcrumb", ShowBreadCrumb);
            PropertiesDialog = ReadSettings<bool>("Propertiesdialog", PropertiesDialog);
            ShowApplet = ReadSettings<bool>("Applet", ShowApplet);
            ShowProperties = ReadSettings<bool>("Propertiespane", ShowProperties);
            ShowTaskPane = ReadSettings<bool>("Taskpane", ShowTaskPane);
            SearchPane = ReadSettings<bool>("Searchpane", SearchPane);
        }        
    }
}
