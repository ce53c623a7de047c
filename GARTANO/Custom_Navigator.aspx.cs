/*
 * Code-behind for the custom navigator page: it sets the master page's layout to CustomNavigator
 * during PreRender, so the value is set after the master's Page_Load has assigned LayOut from
 * settings.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    public class CustomNavigator : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            PreRender += new EventHandler(Listing_PreRender);
        }
        /// <summary>
        /// Sets GARTANO Master page layout
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Listing_PreRender(object sender, EventArgs e)
        {
            GARTANOMaster Ref = ((GARTANOMaster)Master);
            Ref.LayOut = (int)MivaLia.Settings.LayOut.CustomNavigator;

        }
    }
}
