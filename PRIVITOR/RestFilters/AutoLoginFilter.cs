/*
 * A REST filter that tries the configured automatic logins before a method runs. Filter gets the
 * method's required security level from SecurityFilter and passes it to TryPerformAutoLogin. When
 * any security is required, that method logs in to the application; for vault-level methods it
 * then logs in to the configured vault, but only if that vault is in the user's vault list. Each
 * login switches the context to writer for the call and back to reader in a finally block. Filter
 * discards the result, and exceptions are swallowed.
 */
using System;
using System.IO;
using MivaLia;
using CyviRel.Web.Service.Extension;
using CyviRel.Web.Service;
using PRIVITOR.RestHandlers;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.Input;

namespace PRIVITOR.RestFilters
{
    public class AutoLoginFilter : IRestFilter
    {
        public void Filter(RestMethodInfo methodInfo, System.Web.HttpContext httpContext, LogicContext logicContext, ref Stream inputStream)
        {
            var security = new SecurityFilter();
            var requiredSecurity = security.RequiredSecurity(methodInfo);
            TryPerformAutoLogin(requiredSecurity, logicContext);
        }

        /// <summary>
        /// Returns true only when a vault login was performed and succeeded in this call. An
        /// existing vault login, a non-vault level, or a login to the application alone all return
        /// false, even if the user is logged in afterwards.
        /// </summary>
        public static bool TryPerformAutoLogin(MethodSecurity level, LogicContext logicContext)
        {
            bool loginSucceeded = false;
            try
            {
                if (level != MethodSecurity.None && !logicContext.IsLoggedOnToApplication)
                {
                    TryPerformApplicationLogin(logicContext);
                }
                // This also covers level None with no existing login, which returns false without
                // trying the vault.
                if (!logicContext.IsLoggedOnToApplication)
                {
                    return false; // Automatic login failed.
                }

                if (level == MethodSecurity.Vault)
                {
                    // A vault login is attempted when a vault object exists but is not logged in,
                    // or when the context reports no vault login.
                    if ((logicContext.Vault != null && !logicContext.Vault.LoggedIn) || !logicContext.IsLoggedOnToVault)
                    {
                        loginSucceeded = TryPerformVaultLogin(logicContext);
                    }
                }
            }
            catch (Exception)
            {
                // keep it silent.
            }

            return loginSucceeded;
        }

        /// <summary>
        /// Does nothing unless auto login is enabled and a username is configured.
        /// AutoLoginWindowsUser selects the Windows-user authentication type; otherwise the
        /// specific-user type is used.
        /// </summary>
        protected static void TryPerformApplicationLogin(LogicContext logicContext)
        {
            // If there is a username for auto login, then lets take it into use.
            if (!string.IsNullOrEmpty(logicContext.Options.AutoLoginUsername)
                && logicContext.Options.IsAutoLoginEnabled)
            {
                CyviRelAPI.MFAuthType type = CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser;
                if (logicContext.Options.AutoLoginWindowsUser)
                {
                    type = CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser;
                }

                // Open reader session, can't use these applications settings without upgrading.
                logicContext.UpgradeToWriter();
                // The finally block returns the context to reader mode even if LogIn throws; the
                // exception then reaches TryPerformAutoLogin's catch.
                try
                {
                    logicContext.LogIn(new Authentication(logicContext.Options.AutoLoginUsername, logicContext.Options.AutoLoginPassword, logicContext.Options.AutoLoginDomain, type));
                }
                finally
                {
                    logicContext.DowngradeToReader();
                }

            }
        }

        /// <summary>
        /// Needs auto login to be enabled and a configured vault. The vault must appear, compared
        /// with ==, in the list that SessionHandler.VaultList returns for the current HTTP context;
        /// otherwise the result is false.
        /// </summary>
        protected static bool TryPerformVaultLogin(LogicContext logicContext)
        {
            bool loginSucceeded = false;

            // Check for auto login for vault.
            if (!string.IsNullOrEmpty(logicContext.Options.AutoLoginVault)
                && logicContext.Options.IsAutoLoginEnabled)
            {
                // Ensure that the desired vault is in vault list.
                var httpCtx = System.Web.HttpContext.Current;
                var sessionHandler = RestHandler.Acquire<SessionHandler>(httpCtx);
                var vaults = sessionHandler.VaultList();
                bool vaultAccessibleByUser = false;
                foreach (var vault in vaults)
                {
                    if (vault.GUID == logicContext.Options.AutoLoginVault)
                    {
                        vaultAccessibleByUser = true;
                        break;
                    }
                }

                if (!vaultAccessibleByUser)
                {
                    return loginSucceeded;
                }

                logicContext.UpgradeToWriter();
                try
                {
                    logicContext.LogInToVault(logicContext.Options.AutoLoginVault);
                    // This is set only after LogInToVault returns. If that call throws, the
                    // finally block still downgrades and the exception goes to the caller.
                    loginSucceeded = true;
                }
                finally
                {
                    logicContext.DowngradeToReader();
                }
            }

            return loginSucceeded;
        }
    }
}
