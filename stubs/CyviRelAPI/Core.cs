// Part of the stand-in for the document server and its client API (CyviRelAPI): errors, 1-based
// collections, and the in-memory server state that starts from the data file (CyviRelData.xml).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace CyviRelAPI
{
    /// <summary>Server errors: COMExceptions whose message ends in "(code)".</summary>
    internal static class Err
    {
        internal const int NotFound = 11, AccessDenied = 20, LoginFailed = 21, CheckedOut = 22, NotCheckedOut = 23,
            Invalid = 24, Duplicate = 38, SessionExpired = 190;

        /// <summary>The HRESULT is 0x80040000 plus the code, so "not found" reads "(0x8004000B)".</summary>
        internal static COMException E(int code, string text)
        {
            int hr = unchecked((int)(0x80040000u + (uint)code));
            return new COMException(string.Format("{0} (0x{1:X8}) ({2})", text, hr, code), hr);
        }

        internal static COMException Missing(string what, object id) => E(NotFound, what + " " + id + " not found.");
    }

    /// <summary>Helpers behind the 1-based collections.</summary>
    internal static class C
    {
        /// <summary>Add(-1, x) appends; Add(i, x) with 0 &lt;= i &lt; Count inserts before the 0-based position i.</summary>
        internal static void Add<T>(List<T> list, int index, T item)
        {
            if (index < 0 || index >= list.Count) list.Add(item); else list.Insert(index, item);
        }

        internal static T At<T>(List<T> list, int index)
        {
            if (index < 1 || index > list.Count) throw Err.E(Err.Invalid, "Index " + index + " is out of range.");
            return list[index - 1];
        }
    }

    /// <summary>A read-only 1-based collection that the server hands out.</summary>
    internal class Coll<T> : IEnumerable
    {
        internal readonly List<T> L;
        internal Coll(IEnumerable<T> items = null) { L = items == null ? new List<T>() : items.ToList(); }
        public int Count => L.Count;
        public T this[int Index] => C.At(L, Index);
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    internal sealed class Account
    {
        internal string Name, Password, Domain, Email, ResetToken;
        internal bool Windows, Admin;
        internal string FullName => Windows ? Domain + "\\" + Name : Name;
    }

    internal sealed class Plugin : PluginInfo
    {
        public string Name { get; internal set; }
        public string AssemblyName { get; internal set; }
        internal string Domain, ServerAssemblyName;
        internal readonly Dictionary<string, string> Config = new Dictionary<string, string>();
        public NamedValues Configuration => NamedValuesClass.Of(Config);
    }

    /// <summary>The whole server: accounts, plug-ins and vaults, one per AppDomain, loaded lazily.</summary>
    internal sealed class Server
    {
        internal static readonly object Gate = new object();
        static Server instance;
        internal readonly List<Account> Accounts = new List<Account>();
        internal readonly List<Plugin> Plugins = new List<Plugin>();
        internal readonly List<VaultData> Vaults = new List<VaultData>();
        internal readonly Dictionary<string, byte[]> Icons = new Dictionary<string, byte[]>();
        internal string Version = "1.0.0.0";

        internal static Server Instance
        {
            get { lock (Gate) return instance ?? (instance = Load(FindDataFile())); }
        }

        internal const string DataFileName = "CyviRelData.xml";

        static string FindDataFile()
        {
            // Under ASP.NET the assembly is shadow-copied: the site's bin (the private path, or BaseDirectory/bin) has the file.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            var dirs = new List<string> { baseDir, Path.Combine(baseDir, "bin") };
            dirs.AddRange((AppDomain.CurrentDomain.RelativeSearchPath ?? "").Split(';').Where(d => d.Length > 0).Select(d => Path.Combine(baseDir, d)));
            try { dirs.Add(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath)); } catch (Exception) { }
            dirs.Add(Path.GetDirectoryName(typeof(Server).Assembly.Location));
            foreach (var dir in dirs.Where(d => !string.IsNullOrEmpty(d)))
            {
                var path = Path.Combine(dir, DataFileName);
                if (File.Exists(path)) return path;
            }
            throw Err.E(Err.NotFound, "The server's data file " + DataFileName + " was not found.");
        }

        internal static Server Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var s = new Server { Version = Str(root, "version", "1.0.0.0") };
            foreach (var i in root.Elements("icon")) s.Icons[Str(i, "name")] = Convert.FromBase64String(i.Value.Trim());
            foreach (var a in root.Elements("account"))
                s.Accounts.Add(new Account
                {
                    Name = Str(a, "name"), Password = Str(a, "password", ""), Domain = Str(a, "domain", ""), Email = Str(a, "email", ""),
                    Windows = Bool(a, "windows"), Admin = Bool(a, "admin"),
                });
            foreach (var p in root.Elements("plugin"))
            {
                var plugin = new Plugin { Name = Str(p, "name"), AssemblyName = Str(p, "assembly"), Domain = Str(p, "domain"), ServerAssemblyName = Str(p, "server-assembly", Str(p, "assembly")) };
                foreach (var c in p.Elements("config")) plugin.Config[Str(c, "name")] = Str(c, "value", "");
                s.Plugins.Add(plugin);
            }
            foreach (var v in root.Elements("vault")) s.Vaults.Add(new VaultData(v, s.Icons));
            return s;
        }

        internal VaultData Vault(string guid)
        {
            var g = (guid ?? "").Trim('{', '}');
            return Vaults.FirstOrDefault(v => string.Equals(v.Guid.Trim('{', '}'), g, StringComparison.OrdinalIgnoreCase))
                ?? throw Err.Missing("Vault", guid);
        }

        /// <summary>Finds the account that these credentials name, or throws the login error.</summary>
        internal Account Authenticate(MFAuthType type, string user, string password, string domain)
        {
            Account found = null;
            if (type == MFAuthType.MFAuthTypeLoggedOnWindowsUser)
            {
                // The logged-on Windows user: the one named by the caller when given, else the caller's Windows identity
                // (the thread's principal, as the front server's Windows authentication set it), else the process's user.
                var caller = System.Threading.Thread.CurrentPrincipal?.Identity as System.Security.Principal.WindowsIdentity;
                if (string.IsNullOrEmpty(user) && caller != null && caller.Name.Contains("\\")) { domain = caller.Name.Substring(0, caller.Name.IndexOf('\\')); user = caller.Name.Substring(caller.Name.IndexOf('\\') + 1); }
                if (string.IsNullOrEmpty(user)) user = Environment.UserName;
                found = Accounts.FirstOrDefault(a => a.Windows && Same(a.Name, user) && (string.IsNullOrEmpty(domain) || Same(a.Domain, domain)));
            }
            else
            {
                bool windows = type == MFAuthType.MFAuthTypeSpecificWindowsUser;
                var name = user ?? "";
                if (windows && name.Contains("\\")) { domain = name.Substring(0, name.IndexOf('\\')); name = name.Substring(name.IndexOf('\\') + 1); }
                // An account without a password signs in only as the logged-on Windows user or through a plug-in.
                found = Accounts.FirstOrDefault(a => a.Windows == windows && Same(a.Name, name)
                    && (!windows || string.IsNullOrEmpty(domain) || Same(a.Domain, domain)) && a.Password.Length > 0 && a.Password == (password ?? ""));
            }
            return found ?? throw Err.E(Err.LoginFailed, "Login failed: the user name or password is incorrect.");
        }

        internal static bool Same(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        internal static string Str(XElement e, string name, string dflt = null) => (string)e.Attribute(name) ?? dflt;
        internal static int Int(XElement e, string name, int dflt = 0) => e.Attribute(name) == null ? dflt : (int)e.Attribute(name);
        internal static bool Bool(XElement e, string name, bool dflt = false) => e.Attribute(name) == null ? dflt : (bool)e.Attribute(name);
    }
}
