using CyviRel.Web.Service;
using CyviRelAPI;
using MivaLia;
using static MivaLia.Settings;
using PRIVITOR;
using PRIVITOR.RestHandlers;
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GARTANO
{
    /// <summary>
    /// Handles the logic behind the configuration aspx page.
    /// </summary>
    public class Configuration : System.Web.UI.Page
    {
        public LogicContext LogicContext;
        protected bool IsSystemAdministrator;

        /// <summary>
        /// When the page starts to load, acquires the context that would be used for logic across the pages.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(Context);
        }

        #region Methods

        /// <summary>
        /// Check whether the IP is within subnet.
        /// </summary>
        /// <returns>Returns true/false depending on the result.</returns>
        protected bool IsInSubnet()
        {
            bool isInSubnet = false;
            SystemLevelSettings settings = LogicContext.Settings.SystemLevel;

            if (string.IsNullOrEmpty(settings.IpRange))
            {
                isInSubnet = true;
            }
            else
            {
                var networkAddress = LogicContext.Settings.SystemLevel.IpRange;
                var clientHost = HttpContext.Current.Request.UserHostAddress;
                try
                {
                    var addressParts = networkAddress.Split('/');

                    if(addressParts.Length == 2)
                    {
                        int networkAddrValue = BitConverter.ToInt32(System.Net.IPAddress.Parse(addressParts[0]).GetAddressBytes(), 0);
                        int clientAddrValue = BitConverter.ToInt32(System.Net.IPAddress.Parse(clientHost).GetAddressBytes(), 0);

                        int mask = System.Net.IPAddress.HostToNetworkOrder(-1 << (32 - int.Parse(addressParts[1])));

                        isInSubnet = (networkAddrValue & mask) == (clientAddrValue & mask);
                    }
                    else
                    {
                        isInSubnet = false;
                    }
                }
                catch
                {
                    isInSubnet = false;
                }
            }
                
            return isInSubnet;
        }
        /// <summary>
        /// Check wether the user is system administrator or not.
        /// </summary>
        /// <returns>Returns true/false depending on the result.</returns>
        protected bool CheckForSystemAdministrator()
        {
            try
            {
                if (LogicContext.Vault != null)
                {
                    var loginAccount = LogicContext.CyviRelApplication.LoginAccountOperations.GetLoginAccount(LogicContext.Vault.SessionInfo.AccountName);
                    var accountRoles = loginAccount.ServerRoles;
                    var adminRole = (accountRoles & MFLoginServerRole.MFLoginServerRoleSystemAdministrator);
                    return (adminRole == MFLoginServerRole.MFLoginServerRoleSystemAdministrator);
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Logs out the session and redirects to the login page.
        /// </summary>
        /// <param name="isNonAdmin"></param>
        protected void LogoutInvalidSession(bool isNonAdmin)
        {
            var target = string.Empty;
            {
                SessionHandler sessionHandler = RestHandler.Acquire<SessionHandler>(Context);
                sessionHandler.LogOut();

                if (isNonAdmin)
                {
                    target = "login.aspx?target=config&error=NA";
                }
                else
                {
                    target = "login.aspx?target=config";
                }

                
            }
            Response.Redirect(target, true);

        }

        #endregion
    }
}
