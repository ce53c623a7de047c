/*
 * Page code-behind whose Page_Load does nothing, so no server-side logic runs here.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;

namespace GARTANO
{
    public partial class SkydriveRedirect : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        
        }
    }
}
