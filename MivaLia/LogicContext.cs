/*
 * Builds the per-request logic context for a web service. Acquire takes credentials from an
 * encoded token, from username and password parameters, or from a bearer header, then logs in. It
 * caches the resulting PRIVITORSession in the ASP.NET cache under a key built from every
 * credential field, so later requests with identical credentials reuse the same login. Connection,
 * authentication token and flags are stored inside that session object, so every context built on
 * it sees the same state. A global lock guards cache lookup and default-session creation, and
 * cache expiry logs the vault out through SessionRemovedCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using System.Web.Configuration;
using System.Runtime.InteropServices;
using System.Threading;

using CyviRel.Web.Service.Context;
using System.Security.AccessControl;
using Authentication = CyviRel.Web.Service.Structs.Input.Authentication;
using PRIVITOR.Utils;
using CyviRel.Web.Service.Structs;
using System.Web.SessionState;
using CyviRel.Web.Service.Context.Connection;
using CyviRel.Web.Service;

namespace MivaLia
{
	/// <summary>
	/// Pairs one request's HttpContext with a PRIVITORSession. Apart from the lazily built Options
	/// and Settings, the ReadOnly flag and the application reference, its state is read from and
	/// written to that session object.
	/// </summary>
	public class LogicContext : IDisposable, CyviRel.Web.Service.Extension.ILogicContext
    {
        /// <summary>
        /// Application state shared by all requests; holds the "Version" string and per-user lock
        /// objects keyed by vault user ID.
        /// </summary>
        private HttpApplicationState m_Application;
        /// <summary>
        /// May be null when the request has no ASP.NET session and no session was passed in,
        /// because the constructor returns early in that case.
        /// </summary>
        private PRIVITORSession m_Session;

        /// <summary>
        /// Built on first access of Options and disposed by Dispose.
        /// </summary>
        private Options m_optionsCache;
        /// <summary>
        /// Fixed on first access; see Settings for why a read before vault login keeps a vault-less
        /// instance.
        /// </summary>
        private Settings m_settingsCache;

        /// <summary>
        /// Gets existing LogicContext or creates new one
        /// </summary>
        /// <returns></returns>
        public static LogicContext Acquire(HttpContext context)
        {
            object authorizationLock = null;
            // Sources are tried in order: encoded token, username and password, bearer header. The
            // bearer path returns null even when it handles the request, so it also ends in a
            // default context below.
            Authentication authentication = LogicContext.GetAuthenticationFromToken(context) ?? LogicContext.GetAuthenticationFromRequest(context) ?? LogicContext.GetAuthorizationFromToken(context);
            // With no credentials the context falls back to the per-ASP.NET-session default
            // session.
            if (authentication == null)
                return new LogicContext(context);
            // Braces are added only where missing, e.g. "1234" becomes "{1234}" and "{1234}" stays
            // unchanged, so both spellings map to the same cache key.
            if (!string.IsNullOrEmpty(authentication.VaultGuid))
            {
                if (authentication.VaultGuid[0] != '{')
                    authentication.VaultGuid = "{" + authentication.VaultGuid;
                if (authentication.VaultGuid[authentication.VaultGuid.Length - 1] != '}')
                    authentication.VaultGuid += "}";
            }
            if (authentication.authenticationType == Authentication.AuthType.SSO)
            {
                // HttpContext.Current is read here rather than the context argument. The Windows
                // SID string replaces any supplied username, so SSO cache keys are per Windows
                // account.
                WindowsIdentity current = HttpContext.Current.User.Identity as WindowsIdentity;
                if (current == null || current.User == null)
                    throw new PRIVITOR.AuthenticationFailedException();
                authentication.Username = current.User.Value;
            }
            // Every credential field, including password and session ID, is part of the key, so
            // any differing field produces a separate cached session and a separate login.
            string key = string.Format("u={0}&p={1}&d={2}&t={3}&v={4}&c={5}&url={6}&e={7}&m={8}&id={9}", new object[]
      {
        authentication.Username,
        authentication.Password,
        authentication.Domain,
        authentication.AuthenticationType,
        authentication.VaultGuid,
        authentication.ComputerName,
        authentication.URL,
        authentication.Expiration,
        authentication.Method,
        authentication.SessionID
      });
            bool authorizationTaken = false;
            LogicContext result;
            try
            {
                // The global lock serializes lookup and creation, so two requests with the same
                // key cannot both miss the cache and log in twice.
                Monitor.Enter(authorizationLock = PRIVITORSession.GlobalSessionLock, ref authorizationTaken);
                // A hit reuses the existing login without calling LogIn again.
                PRIVITORSession cachedSession = (PRIVITORSession)context.Cache.Get(key);
                if (cachedSession != null)
                {
                    result = new LogicContext(context, cachedSession);
                }
                else
                {
                    PRIVITORSession privitorSession = new PRIVITORSession();
                    LogicContext logicContext = new LogicContext(context, privitorSession);
                    // LogIn throws on failed credentials; that exception propagates after the
                    // finally releases the lock.
                    logicContext.LogIn(authentication);
                    logicContext.AuthenticationToken = authentication;
                    try
                    {
                        if (!string.IsNullOrEmpty(authentication.VaultGuid))
                            logicContext.LogInToVault(authentication.VaultGuid);
                    }
                    catch
                    {
                        // A vault login failure returns the already logged-in context without
                        // caching it and without applying the ReadOnly flags below. The next
                        // request with the same credentials therefore logs in again.
                        return logicContext;
                    }
                    int timeout = 0;
                    // The cache lifetime follows the ASP.NET session timeout. For example, a
                    // 20-minute session timeout gives a 20-minute sliding expiration.
                    if (context != null && context.Session != null)
                        timeout = context.Session.Timeout;
                    // Only the sliding-expiration branch registers SessionRemovedCallback. The
                    // plain indexer insert never expires by time and has no callback.
                    if (timeout > 0)
                        context.Cache.Insert(key, privitorSession, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(timeout), CacheItemPriority.High, LogicContext.SessionRemovedCallback);
                    else
                        context.Cache[key] = privitorSession;
                    result = logicContext;
                }
            }
            finally
            {
                if (authorizationTaken)
                    Monitor.Exit(authorizationLock);
            }
            // Requests without a session ID get a read-only session. The flag is set on the
            // session object, which is shared with other requests using the same key.
            result.ReadOnlySession = authentication.SessionID == null;
            result.ReadOnly = authentication.ReadOnly;
            return result;
        }


        /// <summary>
        /// Each value is looked up by a header-style name and a parameter name through
        /// Helper.GetRequestParameter. A non-empty username is required, but an empty password is
        /// accepted.
        /// </summary>
        private static Authentication GetAuthenticationFromRequest(HttpContext context)
        {
            string username = Helper.GetRequestParameter(context, "X-Username", "username");
            string password = Helper.GetRequestParameter(context, "X-Password", "password");
            if (string.IsNullOrEmpty(username) || password == null)
                return null;
            Authentication authentication = new Authentication();
            authentication.Username = username;
            authentication.Password = password;
            bool result;
            // When windowsUser parses as a boolean, authType is ignored, and the domain is read
            // only if the value is true.
            if (bool.TryParse(Helper.GetRequestParameter(context, "X-WindowsUser", "windowsUser"), out result))
            {
                authentication.WindowsUser = new bool?(result);
                if (authentication.WindowsUser.Value)
                    authentication.Domain = Helper.GetRequestParameter(context, "X-Domain", "domain");
            }
            else
            {
                // Missing authType defaults to "automatic". Only the four listed values are taken,
                // compared case-insensitively and stored lowercased: "Windows" becomes "windows",
                // while an unlisted value leaves AuthenticationType unset.
                string str = Helper.GetRequestParameter(context, "X-AuthType", "authType") ?? "automatic";
                if (((IEnumerable<string>)new string[4]
        {
          "cyvirel",
          "windows",
          "sso",
          "automatic"
        }).Contains<string>(str.ToLower()))
                    authentication.AuthenticationType = str.ToLower();
            }
            authentication.VaultGuid = Helper.GetRequestParameter(context, "X-Vault", "vault");
            authentication.ComputerName = Helper.GetRequestParameter(context, "X-ComputerName", "computername");
            authentication.SessionID = Helper.GetRequestParameter(context, "X-SessionID", "sessionID");
            return authentication;
        }

        /// <summary>
        /// The encoded token is the base. The vault from the request is used only when the token
        /// has none, while a non-empty computer name or session ID from the request overrides the
        /// token's value.
        /// </summary>
        private static Authentication GetAuthenticationFromToken(HttpContext context)
        {
            string requestParameter = Helper.GetRequestParameter(context, "X-Authentication", "auth");
            if (string.IsNullOrEmpty(requestParameter))
                return null;
            Authentication authentication = Authentication.Decode(requestParameter);
            if (string.IsNullOrEmpty(authentication.VaultGuid))
                authentication.VaultGuid = Helper.GetRequestParameter(context, "X-Vault", "vault");
            string computerName = Helper.GetRequestParameter(context, "X-ComputerName", "computername");
            if (!string.IsNullOrEmpty(computerName))
                authentication.ComputerName = computerName;
            string sessionID = Helper.GetRequestParameter(context, "X-SessionID", "sessionID");
            if (!string.IsNullOrEmpty(sessionID))
                authentication.SessionID = sessionID;
            return authentication;
        }

        /// <summary>
        /// For a bearer Authorization header, the OAuth plugin's handler processes the current
        /// request with a default X-Action of "verifytoken". The method itself returns null in
        /// every case, and any exception on the way becomes UnauthorizedAccessException.
        /// </summary>
        private static Authentication GetAuthorizationFromToken(HttpContext context)
        {
            
            try
            {
                var s = context.Request.Headers["Authorization"];
                if (s != null && s.ToLower().StartsWith("bearer"))
                {
                    string pluginId = "CyviRel.AuthenticationProviders.OAuth";
                    // A fresh, uncached session is used only to reach the plugin collection; it is
                    // discarded afterwards.
                    PRIVITORSession   session = new PRIVITORSession();
                    LogicContext logic = new LogicContext(context, session);
                    PluginCollection plugins = PluginCollection.Acquire(logic);
                    PluginInstance plugin = plugins[pluginId];
                    ServerCommunicationProxy serverComm = new ServerCommunicationProxy(plugin.PluginInfo, context.Request.Headers["X-Vault"] != null ? context.Request.Headers["X-Vault"] : null);
                    IHttpHandler handler = plugin.Plugin.CreateHandler(plugin.Configuration, plugin.Endpoint, serverComm);
                    string action = context.Request.Headers["X-Action"] != null && context.Request.Headers["X-Action"].Length > 0 ? context.Request.Headers["X-Action"] : "verifytoken";
                    context.Request.Headers.Add("X-Action", action);
                    handler.ProcessRequest(context);
                }

            }
            catch (Exception)
            {
                throw new UnauthorizedAccessException();
            }
            return null;
        }

        /// <summary>
        /// Passing a null session makes the main constructor fall back to the per-ASP.NET-session
        /// default session.
        /// </summary>
        private LogicContext(HttpContext context)
          : this(context, null)
        {
        }

        private LogicContext(HttpContext context, PRIVITORSession session)
        {
            this.HttpContext = context;
            this.m_Application = context.Application;
            this.m_Session = session;
            // Without an ASP.NET session nothing further is set up: no default session is created
            // and InitSession is not called.
            if (System.Web.HttpContext.Current.Session == null)
                return;
            if (this.m_Session == null)
            {
                object defaultSessionLock = null;
                bool defaultSessionLockTaken = false;
                try
                {
                    // The global lock keeps concurrent first requests in one ASP.NET session from
                    // each creating their own default session.
                    Monitor.Enter(defaultSessionLock = PRIVITORSession.GlobalSessionLock, ref defaultSessionLockTaken);
                    this.m_Session = (PRIVITORSession)System.Web.HttpContext.Current.Session["defaultSession"];
                    if (this.m_Session == null)
                    {
                        this.m_Session = new PRIVITORSession();
                        // Marks this session so IsDefaultContext can tell it apart from
                        // credential-based cached sessions.
                        this.m_Session["IsDefaultContext"] = true;
                        System.Web.HttpContext.Current.Session["defaultSession"] = this.m_Session;
                    }
                }
                finally
                {
                    if (defaultSessionLockTaken)
                        Monitor.Exit(defaultSessionLock);
                }
            }
            // Runs for every context; repeated calls return early once the session has been
            // initialized.
            this.InitSession();
        }

        /// <summary>
        /// Cache callback registered by Acquire. Only expiry triggers vault logout; removal for any
        /// other reason, or a value that is not a PRIVITORSession, leaves the connection alone.
        /// </summary>
        public static void SessionRemovedCallback(string key, object value, CacheItemRemovedReason reason)
        {
            PRIVITORSession privitorSession = value as PRIVITORSession;
            if (privitorSession == null || reason != CacheItemRemovedReason.Expired)
                return;
            CyviRelAPI.Vault vault = null;
            try
            {
                // Failures reading the connection are swallowed, so a missing or broken connection
                // simply skips logout.
                vault = ((IConnection)privitorSession["Connection"]).Vault;
            }
            catch (Exception )
            {
            }
            if (vault == null || !vault.LoggedIn)
                return;

            vault.LogOutSilent();
        }

        /// <summary>
        /// Uses double-checked initialization: the cheap check avoids the lock, and the check under
        /// the writer lock stops a second thread from repeating the work if it initialized the
        /// session while this one waited.
        /// </summary>
        public void InitSession()
        {
            if ((bool)(this.Session.GetOrAdd("isInitialized", (Func<string, object>)(s => (object)false))))
                return;
            Action action = this.AcquireWriterLock();
            if ((bool)(this.Session.GetOrAdd("isInitialized", (Func<string, object>)(s => (object)false))))
            {
                // The release action from AcquireWriterLock must be called on every exit path,
                // including this early return.
                action();
                return;
            }
            bool readOnlySession = this.ReadOnlySession;
            // The read-only flag is cleared while defaults are written and restored afterwards. If
            // LoadDefaultSessionSettings throws, it stays false.
            this.ReadOnlySession = false;
            object registryLock = new object();
            // A fresh registry lock object replaces any previous one and is held while defaults
            // load.
            this.Session["RegistryLock"] = registryLock;
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = registryLock, ref lockTaken);
                try
                {
                    this.LoadDefaultSessionSettings();
                    this.Session["isInitialized"] = true;
                    this.ReadOnlySession = readOnlySession;
                }
                finally
                {
                    // Releases the session writer lock before the registry monitor is exited in
                    // the outer finally.
                    action();
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Automatic mode tries both types, CyviRel user first, then Windows user. The order is
        /// reversed when the system login mode setting is on or the username looks like a Windows
        /// name. Any other mode yields a single entry: Windows for Windows and CyviRel otherwise.
        /// </summary>
        public List<CyviRelAPI.MFAuthType> GetAuthTypePriority(Authentication auth)
        {
            List<CyviRelAPI.MFAuthType> mfAuthTypeList = new List<CyviRelAPI.MFAuthType>();
            if (auth.authenticationType == Authentication.AuthType.Automatic)
            {
                mfAuthTypeList.Add(CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser);
                mfAuthTypeList.Add(CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser);
                if (this.Settings.SystemLevel.LoginMode || auth.IsWindowsUsername)
                    mfAuthTypeList.Reverse();
            }
            else
                mfAuthTypeList.Add(auth.authenticationType == Authentication.AuthType.Windows ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser : CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser);
            return mfAuthTypeList;
        }

        /// <summary>
        /// Non-SSO logins use BasicConnection with system-level settings; SSO without a plugin uses
        /// WindowsConnection; SSO naming a plugin throws NotImplementedException.
        /// </summary>
        public CyviRelAPI.MFServerConnection LogIn(Authentication auth)
        {
            string authority = System.Web.HttpContext.Current.Request.Url.Authority;
            if (auth.authenticationType != Authentication.AuthType.SSO)
            {
                BasicConnection connection = new BasicConnection(authority, this.Options);
                CyviRelAPI.MFServerConnection serverConnection = connection.Connect(auth, this.Settings.SystemLevel);
                this.SetConnection(connection);
                return serverConnection;
            }
            if (string.IsNullOrEmpty(auth.Plugin))
            {
                WindowsConnection connection = new WindowsConnection(authority, this.Options);
                CyviRelAPI.MFServerConnection serverConnection = connection.Connect(auth);
                this.SetConnection(connection);
                return serverConnection;
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Any existing connection is logged out first, without clearing the session, so one
        /// session never holds two live connections.
        /// </summary>
        public void SetConnection(IConnection connection)
        {
            this.LogOut(false);
            this.Connection = connection;
        }

        protected string ComputerName { get; set; }

        /// <summary>
        /// After the vault login, an object keyed by the current user ID is stored in application
        /// state only if none exists yet. Every session of that user therefore shares the lock
        /// returned by VaultUserRegistryLock.
        /// </summary>
        public void LogInToVault(string guid)
        {
            this.Connection.LogInToVault(guid);
            object userLock = new object();
            int currentLoggedInUserId = this.Vault.CurrentLoggedInUserID;
            if (this.Vault != null && this.Application[currentLoggedInUserId.ToString()] == null)
                this.Application[currentLoggedInUserId.ToString()] = userLock;
        }

        /// <summary>
        /// Teardown order is vault logout, application disconnect, dropping the connection, then
        /// clearing maintained items. With resetSession, the whole session dictionary is also
        /// cleared.
        /// </summary>
        public void LogOut(bool resetSession)
        {
            if (this.IsLoggedOnToVault && this.Vault.LoggedIn)
                this.Vault.LogOutSilent();
            if (this.IsLoggedOnToApplication)
                this.CyviRelApplication.Disconnect();
            this.Connection = null;
            this.SessionMaintainer.ClearItems();
            if (resetSession)
            {
                this.Options.SetSessionValueNull("IsPasswordChangeAllowed");
                this.Session.Clear();
            }
        }

        public void SetFileTransferMACKey(byte[] key)
        {
            this.Session["FileTransferMACKey"] = key;
        }

        /// <summary>
        /// Requires a vault login and a non-empty key previously stored with SetFileTransferMACKey.
        /// A new HMACSHA256 is returned on each call, so the caller owns and disposes it.
        /// </summary>
        public HMAC GetFileTransferMACCipher()
        {
            if (!this.IsLoggedOnToVault)
                throw new SystemException();
            byte[] key = (byte[])this.Session["FileTransferMACKey"];
            if (key == null || key.Length == 0)
                throw new SystemException("Invalid file transfer key.");
            return new HMACSHA256(key);
        }

        /// <summary>
        /// Clears the stored token and connection and applies the configured session timeout only
        /// when it is positive. It writes through m_Session directly, during InitSession.
        /// </summary>
        public void LoadDefaultSessionSettings()
        {
            PRIVITORSession session = this.m_Session;
            this.AuthenticationToken = null;
            this.Connection = null;
            if (this.Options.SessionTimeout > 0)
                System.Web.HttpContext.Current.Session.Timeout = this.Options.SessionTimeout;
            string applicationTitle = this.Options.ApplicationTitle;
            string autoLoginDomain = this.Options.AutoLoginDomain;
            string autoLoginPassword = this.Options.AutoLoginPassword;
            string autoLoginUsername = this.Options.AutoLoginUsername;
            string autoLoginVault = this.Options.AutoLoginVault;
            string endpoint = this.Options.Endpoint;
            string protocolSequence = this.Options.ProtocolSequence;
            string server = this.Options.Server;
            string version = this.Options.Version;
            string loginText = this.Options.LoginText;
            bool windowsUser = this.Options.AutoLoginWindowsUser;
            bool? viewModeAllowed = this.Options.IsChangingViewModeAllowed;
            bool loginAllowed = this.Options.IsWindowsLoginAllowed;
            this.Options.AssociateVaultIDsAndGUIDs();
            // The title is the resource string, a space, and the application's "Version" value.
            session["szTitle"] = string.Concat((object)Helper.LoadResourceString(0, 30000, false), (object)" ", this.Application["Version"]);
            session["bConfirmBeforeOpenFileIfCheckedOutToOtherUser"] = false;
        }

        /// <summary>
        /// ReaderWriterLockSlim does not let a thread holding a plain read lock enter the write
        /// lock, so the read lock is released first. Another thread can take the lock in that gap.
        /// </summary>
        public void UpgradeToWriter()
        {
            if (this.Session.Lock.IsReadLockHeld)
                this.Session.Lock.ExitReadLock();
            if (!this.Session.Lock.IsWriteLockHeld)
                this.Session.Lock.EnterWriteLock();
        }

        public void DowngradeToReader()
        {
            if (this.Session.Lock.IsWriteLockHeld)
                this.Session.Lock.ExitWriteLock();
            if (!this.Session.Lock.IsReadLockHeld)
                this.Session.Lock.EnterReadLock();
        }

        /// <summary>
        /// Returns the action that restores the caller's previous lock state. If write was already
        /// held it is a no-op, if read was held it downgrades back to read, and otherwise it exits
        /// the write lock.
        /// </summary>
        public Action AcquireWriterLock()
        {
            Action releaseMethod = null;
            if (this.Session.Lock.IsWriteLockHeld)
                return () => {};
            if (this.Session.Lock.IsReadLockHeld)
            {
                this.UpgradeToWriter();
                if (releaseMethod == null)
                    releaseMethod = () => this.DowngradeToReader();
                return releaseMethod;
            }
            this.Session.Lock.EnterWriteLock();
            return () => this.Session.Lock.ExitWriteLock();
        }

        /// <summary>
        /// If the thread already carries an impersonation token the action runs as is. Otherwise it
        /// runs under the Windows connection's token, and any other connection type throws
        /// NotSupportedException.
        /// </summary>
        public void WithImpersonation(Action action)
        {
            if (WindowsIdentity.GetCurrent().ImpersonationLevel != TokenImpersonationLevel.Anonymous
              && WindowsIdentity.GetCurrent().ImpersonationLevel != TokenImpersonationLevel.None)
            {
                action();
            }
            else
            {
                if (this.Connection is WindowsConnection)
                {
                    WindowsImpersonationContext impersonationContext = null;
                    try
                    {
                        impersonationContext = WindowsIdentity.Impersonate(((WindowsConnection)this.Connection).Token);
                        action();
                    }
                    finally
                    {
                        impersonationContext.Undo();
                    }
                }
                else
                    throw new NotSupportedException("Impersonation isn't supported when without Windows authentication");
            }
        }

        /// <summary>
        /// Stored on the shared session object, so setting it affects every context using that
        /// session.
        /// </summary>
        public bool ReadOnlySession
        {
            get
            {
                return this.Session.IsReadOnly;
            }
            set
            {
                this.Session.IsReadOnly = value;
            }
        }

        /// <summary>
        /// Request-level flag copied from the authentication by Acquire; unlike ReadOnlySession it
        /// is not stored in the session.
        /// </summary>
        public bool ReadOnly { get; set; }

        public ReaderWriterLockSlim SessionLock
        {
            get
            {
                return this.Session.Lock;
            }
        }

        public Options Options
        {
            get
            {
                if (this.m_optionsCache == null)
                    this.m_optionsCache = new Options(this);
                return this.m_optionsCache;
            }
        }

        /// <summary>
        /// The first read fixes the instance for this context's lifetime. LogIn reads Settings
        /// before LogInToVault, so a context created by Acquire keeps the parameterless Settings
        /// even after its vault login.
        /// </summary>
        public Settings Settings
        {
            get
            {
                if (this.m_settingsCache == null)
                {
                    if (this.Vault == null || !this.Vault.LoggedIn)
                        this.m_settingsCache = new Settings();
                    else
                        this.m_settingsCache = new Settings(this, this.Vault.GetGUID());
                }
                return this.m_settingsCache;
            }
        }

        /// <summary>
        /// A new maintainer is created on every access.
        /// </summary>
        public SessionMaintainer SessionMaintainer
        {
            get
            {
                return new SessionMaintainer(this);
            }
        }

        /// <summary>
        /// Checks only that a vault object exists; LogOut additionally checks Vault.LoggedIn before
        /// logging out.
        /// </summary>
        public bool IsLoggedOnToVault
        {
            get
            {
                return this.Vault != null;
            }
        }

        public List<CyviRel.Web.Service.Structs.Vault> OnlineVaultList
        {
            get
            {
                return CyviRel.Web.Service.Structs.Vault.parseCollection(this.CyviRelApplication.GetOnlineVaults());
            }
        }

        public bool IsLoggedOnToApplication
        {
            get
            {
                IConnection connection = this.Connection;
                if (connection == null)
                    return false;
                CyviRelAPI.CyviRelServerApplication application = connection.Application;
                return application != null;
            }
        }

        /// <summary>
        /// Kept in the session under "Connection", the same key SessionRemovedCallback reads on
        /// expiry.
        /// </summary>
        public IConnection Connection
        {
            get
            {
                return (IConnection)this.Session["Connection"];
            }
            private set
            {
                this.Session["Connection"] = value;
            }
        }

        public CyviRelAPI.Vault Vault
        {
            get
            {
                IConnection connection = this.Connection;
                if (connection == null)
                    return null;
                return connection.Vault;
            }
        }

        public CyviRelAPI.CyviRelServerApplication CyviRelApplication
        {
            get
            {
                IConnection connection = this.Connection;
                if (connection == null)
                    return null;
                return connection.Application;
            }
        }

        public bool? CanUseMobileSite
        {
            get
            {
                // Null when the value was never set or is not a boolean.
                return this.Session["canUseMobileSite"] as bool?;
            }
            set
            {
                this.Session["canUseMobileSite"] = value;
            }
        }

        public HttpApplicationState Application
        {
            get
            {
                return this.m_Application;
            }
        }

        public PRIVITORSession Session
        {
            get
            {
                return this.m_Session;
            }
        }

        public HttpContext HttpContext { get; protected set; }

        public PluginCollection Plugins
        {
            get
            {
                return PluginCollection.Acquire(this);
            }
        }

        public Authentication AuthenticationToken
        {
            get
            {
                return (Authentication)this.Session["AuthenticationToken"];
            }
            protected set
            {
                this.Session["AuthenticationToken"] = value;
            }
        }

        /// <summary>
        /// Differs from AuthenticationToken: this one comes from the live connection and is null
        /// when there is none.
        /// </summary>
        public Authentication CurrentAuthenticationToken
        {
            get
            {
                if (this.Connection == null)
                    return null;
                return this.Connection.AuthenticationToken;
            }
        }

        public bool IsDefaultContext
        {
            get
            {
                // True only when the stored value is boolean true; a missing key gives false.
                return this.Session["IsDefaultContext"] as bool? == true;
            }
        }

        public string CyviRelVersion
        {
            get
            {
                return LogicContext.GetCyviRelVersion(this.Application);
            }
        }

        public static string GetCyviRelVersion(HttpApplicationState application)
        {
            return application["Version"] as string;
        }

        /// <summary>
        /// Returns the per-user object stored by LogInToVault, or null if none was stored for this
        /// user ID.
        /// </summary>
        public object VaultUserRegistryLock
        {
            get
            {
                return this.Application[this.Vault.SessionInfo.UserID.ToString()];
            }
        }


        /// <summary>
        /// Case-insensitive match on the query string, e.g. "?debug=TRUE" gives true and a missing
        /// parameter gives false.
        /// </summary>
        public bool DebugMode
        {
            get
            {
                return (this.HttpContext.Request.QueryString["debug"] ?? string.Empty).Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Disposes any previous SecureString under the key, then stores a read-only copy of the
        /// string. A null string stores null.
        /// </summary>
        private void SetSecureStringToSession(string str, string key)
        {
            SecureString secureString1 = this.Session[key] as SecureString;
            if (secureString1 != null)
                secureString1.Dispose();
            SecureString secureString2 = null;
            if (str != null)
            {
                secureString2 = new SecureString();
                foreach (char c in str.ToCharArray())
                    secureString2.AppendChar(c);
                secureString2.MakeReadOnly();
            }
            this.Session[key] = secureString2;
        }

        /// <summary>
        /// Copies the secret into a managed string; the unmanaged BSTR is freed in finally even if
        /// the copy throws.
        /// </summary>
        private string GetSecureStringFromSession(string key)
        {
            SecureString secureString = this.Session[key] as SecureString;
            if (secureString == null)
                return null;
            IntPtr bstr = Marshal.SecureStringToBSTR(secureString);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.FreeBSTR(bstr);
            }
        }

        /// <summary>
        /// Only the lazily built Options is disposed; the session and its connection stay alive for
        /// other contexts.
        /// </summary>
        public void Dispose()
        {
            if (this.m_optionsCache == null)
                return;
            this.m_optionsCache.Dispose();
        }

        private static string[] persistedPropertyKeys = new string[1]
        {
      "timezoneOffset"
        };
    }
}
