/*
 * Exposes REST endpoints for the session lifecycle and per-session queries, all working through
 * the shared LogicContext. Application login can swap in the stored password for auto-login, and
 * then lists the vaults the user can reach. Vault login, logout, status checks and settings such
 * as the mobile-site choice, UI data and annotation keys follow from there. Login and
 * vault-listing paths run their lists through FilterAccessableVaults, which checks each vault's
 * configuration when the system-level CheckVaultAccess setting is on, then sorts the result. Under
 * SecurityFilter's rules a method without a MethodSecurity attribute falls back to the Vault
 * level, so endpoints such as UserID, SessionInfo or ComputerName expect LogicContext.Vault to be
 * set. Server probes build their own server application object rather than using the session's.
 */
using System;
using System.Web;
using System.Collections.Generic;

using PRIVITOR.RestFilters;
using PRIVITOR.Utils;

using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.Input;
using CyviRel.Web.Service.Registry;

using System.Collections;
using System.Linq;
using System.Security.AccessControl;
using System.Dynamic;
using Ionic.Zlib;
using System.IO.Compression;
using System.Media;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// REST handler for managing session related functions
    /// </summary>
    public class SessionHandler : RestHandler
    {
        /// <summary>
        /// Handler for ending an existing session. HTTP Verb DELETE
        /// </summary>
        /// <returns>True if successful, otherwise this method throws an exception</returns>
        [RestMethod("/session", Method = "DELETE", RequiresWriteLock = true)]
        [RestMethod("/sessionws", Method = "DELETE", RequiresWriteLock = true)]
        public PrimitiveType<bool> LogOut()
        {
            // Clears the stored mobile-site choice before logging out, so CanUseMobileSite on this
            // context reports null; LogoutImmediatly skips this step and keeps the choice.
            LogicContext.CanUseMobileSite = null;
            // The same logout call is used by LogoutImmediatly and by LogIn when the user can
            // reach no vault.
            LogicContext.LogOut(true);
            return true;
        }

        /// <summary>
        /// Handler for clearing object metadata cache.  HTTP Verb PUT
        /// </summary>
        [MethodSecurity(MethodSecurity.Vault)]
        [RestMethod("/session/clearCache", Method = "PUT", RequiresWriteLock = true)]
        public void ClearItemsInCache()
        {
            // LogIn(Vault) makes the same call after switching vaults, so no items cached for
            // another vault are reused.
            LogicContext.SessionMaintainer.ClearItems();
        }

        /// <summary>
        /// Handler for ending an existing session. HTTP Verb DELETE
        /// </summary>
        /// <returns>True if successful, otherwise this method throws an exception</returns>
        [RestMethod("/session/logoutimmediatly", Method = "DELETE", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<bool> LogoutImmediatly()
        {
            // Unlike LogOut, this needs no login at all (security None) and leaves
            // CanUseMobileSite unchanged.
            LogicContext.LogOut(true);
            return true;
        }

        /// <summary>
        /// Handler for starting a session. HTTP Verb PUT
        /// </summary>
        /// <param name="body">An Authentication object containing username and password to authenticate.
        /// This is passed as JSON in the request body</param>
        /// <returns>The vaults accessible in the started session</returns>
        [RestMethod("/session", Method = "PUT", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.None)]
        public Vault[] LogIn(Authentication body)
        {
            string encryptedPwd, strUser;
            // The system-level settings supply the stored user name and encrypted password that
            // the auto-login check compares against.
            MivaLia.Settings settings = new MivaLia.Settings();
            MivaLia.Settings.SystemLevelSettings systemSettings = settings.SystemLevel;
            encryptedPwd = systemSettings.EncryptedPassword;
            strUser = settings.SystemLevel.UserName;
            MivaLia.Options options = new MivaLia.Options(LogicContext);

            // Auto-login applies only when all of these hold: the posted user name equals the
            // configured system user, auto-login is on, and the posted password is exactly the
            // stored encrypted string and not empty. The encrypted value is then replaced by its
            // decrypted form. For example, a client that posts the stored encrypted value as its
            // password logs in with the real password; any other password is passed on unchanged.
            if (strUser.Equals(body.Username) && options.IsAutoLoginEnabled && encryptedPwd.Equals(body.Password) && body.Password.Length > 0)
            {
                body.Password = Security.Decrypt(encryptedPwd);
            }

            // Logs the session on to the application with the posted credentials, or with the
            // substituted ones; the vault list is then read from LogicContext.Connection.
            LogicContext.LogIn(body);

            System.Collections.Generic.IEnumerable<CyviRelAPI.VaultOnServer> onlineVaults = LogicContext.Connection.Vaults;

            // Converts the server's vault entries into Vault structs, using the two-argument
            // parseCollection that takes the session context.
            System.Collections.Generic.List<Vault> retObj = (Vault.parseCollection(onlineVaults, LogicContext));


            System.Collections.Generic.List<Vault> filteredVaults = new System.Collections.Generic.List<Vault>();
            // The empty list created above is simply replaced by the filtered, sorted result.
            filteredVaults = FilterAccessableVaults(retObj);

            // A login that can reach no vault counts as failed. The application login made above
            // is undone before AuthenticationFailedException is raised.
            if (filteredVaults.Count == 0)
            {
                LogicContext.LogOut(true);
                throw new AuthenticationFailedException();
            }

            return filteredVaults.ToArray();
        }


        /// <summary>
        /// Handler for fetching a list of online vaults in an CyviRel server. HTTP Verb GET
        /// </summary>
        /// <returns>A list of vaults in an CyviRel server</returns>
        [MethodSecurity(MethodSecurity.Application)]
        [RestMethod("/session/getonlinevaults", Method = "GET")]
        public Vault[] GetOnlineVaults()
        {
            // Lists vaults through the application object rather than the connection, then filters
            // and sorts them with FilterAccessableVaults.
            System.Collections.Generic.List<Vault> vaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());
            System.Collections.Generic.List<Vault> retVaults = new System.Collections.Generic.List<Vault>();
            retVaults = FilterAccessableVaults(vaults);

            return retVaults.ToArray();
        }

        /// <summary>
        /// Handler for fetching information about the current vault.
        /// </summary>
        /// <returns>A Vault object with the GUID and Name of the vault, or null if not logged in to a vault</returns>
        [MethodSecurity(MethodSecurity.Application)]
        [RestMethod("/session/vault")]
        public Vault GetVault()
        {
            // Returning null instead of throwing lets a client at Application level ask about the
            // vault before it has chosen one.
            if (LogicContext.IsLoggedOnToVault)
                return new Vault(LogicContext.Vault);
            else
                // The session has not been logged in to a vault yet.
                return null;
        }

        /// <summary>
        /// Handler for logging into a vault. HTTP Verb PUT
        /// </summary>
        /// <param name="vault">A Vault object containing GUID or name of the vault being accessed</param>
        /// <returns>Vault object logged into, only containing GUID and Name</returns>
        [MethodSecurity(MethodSecurity.Application)]
        [RestMethod("/session/vault", Method = "PUT", RequiresWriteLock = true)]
        public Vault LogIn(Vault vault)
        {
            string vaultGuid = vault.GUID;
            // A missing GUID is looked up by name, ignoring case: a requested name of "Docs"
            // matches a vault named "DOCS". If no name matches, FirstOrDefault gives null, and
            // that null is passed to LogInToVault.
            if (String.IsNullOrEmpty(vaultGuid))
                vaultGuid = LogicContext.CyviRelApplication.GetOnlineVaults().Cast<CyviRelAPI.VaultOnServer>()
                                            .Where(v => v.Name.ToLowerInvariant() == vault.Name.ToLowerInvariant()).Select(v => v.GUID).FirstOrDefault();

            LogicContext.LogInToVault(vaultGuid);
            // Drops the view settings and cached items of any vault used earlier, so none of them
            // carry over into the new vault.
            LogicContext.Session["ViewSettings"] = null;

            LogicContext.SessionMaintainer.ClearItems();

            // Answers with the vault now logged on, in the form GetVault reports it.
            return GetVault();
        }

        /// <summary>
        /// Handler for checking that the given credentials can log in to a vault. HTTP Verb PUT
        /// </summary>
        /// <param name="auth">An Authentication object containing the vault GUID and the credentials to check</param>
        /// <returns>True if the login succeeded, otherwise this method throws an exception</returns>
        [RestMethod("/session/checkVaultAccess", Method = "PUT")]
        public PrimitiveType<bool> CheckVaultAccess(Authentication auth)
        {

            // Has no MethodSecurity attribute, so the Vault default applies. The credentials are
            // tested by opening a separate vault login with the given auth type and logging it out
            // silently right away; the session's own vault login is not touched. A failed login
            // reaches the caller as the exception, rethrown unchanged.
            string vaultGuid = auth.VaultGuid;
            CyviRelAPI.MFAuthType authType = auth.GetMFAuthType();
            try
            {
                CyviRelAPI.Vault vault = LogicContext.CyviRelApplication.LogInAsUserToVault(vaultGuid, null, authType, auth.Username, auth.Password, auth.Domain);
                vault.LogOutSilent();
            }
            catch { throw; }

            return true;
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/session/(:guid)/vault", Method = "GET")]
        public PrimitiveType<bool> IsLoggedInToVault(string guid)
        {
            bool loggedIn = false;
            // Returns true only when the session is logged on to a vault and that vault's GUID
            // matches the path GUID according to Helper.CompareGUIDs. The && means
            // LogicContext.Vault is read only after the login check passes.
            if (LogicContext.IsLoggedOnToVault && Helper.CompareGUIDs(LogicContext.Vault.GetGUID(), guid))
            {
                loggedIn = true;
            }
            return loggedIn;
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/session/application", Method = "GET")]
        public PrimitiveType<bool> IsLoggedInToApplication()
        {
            // This endpoint needs no login, so a missing context answers false instead of
            // throwing.
            return LogicContext != null ? LogicContext.IsLoggedOnToApplication : false;
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/session/setusemobilesite", Method = "PUT", RequiresWriteLock = true)]
        public void ActivateMobileSiteUsage(string useMobileUsage)
        {
            // Convert.ToBoolean accepts "true" or "false" in any letter case and gives false for
            // null; any other text throws FormatException.
            LogicContext.CanUseMobileSite = Convert.ToBoolean(useMobileUsage);
        }

        [RestMethod("/session/canusemobilesite")]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<bool> CanUseMobileSite()
        {
            bool? canUseMobileSite = LogicContext.CanUseMobileSite;
            // The answer has three states: null when no choice is stored (for example after
            // LogOut), otherwise the stored true or false.
            if (!canUseMobileSite.HasValue)
                return null;
            return canUseMobileSite.Value;
        }

        [RestMethod("/session/userid")]
        public PrimitiveType<int> UserID()
        {
            // Needs a vault login under the Vault default; the user ID comes from the vault
            // session.
            return LogicContext.Vault.CurrentLoggedInUserID;
        }

        [RestMethod("/session/canforceundocheckout")]
        public PrimitiveType<bool> CanForceUndoCheckout()
        {
            return LogicContext.Vault.SessionInfo.CanForceUndoCheckout;
        }

        [RestMethod("/session/vaultguid")]
        public PrimitiveType<string> VaultGUID()
        {
            return LogicContext.Vault.GetGUID();
        }

        [RestMethod("/session/username")]
        public String UserName()
        {
            int uid = LogicContext.Vault.CurrentLoggedInUserID;
            // Finds the display name by looking up the current user ID in the built-in users value
            // list.
            return LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)CyviRelAPI.MFBuiltInValueList.MFBuiltInValueListUsers, uid).Name;
        }

        [RestMethod("/session/onlinevaults")]
        [MethodSecurity(MethodSecurity.Application)]
        public System.Collections.Generic.List<Vault> OnlineVaultList()
        {
            // Returns every online vault, sorted but not filtered, unlike VaultList and
            // GetOnlineVaults.
            System.Collections.Generic.List<Vault> vaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());
            vaults.Sort();
            return vaults;
        }

        /// <summary>
        /// Verifies vault-level access that is based on UI Settings,
        /// returns accessible vaults list
        /// <param name="vaults">Online vaults list</param>
        /// <returns>Filtered List of vaults</returns>
        /// </summary>
        private System.Collections.Generic.List<Vault> FilterAccessableVaults(System.Collections.Generic.List<Vault> vaults)
        {
            System.Collections.Generic.List<Vault> accessableVaults = new System.Collections.Generic.List<Vault>();
            // Reads the settings again to decide whether per-vault access checks apply at all.
            MivaLia.Settings initialSettings = new MivaLia.Settings();
            // A StructureHandler that shares this request's HTTP and logic contexts loads each
            // vault's configuration.
            StructureHandler structHandler = new StructureHandler() { HttpContext = this.HttpContext, LogicContext = this.LogicContext };
            MivaLia.Settings config;

            if (initialSettings.SystemLevel.CheckVaultAccess)
            {
                foreach (Vault vault in vaults)
                {
                    config = null;
                    // A vault whose configuration cannot be loaded is left out of the result
                    // instead of failing the whole request.
                    try
                    {
                        config = structHandler.GetConfiguration(vault.GUID);
                    }
                    catch (Exception) { continue; }

                    // Keeps only the vaults whose vault-level settings enable access.
                    if (config.VaultLevel.EnableVaultAccess)
                    {
                        accessableVaults.Add(vault);
                    }
                }
            }
            else
            {
                // With the check off, the caller's own list is used, so the sort below reorders
                // that list in place.
                accessableVaults = vaults;
            }

            if (accessableVaults != null && accessableVaults.Count > 0)
            {
                // Sorting uses Vault's own comparison.
                accessableVaults.Sort();
            }

            return accessableVaults;
        }

        [RestMethod("/session/vaults")]
        [MethodSecurity(MethodSecurity.Application)]
        public System.Collections.Generic.List<Vault> VaultList()
        {
            // Gives the same filtered, sorted content as GetOnlineVaults, returned as a list
            // instead of an array.
            System.Collections.Generic.List<Vault> vaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());

            System.Collections.Generic.List<Vault> filteredVaults = new System.Collections.Generic.List<Vault>();

            filteredVaults = FilterAccessableVaults(vaults);

            return filteredVaults;
        }


        [RestMethod("/session/computername")]
        public PrimitiveType<string> ComputerName()
        {
            // Needs a vault login; returns the local computer name the vault session reports.
            return LogicContext.Vault.SessionInfo.LocalComputerName;
        }


        [RestMethod("/session/computername", Method = "PUT", RequiresWriteLock = true)]
        public PrimitiveType<string> SetComputerName(string name)
        {
            // Sets the name on the connection, then reads it back from the vault session, so the
            // reply shows the value the session holds after the change.
            LogicContext.Connection.SetComputerName(name);
            return LogicContext.Vault.SessionInfo.LocalComputerName;
        }

        [MethodSecurity(MethodSecurity.Application)]
        [RestMethod("/session/password", Method = "PUT")]
        public void ChangePassword(PasswordChange pw)
        {
            // The password can be changed only when the options allow it; otherwise a localized
            // resource message is raised as a plain Exception.
            if ( LogicContext.Options.IsChangingPasswordAllowed )
                LogicContext.Vault.ChangePassword(pw.OldPassword, pw.NewPassword);
            else
            {
                string errorMessage = Helper.LoadResourceString(0, 26388, true);
                throw new Exception(errorMessage);
            }
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/session/publickey", Deprecated = true)]
        public PrimitiveType<string> PublicKey()
        {
            // Deprecated route that returns the server's public key as an XML string, from the
            // same per-application key manager that /server/publickey uses.
            return Utils.RSAKeyManager.AccessKeyManager(LogicContext.Application).GetPublicKeyAsXML();
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/server/publickey")]
        public PublicKey GetPublicKey()
        {
            return Utils.RSAKeyManager.AccessKeyManager(LogicContext.Application).GetPublicKey();
        }

        [RestMethod("/session/mackey", Method = "PUT", RequiresWriteLock = true)]
        [RestMethod("/session/filetransfermackey", Method = "PUT", RequiresWriteLock = true)]
        public PrimitiveType<string> FileTransferKey(string encryptedKey)
        {
            // Without a vault login, the key is sent back unused. Otherwise it is RSA-decrypted
            // with the server key and stored as the session's file-transfer MAC key. In both cases
            // the reply is the encrypted input.
            if (!LogicContext.IsLoggedOnToVault)
                return encryptedKey;

            byte[] keyAsBytes = Utils.RSAKeyManager.AccessKeyManager(LogicContext.Application).Decrypt(encryptedKey, false);
            LogicContext.SetFileTransferMACKey(keyAsBytes);
            return encryptedKey;
        }

        [RestMethod("/session/sessioninfo")]
        public CyviRel.Web.Service.Structs.SessionInfo SessionInfo()
        {
            SessionInfo sessionInfo = new SessionInfo(LogicContext.Vault.SessionInfo);

            // HasFullControlOfVault is set only when the user's vault roles contain every bit of
            // the FullControl flag. A COM error while reading the account leaves the flag at its
            // default, and the session info is still returned.
            try
            {
                CyviRelAPI.MFUserAccountVaultRole vaultRoles = LogicContext.Vault.UserOperations.GetUserAccount(sessionInfo.UserID).VaultRoles;
                if ((vaultRoles & CyviRelAPI.MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl) == CyviRelAPI.MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl)
                {
                    sessionInfo.HasFullControlOfVault = true;
                }
            }
            catch (System.Runtime.InteropServices.COMException) { }

            return sessionInfo;
        }

        [RestMethod("/server/status", Method = "GET")]
        [RestMethod("/session/serverconnectionstatus", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public StatusResponse IsServerConnectionPossible()
        {
            // Tests the connection with a new server application object, using the configured
            // server, endpoint and protocol sequence. On failure the reply gets HTTP 503 and the
            // error message, and nothing is thrown.
            try
            {
                CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
                app.TestConnectionToServer(LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);
            }
            catch (Exception ex)
            {
                this.HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.ServiceUnavailable;

                return new StatusResponse(false, ex.Message);
            }

            return new StatusResponse(true, "Test connection to server succeeded.");
        }

        [RestMethod("/session/sitepath")]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> SitePath()
        {
            HttpRequest httpRequest = this.HttpContext.Request;
            string host = httpRequest.Url.Host;
            int port = httpRequest.Url.Port;
            string portStr = (port == 80) ? "" : ":" + port;
            string appPath = httpRequest.ApplicationPath;
            string path = this.HttpContext.Request.Url.Scheme + "://" + host + portStr + appPath;
            path = Utils.Helper.PathAppendSlash(path);

            return path;
        }

        [RestMethod("/session", Method = "GET")]
        public SessionInfo GetSessionInfo()
        {
            // Gives the same data as SessionInfo, without the full-control check.
            return new SessionInfo(LogicContext.Vault.SessionInfo);
        }

        [RestMethod("/session/status", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public StatusResponse GetServerStatus()
        {
            // Runs the same test as IsServerConnectionPossible, but on failure it leaves the HTTP
            // status unchanged and reports the error only in the body.
            try
            {
                CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
                app.TestConnectionToServer(LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);
            }
            catch (Exception ex)
            {
                return new StatusResponse(false, ex.Message);
            }

            return new StatusResponse(true, "Test connection to server succeeded.");
        }

        [RestMethod("/server/vaults", Method = "GET")]
        [MethodSecurity(MethodSecurity.Application)]
        public Vault[] GetVaults()
        {
            // The "online" parameter defaults to false. If true, the reply is the filtered, sorted
            // list from GetOnlineVaults; if false, every online vault, unfiltered and unsorted.
            bool online = Parser.ParseBoolean(GetParameter("online", "false"), "online");
            if (online)
                return GetOnlineVaults();

            System.Collections.Generic.List<Vault> vaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());
            return vaults.ToArray();
        }

        [MethodSecurity(MethodSecurity.Application)]
        [RestMethod("/session/authenticationtoken", Method = "GET")]
        public PrimitiveType<string> GetAuthenticationToken()
        {
            // Prefers the current token over the stored one; an empty string means the session has
            // neither.
            if (LogicContext.CurrentAuthenticationToken != null)
                return LogicContext.CurrentAuthenticationToken.Encode();

            if (LogicContext.AuthenticationToken != null)
                return LogicContext.AuthenticationToken.Encode();

            // This is some kind of anonymous session then...
            return string.Empty;
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/server/authenticationtokens", Method = "POST")]
        public PrimitiveType<string> GetAuthenticationToken(Authentication auth)
        {
            // Encodes the posted credentials into a token without logging on with them.
            return auth.Encode();
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/server/vaults/(:guid)/status", Method = "GET")]
        public StatusResponse TestVaultAvailability(string guid)
        {
            // Guid.Parse accepts several GUID formats and throws FormatException on bad input.
            // ToString("B") turns it into the braced form, so a plain "xxxxxxxx-..." becomes
            // "{xxxxxxxx-...}". Unlike Convert.ToBoolean, bool.Parse throws on any "onlinecheck"
            // value other than true or false.
            Guid g = Guid.Parse(guid);
            string vaultGuid = g.ToString("B");
            bool onlineCheck = bool.Parse(GetParameter("onlinecheck", "false"));

            CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
            // A failed test reaches the caller as the exception from TestVaultAvailability, so
            // reaching the return means the test succeeded.
            app.TestVaultAvailability(vaultGuid, onlineCheck, LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);

            return new StatusResponse(true, "Vault availability test succeeded in vault " + vaultGuid);
        }

        [MethodSecurity(MethodSecurity.None)]
        [RestMethod("/server/version", Method = "GET")]
        public PrimitiveType<string> GetApiVersion()
        {
            // Reports the API version of a newly created server application object, not of the
            // session's own object.
            CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
            CyviRelAPI.CyviRelVersion version = app.GetAPIVersion();

            return version.Display;
        }

        [RestMethod("/session/templates/(id)/recent")]
        public List<ObjectTemplateSelectorItem> GetRecentlyUsedTemplates(string objectTypeParam)
        {
            // The object type taken from the path must parse as an integer; Parser is given the
            // name "Object type" to use in its error.
            int objectType = Parser.ParseInteger(objectTypeParam, "Object type");

            // Template dialog state is built from the session context, and the recent templates
            // are read for the given object type.
            TemplateDialogState dialogState = new TemplateDialogState(LogicContext);
            return dialogState.GetRecentTemplates(objectType);
        }

        [RestMethod("/session/templates/(id)/default")]
        public Dictionary<int, int> GetDefaultTemplates(string objectTypeParam)
        {
            int objectType = Parser.ParseInteger(objectTypeParam, "Object type");

            TemplateDialogState dialogState = new TemplateDialogState(LogicContext);
            return dialogState.GetDefaultTemplates(objectType);
        }

        [RestMethod("/session/uidata/(:key)", Method = "PUT")]
        public void StoreUIData(string key, bool state)
        {
            // Stores a boolean UI flag under the given key for the metadata card.
            UIDataForMetadatacard registry = new UIDataForMetadatacard(LogicContext);
            registry.WriteUIData(key, state);
        }

        [RestMethod("/session/uidata/(:key)", Method = "GET")]
        public System.Object GetUIData(string key)
        {
            UIDataForMetadatacard registry = new UIDataForMetadatacard(LogicContext);
            // Returns whatever is stored under the key, typed only as object.
            System.Object uiData = registry.GetUIData(key);
            return uiData;
        }

        [RestMethod("/vaults/(:guid)/annotationConfiguration", Method = "GET")]
        public AnnotationConfiguration GetAnnotationConfiguration(string guid)
        {
            CyviRelAPI.Vault vault = LogicContext.Vault;

            AnnotationConfiguration ann = new AnnotationConfiguration();
            // Only the vault this session is logged on to may be queried; any other GUID raises
            // "Invalid vault access".
            if (Helper.CompareGUIDs(vault.GetGUID(), guid))
            {
                try
                {
                    UIDataForAnnotations registry = new UIDataForAnnotations(LogicContext);
                    // Any exception while reading the annotationApp value is rethrown to the
                    // caller.
                    registry.GetValue("annotationApp").ToString();

                    ann.AnnotationObjectTypeID = -1;
                    ann.AnnotationClassID = -1;
                    ann.TargetObjectPropDefID = -1;
                    ann.TargetFilePropDefID = -1;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // AnnotationsEnabled is set only when none of the four IDs is -1.
                if (ann.AnnotationObjectTypeID != -1 && ann.AnnotationClassID != -1 &&
                    ann.TargetObjectPropDefID != -1 && ann.TargetFilePropDefID != -1)
                {
                    ann.AnnotationsEnabled = true;
                }
                return ann;
            }
            else
            {
                throw new Exception("Invalid vault access");
            }
        }

        [RestMethod("/vaults/annotationState", Method = "GET")]
        public string GetAnnotationState()
        {
          
            // Reads the annotationState key and returns the stored value's ToString form.
            UIDataForAnnotations registry = new UIDataForAnnotations(LogicContext);
            string value = registry.GetValue("annotationState").ToString();
            return value;
        }

        [RestMethod("/vaults/annotationState", Method = "POST")]
        public void SetAnnotationState(string state)
        {
            UIDataForAnnotations registry = new UIDataForAnnotations(LogicContext);
            // Writes the posted state under the annotationState key, which GetAnnotationState
            // reads.
            registry.CreateKey("annotationState", state);
        }

        [RestMethod("/vaults/annotationApp", Method = "GET")]
        public string CheckAnnotationApp()
        {
            UIDataForAnnotations registry = new UIDataForAnnotations(LogicContext);
            // Returns the annotationApp value's ToString form; SetAnnotationApp writes this key.
            object value = registry.GetValue("annotationApp");
            return value.ToString();
        }

        [RestMethod("/vaults/annotationApp", Method = "POST")]
        public void SetAnnotationApp(string appName)
        {
            UIDataForAnnotations registry = new UIDataForAnnotations(LogicContext);
            // Stores the posted application name under annotationApp, which CheckAnnotationApp and
            // GetAnnotationConfiguration read.
            registry.CreateKey("annotationApp", appName);
        }
    }
}
