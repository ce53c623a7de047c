namespace GARTANO
{
    public partial class WebServiceSSO
    {
        protected global::System.Web.UI.WebControls.Literal litError;
    }
}
