namespace GARTANO
{
    public partial class GARTANOMaster
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdnUserName;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdnDomain;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdnCurrentUrl;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
    }
}
