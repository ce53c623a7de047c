namespace GARTANO
{
    public partial class WindowsLogin
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl InvalidVaultError;
    }
}
