/*
 * Sets the LayOut value of the GARTANOMaster master page to 5, from a PreRender handler that
 * Page_Load attaches.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    public partial class SearchListing : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            this.PreRender += new EventHandler(Listing_PreRender);
        }

        private void Listing_PreRender(object sender, EventArgs e)
        {
            GARTANOMaster master = (GARTANOMaster)Master;
            master.LayOut = 5;
        }
    }
}
