// Part of the stand-in for the document server and its client API (CyviRelAPI): the server application
// object (connect, vault lists, vault login, plug-in sign-in, password reset) and named values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public class CyviRelServerApplicationClass : CyviRelServerApplication
    {
        Account account;
        MFAuthType authType;
        string computerName = "";

        Server Srv => Server.Instance;
        Account Connected => account ?? throw Err.E(Err.SessionExpired, "Not connected to the server.");

        public MFServerConnection Connect(MFAuthType authType, object userName, object password, object domain, string protocolSequence, string serverAddress, string endpoint, string computerName, bool flagAlwaysTrue)
        {
            // The server runs in this process, so protocolSequence and endpoint are ignored and
            // only the address is checked. The real API uses them to reach the server over the
            // network.
            CheckAddress(serverAddress);
            var found = Srv.Authenticate(authType, userName as string, password as string, domain as string);
            lock (Server.Gate) { account = found; this.authType = authType; this.computerName = computerName ?? ""; }
            return MFServerConnection.MFServerConnectionAuthenticated;
        }

        public MFServerConnection ConnectWithTimeZone(TimeZoneInformation timeZone, MFAuthType authType, string userName, string password, string domain, string protocolSequence, string serverAddress, string endpoint, string computerName, bool flagAlwaysTrue) =>
            Connect(authType, userName, password, domain, protocolSequence, serverAddress, endpoint, computerName, flagAlwaysTrue);

        /// <summary>
        /// Hands the authentication data to the server side of the plug-in named in the data file (a type of its
        /// assembly that implements CyviRel.AuthenticationProviders.IServerAuthentication) and accepts the account it
        /// names (the claim the plug-in's "AccountClaim" setting names, else "Principal.Identity.Name") if the data file
        /// lists it. A result without an account name is another round.
        /// </summary>
        public AuthenticationResult ConnectWithAuthenticationData(PluginInfo pluginInfo, NamedValues authenticationData, string attemptIdentifier, TimeZoneInformation optionalClientTimezone, string protocolSequence, string endpoint_serverAddress, string endpointName, string computerName, bool rejectIfCompatibilityValidationFails)
        {
            CheckAddress(endpoint_serverAddress);
            var plugin = Srv.Plugins.FirstOrDefault(p => Server.Same(p.Name, pluginInfo?.Name)) ?? throw Err.Missing("Authentication plug-in", pluginInfo?.Name);
            Dictionary<string, string> answer;
            try { answer = PluginBridge.Validate(plugin, ((NamedValuesClass)authenticationData).D); }
            catch (Exception e) when (!(e is COMException)) { throw Err.E(Err.LoginFailed, "The authentication plug-in " + plugin.Name + " cannot be used: " + e.Message); }
            string user, claim, authenticated;
            if (!plugin.Config.TryGetValue("AccountClaim", out claim) || !answer.TryGetValue(claim, out user)) answer.TryGetValue("Principal.Identity.Name", out user);
            if (answer.TryGetValue("Principal.Identity.IsAuthenticated", out authenticated) && !Server.Same(authenticated, "true"))
                throw Err.E(Err.LoginFailed, "Login failed: the plug-in did not authenticate the user.");
            if (string.IsNullOrEmpty(user))
                return new AuthResult { Intermediate = new Round { AuthenticationData = NamedValuesClass.Of(answer), AttemptIdentifier = attemptIdentifier + "+" } };
            var found = Srv.Accounts.FirstOrDefault(a => Server.Same(a.Name, user) || Server.Same(a.FullName, user))
                ?? throw Err.E(Err.LoginFailed, "Login failed: the account " + user + " is not known to the server.");
            lock (Server.Gate) { account = found; authType = found.Windows ? MFAuthType.MFAuthTypeSpecificWindowsUser : MFAuthType.MFAuthTypeSpecificCyviRelUser; this.computerName = computerName ?? ""; }
            return new AuthResult { ServerFinal = new Final() };
        }

        public void Disconnect() { lock (Server.Gate) account = null; }

        public CyviRelVersion GetAPIVersion() => new Ver { Display = Srv.Version };

        public PluginInfos GetAuthenticationPluginInformation(string userName, string domain, string str3, string hostname, MFLoginAccountType accountType, string str6, string protocolSequence, string serverAddress, string endpoint)
        {
            CheckAddress(serverAddress);
            // With no user, every plug-in of the server; else those for the user's domain (given, or in "DOMAIN\\user").
            if (string.IsNullOrEmpty(domain) && (userName ?? "").Contains("\\")) domain = userName.Substring(0, userName.IndexOf('\\'));
            return new Plugins_(Srv.Plugins.Where(p => string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(domain) && Server.Same(p.Domain, domain)));
        }

        public VaultsOnServer GetOnlineVaults() => new VaultsOnServer_(Srv.Vaults.Where(v => v.Users.Any(u => Server.Same(u.Account, Connected.FullName))).Select(v => new OnServer(this, v)));
        public VaultsOnServer GetVaults() => GetOnlineVaults();

        public Vault LogInToVault(string vaultGuid) => LogIn(Srv.Vault(vaultGuid), Connected, authType);

        public Vault LogInAsUserToVault(string vaultGuid, object arg2AlwaysNull, MFAuthType authType, string userName, string password, string domain) =>
            LogIn(Srv.Vault(vaultGuid), Srv.Authenticate(authType, userName, password, domain), authType);

        Vault LogIn(VaultData v, Account a, MFAuthType type)
        {
            var user = v.Users.FirstOrDefault(u => Server.Same(u.Account, a.FullName))
                ?? throw Err.E(Err.AccessDenied, "The account " + a.FullName + " has no access to the vault " + v.Name + ".");
            return new VaultImpl(v, user, a, type, computerName);
        }

        public ServerLoginAccountOperations LoginAccountOperations { get => new LoginAccounts(this); }

        /// <summary>
        /// Only the address is checked and no connection is attempted, whereas the real call tests
        /// that the server answers.
        /// </summary>
        public void TestConnectionToServer(string serverAddress, string endpoint, string protocolSequence) { CheckAddress(serverAddress); }

        public void TestVaultAvailability(string vaultGuid, bool onlineCheck, string serverAddress, string endpoint, string protocolSequence)
        {
            CheckAddress(serverAddress);
            // Looking the vault up is the whole availability test here; onlineCheck is not read.
            Srv.Vault(vaultGuid);
        }

        /// <summary>The stand-in holds no licence, so the licence status cannot be read.</summary>
        public ServerLicenseManagementOperations LicenseManagementOperations { get => new NoLicence(Connected); }

        /// <summary>The server runs in this process: only an empty address or one of this machine reaches it.</summary>
        static void CheckAddress(string address)
        {
            if (string.IsNullOrEmpty(address) || Server.Same(address, "localhost") || Server.Same(address, Environment.MachineName) || Server.Same(address, Dns.GetHostName()))
                return;
            IPAddress ip;
            if (IPAddress.TryParse(address, out ip) && IPAddress.IsLoopback(ip)) return;
            throw Err.E(Err.NotFound, "The server " + address + " cannot be reached.");
        }

        sealed class Ver : CyviRelVersion { public string Display { get; set; } }
        sealed class Plugins_ : Coll<PluginInfo>, PluginInfos { internal Plugins_(IEnumerable<PluginInfo> p) : base(p) { } }
        sealed class VaultsOnServer_ : Coll<VaultOnServer>, VaultsOnServer { internal VaultsOnServer_(IEnumerable<VaultOnServer> v) : base(v) { } }
        sealed class AuthResult : AuthenticationResult { public AuthenticationResultIntermediate Intermediate { get; set; } public AuthenticationResultServerFinal ServerFinal { get; set; } }
        sealed class Round : AuthenticationResultIntermediate { public NamedValues AuthenticationData { get; set; } public string AttemptIdentifier { get; set; } }
        sealed class Final : AuthenticationResultServerFinal { public MFServerConnection ServerConnection => MFServerConnection.MFServerConnectionAuthenticated; }

        /// <summary>
        /// No licence is installed on the server: the status holds none. Only a server administrator may read it.
        /// </summary>
        sealed class NoLicence : ServerLicenseManagementOperations, LicenseStatus
        {
            readonly Account account;
            internal NoLicence(Account account) { this.account = account; }
            public LicenseStatus GetLicenseStatus() => account.Admin ? this : throw Err.E(Err.AccessDenied, "Only a server administrator may read the licence status.");
        }

        sealed class OnServer : VaultOnServer
        {
            readonly CyviRelServerApplicationClass app;
            readonly VaultData vault;
            internal OnServer(CyviRelServerApplicationClass app, VaultData vault) { this.app = app; this.vault = vault; }
            public string GUID => vault.Guid;
            public string Name => vault.Name;
            public Vault LogIn() => app.LogInToVault(vault.Guid);
        }

        sealed class LoginAccounts : ServerLoginAccountOperations
        {
            readonly CyviRelServerApplicationClass app;
            internal LoginAccounts(CyviRelServerApplicationClass app) { this.app = app; }

            Account Find(string name) =>
                app.Srv.Accounts.FirstOrDefault(a => Server.Same(a.Name, name) || Server.Same(a.FullName, name)) ?? throw Err.Missing("Login account", name);

            /// <summary>Sets the new password when the token and expiry are those of the account's last reset request and not past.</summary>
            public void ResetPassword(string username, string expiration, string resetToken, string newPassword)
            {
                app.Connected.ToString();
                lock (Server.Gate)
                {
                    var a = Find(username);
                    if (a.ResetToken == null || a.ResetToken != expiration + ":" + resetToken || string.CompareOrdinal(expiration, DateTime.UtcNow.ToString("yyyyMMddHHmmss")) < 0)
                        throw Err.E(Err.AccessDenied, "The password reset request is not valid or has expired.");
                    a.Password = newPassword ?? ""; a.ResetToken = null;
                }
            }

            /// <summary>
            /// Makes a reset token, valid for a day, for the account named by user name or e-mail address, and "mails"
            /// the link to NewPassword.aspx beside the given page: the message is written to the CyviRelMail folder
            /// of the temporary folder, as no mail leaves this machine.
            /// </summary>
            public void CreatePasswordResetRequest(string username, string emailAddress, string url, bool flagAlwaysTrue)
            {
                app.Connected.ToString();
                lock (Server.Gate)
                {
                    var a = string.IsNullOrEmpty(username) ? app.Srv.Accounts.FirstOrDefault(x => Server.Same(x.Email, emailAddress)) ?? throw Err.Missing("Login account with e-mail address", emailAddress) : Find(username);
                    if (string.IsNullOrEmpty(a.Email) || !string.IsNullOrEmpty(emailAddress) && !Server.Same(a.Email, emailAddress))
                        throw Err.E(Err.AccessDenied, "The e-mail address does not match the account.");
                    var expiration = DateTime.UtcNow.AddDays(1).ToString("yyyyMMddHHmmss");
                    var token = Guid.NewGuid().ToString("N");
                    a.ResetToken = expiration + ":" + token;
                    var page = new Uri(new Uri(url), "NewPassword.aspx");
                    var link = page + "?username=" + Uri.EscapeDataString(a.FullName) + "&expiration=" + expiration + "&hash=" + token;
                    var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CyviRelMail");
                    System.IO.Directory.CreateDirectory(folder);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, expiration + "-" + a.Name + ".txt"),
                        "To: " + a.Email + "\nSubject: Password reset\n\nSet a new password for " + a.FullName + " at\n" + link + "\n");
                }
            }

            public LoginAccount GetLoginAccount(string accountName)
            {
                var a = Find(accountName);
                return new Login { ServerRoles = a.Admin ? MFLoginServerRole.MFLoginServerRoleSystemAdministrator : MFLoginServerRole.MFLoginServerRoleNone };
            }

            sealed class Login : LoginAccount { public MFLoginServerRole ServerRoles { get; set; } }
        }
    }

    public class NamedValuesClass : NamedValues
    {
        internal readonly Dictionary<string, string> D = new Dictionary<string, string>();

        public NamedValuesValueIndexer Value { get => new Indexer(this); }
        public object get_Value(string name) => ((INamedValues)this)[name];
        public void set_Value(string name, object value) { ((INamedValues)this)[name] = value; }

        object INamedValues.this[string ValueName]
        {
            get { string v; return D.TryGetValue(ValueName, out v) ? v : null; }
            set { D[ValueName] = value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        }

        public Strings Names { get => new Strings_(D.Keys); }

        internal static NamedValuesClass Of(IDictionary<string, string> values)
        {
            var nv = new NamedValuesClass();
            foreach (var kv in values) nv.D[kv.Key] = kv.Value;
            return nv;
        }

        sealed class Strings_ : Coll<string>, Strings { internal Strings_(IEnumerable<string> s) : base(s) { } }

        sealed class Indexer : NamedValuesValueIndexer
        {
            readonly INamedValues values;
            internal Indexer(INamedValues values) { this.values = values; }
            public object this[string ValueName] { get => values[ValueName]; set => values[ValueName] = value; }
        }
    }

    /// <summary>
    /// Calls the server side of an authentication plug-in, found by reflection in its assembly: a type implementing
    /// CyviRel.AuthenticationProviders.IServerAuthentication, whose Validate(authdata, configuration) takes and gives
    /// string dictionaries (the class of that assembly implementing the parameter's interface).
    /// </summary>
    internal static class PluginBridge
    {
        internal static Dictionary<string, string> Validate(Plugin plugin, Dictionary<string, string> data)
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => Server.Same(a.GetName().Name, plugin.ServerAssemblyName)) ?? Assembly.Load(plugin.ServerAssemblyName);
            Type[] types;
            // The types that load (a plug-in may hold types of framework parts this runtime lacks).
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var iface = types.Select(t => t.GetInterface("CyviRel.AuthenticationProviders.IServerAuthentication")).FirstOrDefault(i => i != null)
                ?? throw Err.Missing("Server authentication of the plug-in", plugin.Name);
            var type = types.First(t => !t.IsAbstract && !t.IsInterface && iface.IsAssignableFrom(t));
            var validate = iface.GetMethod("Validate");
            var dictType = validate.ReturnType;
            var dictClass = dictType.Assembly.GetTypes().First(t => !t.IsAbstract && !t.IsInterface && dictType.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
            var item = dictType.GetProperties().First(p => p.GetIndexParameters().Length == 1);
            Func<Dictionary<string, string>, object> make = values =>
            {
                var d = Activator.CreateInstance(dictClass);
                foreach (var kv in values) item.SetValue(d, kv.Value, new object[] { kv.Key });
                return d;
            };
            object result;
            try { result = validate.Invoke(Activator.CreateInstance(type), new[] { make(data), make(plugin.Config) }); }
            catch (TargetInvocationException e) { throw Err.E(Err.LoginFailed, "Login failed: " + e.InnerException?.Message); }
            var answer = new Dictionary<string, string>();
            if (result == null) return answer;
            var keys = dictType.GetProperty("Keys").GetValue(result, null);
            var keysType = dictType.GetProperty("Keys").PropertyType;
            var at = keysType.GetProperties().First(p => p.GetIndexParameters().Length == 1);
            int count = (int)keysType.GetProperty("Count").GetValue(keys, null);
            for (int i = 0; i < count; i++)
            {
                var key = (string)at.GetValue(keys, new object[] { i });
                answer[key] = (string)item.GetValue(result, new object[] { key });
            }
            return answer;
        }
    }
}
