/*
 * Shows a server-side report in a ReportViewer on the first, non-postback load. The report server
 * and report path come from the query string, and the server must be one of the entries in the
 * ReportServerUrls app setting. Before those checks, an MFReportServerCredentials object is
 * attached to the viewer's ServerReport. Its members get no data from the page: each call looks up
 * the current request's LogicContext and reads either the vault's stored report-access account or
 * the user's own login. MyReportServerContextCredentials is a second credentials class that uses
 * the session's authentication token unconditionally.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyviRelAPI;
using System.Net;
using Microsoft.Reporting.WebForms;
using GARTANO;
using GARTANO.ReportAuthentication;
using MivaLia;

namespace GARTANO
{
    public class Report : System.Web.UI.Page
    {
        public LogicContext LogicContext;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.HtmlControls.HtmlGenericControl error;
        protected Microsoft.Reporting.WebForms.ReportViewer ReportViewer1;

        /// <summary>
        /// Runs only on the first load, so a postback keeps whatever report the viewer already
        /// holds. All outcomes, whether missing input, a rejected server or an exception, are
        /// written into the error element instead of being thrown.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                try
                {
                    error.InnerHtml = "";

                    string server = Request.QueryString["server"];

                    string reportPath = Request.QueryString["path"];

                    ServerReport serverReport = ReportViewer1.ServerReport;

                    LogicContext curContext = null;
                    curContext = LogicContext.Acquire(System.Web.HttpContext.Current);
                    ReportAccessCredentials raCredentials = curContext.Vault.DataSetOperations.GetReportAccessCredentials();

                    MFReportServerCredentials credentials = new MFReportServerCredentials();
                    ReportViewer1.ServerReport.ReportServerCredentials = credentials;

                    // Both parameters must be non-empty. The server string must then exactly equal
                    // one space-separated entry of ReportServerUrls, using ordinal and
                    // case-sensitive comparison. If the setting is absent, the list is a single
                    // empty string, and a non-empty server can never match it.
                    if (string.IsNullOrEmpty(reportPath) || string.IsNullOrEmpty(server))
                    {
                        error.InnerHtml = "Invalid Server or ReportURL";
                    }
                    else if (Array.IndexOf((System.Configuration.ConfigurationManager.AppSettings["ReportServerUrls"] ?? "").Split(' '), server) < 0)
                    {
                        // The viewer hands the report credentials to the server: only to one that web.config names.
                        error.InnerHtml = "Report server not allowed";
                    }
                    else
                    {
                        // A listed value that is not an absolute URI makes the Uri constructor
                        // throw, which ends in the catch below.
                        serverReport.ReportServerUrl = new Uri(server);
                        serverReport.ReportPath = reportPath;
                    }

                }
                catch (Exception ex)
                {
                    // This also catches failures from acquiring the LogicContext or reading the
                    // report-access credentials. These happen before the parameter checks, so they
                    // show up even when the parameters are valid.
                    error.InnerHtml = ex.Message;
                }
            }
        }
    }
}
namespace GARTANO.ReportAuthentication
{
    /// <summary>
    /// Holds no state. Every member re-reads the current request's LogicContext, so what it returns
    /// depends on the request in which the viewer asks for it.
    /// </summary>
    [Serializable]
    public sealed class MFReportServerCredentials : IReportServerCredentials
    {
        // Use Windows authentication when interacting with the report server
        public System.Security.Principal.WindowsIdentity ImpersonationUser
        {
            get
            {

                LogicContext lc = LogicContext.Acquire(System.Web.HttpContext.Current);
                // Only logged-on Windows user logins supply an identity. The identity is read
                // inside WithImpersonation, so it is the one in effect while the delegate runs.
                // Any other login type returns null, which means no impersonation.
                if (lc.CurrentAuthenticationToken.GetMFAuthType() == CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser)
                {
                    System.Security.Principal.WindowsIdentity identity = null;
                    lc.WithImpersonation(delegate()
                    {
                        identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    });
                    return identity;
                }
                else
                {
                    return null;
                }

            }
        }

        // Use the default Windows user credentials when authenticating to the report server
        public ICredentials NetworkCredentials
        {
            get
            {
                LogicContext curContext = null;
                curContext = LogicContext.Acquire(System.Web.HttpContext.Current);
                ReportAccessCredentials raCredentials = curContext.Vault.DataSetOperations.GetReportAccessCredentials();


                // The checks run in order. An external account comes first and returns null here,
                // because GetFormsCredentials supplies it instead. Next, a configured user name is
                // used together with its password and domain. A name of only spaces has Length >
                // 0, so it takes this second branch. Last comes a fallback to the user's own
                // specific-Windows login.
                if (raCredentials.ExtAccount)
                {
                    return null;
                }
                else if (raCredentials.UserName.Length > 0)
                {
                    return new System.Net.NetworkCredential(raCredentials.UserName, raCredentials.Password, raCredentials.Domain);
                }
                else if (raCredentials.UserName.Trim().Length == 0 && curContext.CurrentAuthenticationToken.GetMFAuthType() == CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser)
                {
                    // use user login
                    string UserName = curContext.CurrentAuthenticationToken.GetUsername(curContext.CurrentAuthenticationToken.GetMFAuthType());
                    string Password = curContext.CurrentAuthenticationToken.Password;
                    string Domain = curContext.CurrentAuthenticationToken.Domain;
                    return new System.Net.NetworkCredential(UserName, Password, Domain);
                }
                else
                {
                    // Reached when there is no configured account and the login is not a specific
                    // Windows user, so no network credentials are sent.
                    return null;
                }
            }
        }


        /// <summary>
        /// Mirrors the ExtAccount branch of NetworkCredentials. When ExtAccount is set, it returns
        /// true with the stored user name, password and domain as authority. Otherwise every output
        /// is null and it returns false. The cookie is always null.
        /// </summary>
        public bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority)
        {
            LogicContext curContext = null;
            curContext = LogicContext.Acquire(System.Web.HttpContext.Current);
            ReportAccessCredentials raCredentials = curContext.Vault.DataSetOperations.GetReportAccessCredentials();
            
            authCookie = null;
            if (raCredentials.ExtAccount)
            {
                userName = raCredentials.UserName;
                password = raCredentials.Password;
                authority = raCredentials.Domain;
                return true;
            }
            else
            {
                userName = null;
                password = null;
                authority = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Unlike MFReportServerCredentials, this ignores the stored report-access account. It always
    /// sends the session's AuthenticationToken user and never uses forms authentication.
    /// </summary>
    [Serializable]
    public sealed class MyReportServerContextCredentials : IReportServerCredentials
    {
        // Use Windows authentication when interacting with the report server
        public System.Security.Principal.WindowsIdentity ImpersonationUser
        {
            // Returns the Windows identity of the current thread at the moment the viewer asks.
            get { return System.Security.Principal.WindowsIdentity.GetCurrent(); }
        }

        // Use the default Windows user credentials when authenticating to the report server
        public ICredentials NetworkCredentials
        {
            get
            {
                LogicContext curContext = null;
                curContext = LogicContext.Acquire(System.Web.HttpContext.Current);
                string UserName = curContext.AuthenticationToken.GetUsername(curContext.AuthenticationToken.GetMFAuthType());
                string Password = curContext.AuthenticationToken.Password;
                string Domain = curContext.AuthenticationToken.Domain;
                return new System.Net.NetworkCredential(UserName, Password, Domain);
            }
        }


        public bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority)
        {
            // Do not use forms credentials to authenticate.
            authCookie = null;
            userName = null;
            password = null;
            authority = null;

            return false;
        }
    }
}
