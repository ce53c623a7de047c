/*
 * Page class with an empty Page_Load; ASP.NET binds hdnCurrentUrl to the hidden input of that ID
 * in the markup.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace NORRARIA
{
    public class DefaultiPad : System.Web.UI.Page
    {
        protected HtmlInputHidden hdnCurrentUrl;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
