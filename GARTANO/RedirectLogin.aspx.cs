using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    /// <summary>
    /// Redirects the user to the login.
    /// </summary>
    public partial class RedirectLogin : System.Web.UI.Page
    {
        /// <summary>
        /// Empty: this page runs no server-side logic on load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
