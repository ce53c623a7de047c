/*
 * Code-behind with an empty Page_Load and no control fields, adding nothing to System.Web.UI.Page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace NORRARIA
{
    public class LoginiPad : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
