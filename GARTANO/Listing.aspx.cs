/*
 * Picks the master layout in PreRender because the master's Page_Load sets SearchPane and LayOut
 * after this page's Load: the layout is Listing when the search pane is shown and ListOnly
 * otherwise.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    public class Listing : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            PreRender += new EventHandler(Listing_PreRender);           
        }

        private void Listing_PreRender(object sender, EventArgs e)
        {
            GARTANOMaster Ref = ((GARTANOMaster)Master);
            if (Ref.SearchPane)
            {
                Ref.LayOut = (int)MivaLia.Settings.LayOut.Listing;
            }
            else
            {
                Ref.LayOut = (int)MivaLia.Settings.LayOut.ListOnly;
            }
        }
    }
}
