namespace GARTANO
{
    public partial class Vaults
    {
        protected global::System.Web.UI.WebControls.Label username;

        protected global::System.Web.UI.WebControls.PlaceHolder vaultList;
    }
}
