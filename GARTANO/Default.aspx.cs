using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    /// <summary>
    /// Default Page for Vault Login Selection.
    /// </summary>
    public class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Empty: this page runs no server-side logic on load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
