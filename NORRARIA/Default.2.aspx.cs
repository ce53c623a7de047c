/*
 * Page class adding no logic; ASP.NET binds form1 to the markup form whose ID is form1.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace NORRARIA
{
    public class Default : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
