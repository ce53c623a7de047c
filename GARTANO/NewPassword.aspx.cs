/*
 * Lets a user set a new password from a reset link whose query string carries username, expiration
 * and hash. Page_Load fills the localized texts and HTML-encodes the username. NewPassword_Click
 * validates the input, connects a separate server application and asks it to reset the password.
 * litError serves both as the message shown and as the error flag: any text in it stops or marks
 * the attempt as failed, and an empty one after the call switches the page to its success view.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyviRel.Web.Service;
using CyviRelAPI;
using PRIVITOR;
using MivaLia;

namespace GARTANO
{
    /// <summary>
    /// The cotrol logic for new password page.
    /// </summary>
    public partial class NewPassword : System.Web.UI.Page
    {
        public LogicContext LogicContext;

        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(Context);
            string username = Request.QueryString["username"];
            if (username == null)
            {
                username = "";
            }

            litInstructions.Text = string.Format(I18n.GetString("NewPassword.Instructions"), HttpUtility.HtmlEncode(username));
            litTitle.Text = I18n.GetString("NewPassword.Title");
            lblNewPassword.Text = I18n.GetString("NewPassword.NewPassword");
            lblConfirmPassword.Text = I18n.GetString("NewPassword.ConfirmPassword");
            btnNewPassword.Text = I18n.GetString("NewPassword.ChangePassword");
        }

        protected void NewPassword_Click(object sender, EventArgs e)
        {
            litError.Text = "";
            string newPassword = txtNewPassword.Text;
            string confirmPassword = txtConfirmPassword.Text;

            // A mismatch does not return yet; if a query parameter is also empty, that message
            // replaces this one.
            if (!newPassword.Equals(confirmPassword))
            {
                litError.Text = I18n.GetString("ChangePasswordDialog.NewPasswordsNotEqualError");
            }

            string username = Request.QueryString["username"];
            string expiration = Request.QueryString["expiration"];
            string resetToken = Request.QueryString["hash"];

            if (string.IsNullOrEmpty(username) ||
                string.IsNullOrEmpty(expiration) ||
                string.IsNullOrEmpty(resetToken))
            {
                litError.Text = I18n.GetString("Alerts.CannotBeEmpty");
            }

            // Any message set above stops the attempt here, before the server is contacted.
            if (!string.IsNullOrEmpty(litError.Text))
            {
                return;
            }

            try
            {
                // A new connection is made on each click, as the logged-on Windows user, to the
                // server, protocol and endpoint taken from the options; it is separate from any
                // vault session in LogicContext.
                CyviRelServerApplication mfaServerApp = new CyviRelServerApplicationClass();
                string networkAddress = LogicContext.Options.Server;
                mfaServerApp.Connect(
                    (MFAuthType.MFAuthTypeLoggedOnWindowsUser),
                    Missing.Value,
                    Missing.Value,
                    Missing.Value,
                    LogicContext.Options.ProtocolSequence,
                    networkAddress,
                    LogicContext.Options.Endpoint,
                    "",
                    true);

                mfaServerApp.LoginAccountOperations.ResetPassword(username, expiration, resetToken, newPassword);
            }
            catch(Exception errorSeen)
            {
                RESTError logError = new RESTError("Path", "GET", errorSeen);
                // The Literal renders raw HTML, so the message is encoded first and line breaks
                // are turned into <br /> tags.
                String errorText = HttpUtility.HtmlEncode(logError.Message).Replace("\n", "<br />");
                litError.Text = errorText;
            }

            // If no errors
            if (string.IsNullOrEmpty(litError.Text))
            {
                // On success the inputs are cleared and the entry rows and button are hidden,
                // leaving only the centred confirmation text.
                txtNewPassword.Text = "";
                txtConfirmPassword.Text = "";
                rowNewPassword.Visible = false;
                rowConfirmPassword.Visible = false;
                btnNewPassword.Visible = false;
                litTitle.Text = "";
                litInstructions.Text = I18n.GetString("NewPassword.NewPasswordSet");
                rowInstructions.HorizontalAlign = HorizontalAlign.Center;
            }
        }
    }
}
