/*
 * Lets a user who is logged on to the application pick a vault. Without that logon, the request
 * goes to Login.aspx with the same query string. With a vault parameter, it logs in to that vault
 * and redirects to the url parameter if Helper.IsLocalUrl accepts it, otherwise to Default.aspx.
 * Without one, it adds a link per vault of the connection to vaultList.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MivaLia;
using CyviRelAPI;

namespace GARTANO
{
    public partial class Vaults : System.Web.UI.Page
    {
        public LogicContext LogicContext { get; protected set; }
        public string Message { get; protected set; }
        public string ErrorMessage { get; protected set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(Context);

            if (!LogicContext.IsLoggedOnToApplication)
            {
                Context.Response.Redirect("Login.aspx" + Context.Request.Url.Query);
                return;
            }

            if (Context.Request["vault"] != null)
            {
                LogicContext.LogInToVault(Context.Request["vault"]);
                if (!string.IsNullOrEmpty(Context.Request.QueryString["url"]) && PRIVITOR.Utils.Helper.IsLocalUrl(Context.Request, Context.Request.QueryString["url"]))
                {
                    Context.Response.Redirect(Context.Request.QueryString["url"]);
                    return;
                }
                Context.Response.Redirect("Default.aspx");
                return;
            }
            foreach (VaultOnServer vault in LogicContext.Connection.Vaults)
            {

                string url = "vault=" + vault.GUID;

                // Url.Query already starts with '?'; for example, an empty query gives "?vault=G",
                // and "?url=x" gives "?url=x&vault=G".
                if (Context.Request.Url.Query == "")
                    url = "?" + url;
                else
                {
                    url = Context.Request.Url.Query + "&" + url;
                }

                HyperLink vaultLink = new HyperLink()
                {
                    Text = vault.Name,
                    NavigateUrl = url,
                    Target = "_top"
                };

                vaultList.Controls.Add(vaultLink);
            }
        }
    }
}
