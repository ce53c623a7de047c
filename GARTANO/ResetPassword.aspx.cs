/*
 * Lets a user who cannot sign in request a password reset by user name or email address. When the
 * page is opened from a link that carries a username parameter, the request is forwarded with its
 * whole query string to NewPassword.aspx. Otherwise Page_Load fills the localized labels and
 * stores the LogicContext. The button handler then uses that context's server options to connect
 * as the logged-on Windows user and file the reset request. On success the form turns into a
 * confirmation that echoes only what was entered. On failure an encoded error message is shown.
 */
using System;
using CyviRel.Web.Service;

namespace GARTANO
{
    public class ResetPassword : System.Web.UI.Page
    {
        public MivaLia.LogicContext LogicContext;
        protected System.Web.UI.HtmlControls.HtmlForm formResetPassword;
        protected System.Web.UI.WebControls.Table tblResetPassword;
        protected System.Web.UI.WebControls.TableRow cyvirelLogo;
        protected System.Web.UI.WebControls.TableRow forgotPasswordTitle;
        protected System.Web.UI.WebControls.Literal litTitle;
        protected System.Web.UI.WebControls.Literal litInstructions;
        protected System.Web.UI.WebControls.TableRow rowUsername;
        protected System.Web.UI.WebControls.Label lblUsername;
        protected System.Web.UI.WebControls.TextBox txtUsername;
        protected System.Web.UI.WebControls.Literal litEnteredUsername;
        protected System.Web.UI.WebControls.TableRow rowOr;
        protected System.Web.UI.WebControls.Literal litOr;
        protected System.Web.UI.WebControls.TableRow rowEmail;
        protected System.Web.UI.WebControls.Label lblEmailAddress;
        protected System.Web.UI.WebControls.TextBox txtEmailAddress;
        protected System.Web.UI.WebControls.Literal litEnteredEmailAddress;
        protected System.Web.UI.WebControls.TableRow resetbutton;
        protected System.Web.UI.WebControls.Button btnResetPassword;
        protected System.Web.UI.WebControls.TableRow rowRequestSent;
        protected System.Web.UI.WebControls.Literal litRequestSent2;
        protected System.Web.UI.WebControls.Literal litError;

        /// <summary>
        /// Runs on postbacks too, before the click handler. It therefore resets the labels and
        /// hides rowRequestSent each time, and the handler can make the row visible again.
        /// </summary>
        protected void Page_Load(Object sender, EventArgs e)
        {

            // This page has been re-invoked by the server. Redirect to NewPassword.aspx
            if (Request.QueryString["username"] != null) 
            {
                // Redirect(string) ends the response, and the return guards the rest of the
                // method. Copying the query string unchanged passes username and any other
                // parameters through.
                Response.Redirect("NewPassword.aspx?" + Request.QueryString.ToString());
                return;
            }

            // ResetPassword_Click relies on this field because Load always precedes postback
            // events.
            LogicContext = MivaLia.LogicContext.Acquire(Context);

            litTitle.Text = I18n.GetString("PasswordReset.Title");
            litInstructions.Text = I18n.GetString("PasswordReset.Instructions");
            rowRequestSent.Visible = false;

            lblUsername.Text = I18n.GetString("PasswordReset.Username");
            litOr.Text = I18n.GetString("PasswordReset.Or");
            lblEmailAddress.Text = I18n.GetString("PasswordReset.EmailAddress");
            btnResetPassword.Text = I18n.GetString("PasswordReset.ResetPassword");

              
        }

        protected void ResetPassword_Click(Object sender, EventArgs e)
        {
            litError.Visible = false;
            rowRequestSent.Visible = false;

            // The mailed link names this site by web.config's SiteHostName, not by the request's Host header.
            string url = new UriBuilder(Request.Url) { Host = System.Configuration.ConfigurationManager.AppSettings["SiteHostName"] }.Uri.ToString();
            string username = txtUsername.Text;
            string emailAddress = txtEmailAddress.Text;

            // One of the two fields is enough. With both empty, the click does nothing and shows
            // no message.
            if (String.IsNullOrEmpty(username) && String.IsNullOrEmpty(emailAddress)) 
            {
                return; 
            }

            bool success = false;
            try
            {
                var application = new CyviRelAPI.CyviRelServerApplicationClass();
                string serverPath = LogicContext.Options.Server;
                // The requester is not logged in, so the connection uses the Windows identity the
                // web process runs under, with the protocol, server and endpoint from the page's
                // options.
                application.Connect(CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser,
                                    Type.Missing, Type.Missing, Type.Missing,
                                    LogicContext.Options.ProtocolSequence,
                                    serverPath,
                                    LogicContext.Options.Endpoint, "", true);
                application.LoginAccountOperations.CreatePasswordResetRequest(username, emailAddress, url, true);
                success = true;
            }
            catch (Exception ex)
            {
                // The exception goes through RESTError to get a message. That message is
                // HTML-encoded and then has its newlines turned into breaks, so "a\nb" displays as
                // two lines, "a<br />b".
                var errorResponse = new PRIVITOR.RESTError("Path", "GET", ex);
                var errorMessage = System.Web.HttpUtility.HtmlEncode(errorResponse.Message).Replace("\n", "<br />");
                litError.Text = errorMessage;
                litError.Visible = true;
            }


            if (success)
            {
                // Show the success message
                litInstructions.Text = I18n.GetString("PasswordReset.RequestSent");
                litRequestSent2.Text = I18n.GetString("PasswordReset.RequestSent2");
                rowRequestSent.Visible = true;
                rowOr.Visible = false;
                txtEmailAddress.Visible = false;
                txtUsername.Visible = false;
                btnResetPassword.Visible = false;
                // If both fields were filled, the user name wins: it is echoed encoded, and the
                // email row is hidden.
                if (!String.IsNullOrEmpty(username))
                {
                    litEnteredUsername.Text = System.Web.HttpUtility.HtmlEncode(username);
                    rowEmail.Visible = false;
                }
                else
                {
                    litEnteredEmailAddress.Text = System.Web.HttpUtility.HtmlEncode(emailAddress);
                    rowUsername.Visible = false;
                }
            }
        }
    }
}
