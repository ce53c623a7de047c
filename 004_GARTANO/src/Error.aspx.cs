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
            if (Session["error"] != null)
            {
                string error = Session["error"].ToString();
                errorDiv.InnerText = error;
            }
            else
            {
                errorDiv.InnerText = CyviRel.Web.Service.I18n.GetString("SessionNotEstablished");
            }
        }
    }
}
