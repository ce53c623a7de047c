using System;
using System.Web;
using System.Web.Configuration;
using MivaLia;
using static MivaLia.Settings;
using PRIVITOR.Utils;
using GARTANO;
using CyviRel.Web.Service.Context.Connection;

namespace NORRARIA
{
    public class Global : System.Web.HttpApplication
    {

        public Global()
        {
            InitializeComponent();
        }


        public void Application_Start(object sender, EventArgs e)
        {
            Application["Version"] = WebConfigurationManager.AppSettings["MFVersion"];
            // Throws at startup if the MFVersion app setting is missing, because ToString is
            // called on null.
            CyviRel.Web.Service.I18n.MFVersion = Application["Version"].ToString();

            // Prepending places the auto-login filter ahead of any filters already registered.
            PRIVITOR.RestHandlerFactory.PrependFilter(new PRIVITOR.RestFilters.AutoLoginFilter());
        }



        private void NotifyBeginRequest(object sender, EventArgs e)
        {
            HttpContext ctx = HttpContext.Current;

            // Settings are loaded from a site-specific key on each request, so language changes
            // take effect without a restart.
            SystemLevelSettings SysSettings = new SystemLevelSettings();

            SysSettings.KeyPath = Helper.GetSiteSpecificKey(LogicContext.GetCyviRelVersion(ctx.Application), ctx.Request);
            SysSettings.Load();

            string sLanguage = SysSettings.Language;
            // Any value other than "auto" must be a valid culture name, or the CultureInfo
            // constructor throws. A null Language throws at ToLower.
            if (sLanguage.ToLower() != "auto")
            {
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(sLanguage,false);

                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            }
            else
            {
                // In auto mode the culture comes from the browser's Accept-Language list.
                CyviRel.Web.Service.I18n.SetCurrentUICulture(ctx.Request.UserLanguages);
            }
        }



        private void NotifyEndRequest(object sender, EventArgs e)
        {
            // CultureInfo.CurrentCulture reads the same thread's culture, so this assignment
            // leaves it unchanged.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
        }

        public void Application_BeginRequest(Object sender, EventArgs e)
        {
            NotifyBeginRequest(sender, e);
        }


        public void Application_PostRequestHandlerExecute(Object sender, EventArgs e)
        {
            // A page's auto-login (AutoLoginFilter) ends holding the session's read lock, which
            // RestHandlerDelegate releases only for REST requests. This is the last step that still
            // has the session (it is gone by EndRequest), on the page's thread.
            PRIVITORSession session = Context.Session?["defaultSession"] as PRIVITORSession;
            if (session != null && session.Lock.IsReadLockHeld)
                session.Lock.ExitReadLock();
        }

        public void Application_EndRequest(Object sender, EventArgs e)
        {
            NotifyEndRequest(sender, e);
        }

        public void Application_Error(Object sender, EventArgs e)
        {
            LogicContext context = LogicContext.Acquire(this.Context);

            // Grab the last error out of the buffer for display; note if it was a GARTANO-specific error
            if (context.SessionLock != null)
            {
                // The write lock keeps concurrent requests in the same session from racing on
                // LastError.
                context.SessionLock.EnterWriteLock();
                try
                {
                    var err = Server.GetLastError();
                    // Only a WebAccessException wrapped as the inner exception counts as a web
                    // access error; anything else is stored as it is.
                    var waerr = err.InnerException as WebAccessException;
                    if (waerr != null)
                    {
                        context.Session["LastError"] = waerr;
                        // SECURITY: Don't bubble up top-level errors (e.g. file uploads)
                        // otherwise, in the default case, the service stack throws a runtime exception and
                        // the thing craps out; we want to close out the connection so the thing doesn't hang
                        this.Context.ClearError();
                    }
                    else
                    {
                        context.Session["LastError"] = err;
                    }
                }
                finally
                {
                    context.SessionLock.ExitWriteLock();
                }
            }

            // Every error ends in a redirect to the login page, including ones that are not stored
            // because no session lock was present.
            Response.Redirect("~/login.aspx?error=true", true);
            return;
        }


        public void Session_End(object sender, EventArgs e)
        {
            // The session vault is logged out silently at session end so the vault session does
            // not outlive the web session.
            IConnection connection = (Session["defaultSession"] as PRIVITORSession)?["Connection"] as IConnection;
            CyviRelAPI.Vault oVault = connection?.Vault;
            if (oVault != null)
            {
                oVault.LogOutSilent();
            }
        }

        public void Application_End(object sender, EventArgs e)
        {
			try
			{
				// Errors during key manager shutdown are swallowed so that application end cannot
				// throw.
				RSAKeyManager.AccessKeyManager(Application).Uninit();
			}
			catch(Exception except){
			}
        }

        #region Web Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        public override void Init()
        {
            base.Init();
        }
    }
}
