namespace GARTANO
{
    public partial class SkydriveRedirect
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
