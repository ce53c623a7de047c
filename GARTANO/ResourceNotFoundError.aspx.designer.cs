namespace GARTANO
{
    public partial class ResourceNotFoundErrorPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
    }
}
