/*
 * Page class adding no logic; ASP.NET binds hdnCurrentUrl to the hidden input in the markup with
 * that ID.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace NORRARIA
{
    public class DefaultSP : System.Web.UI.Page
    {
        protected HtmlInputHidden hdnCurrentUrl;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
