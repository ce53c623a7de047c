using System;

using System.Web;
using System.Web.UI;

namespace GARTANO
{
    /// <summary>
    /// Authenticated By Plugin Authentication.
    /// </summary>
    public class PluginAuthentication : System.Web.UI.Page
    {
        /// <summary>
        /// Empty: this page runs no server-side logic on load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
