/*
 * Page class named login with an empty Page_Load; ASP.NET binds form1 to the markup form with that
 * ID.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using CyviRel.Web.Service;

namespace NORRARIA
{
    public class login : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
