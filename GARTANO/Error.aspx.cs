/*
 * Shows the innermost message of the last error kept in the session, or a localized
 * session-not-established message when none is kept.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    public partial class ErrorPage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // NORRARIA.Global keeps the last error in the logical session, under "LastError".
            Exception lastError = MivaLia.LogicContext.Acquire(Context).Session["LastError"] as Exception;
            if (lastError != null)
            {
                // GetBaseException walks down the inner exceptions, so the root cause's message is
                // shown rather than a wrapper's.
                string error = lastError.GetBaseException().Message;
                errorDiv.InnerText = error;
            }
            else
            {
                errorDiv.InnerText = CyviRel.Web.Service.I18n.GetString("SessionNotEstablished");
            }
        }
    }
}
