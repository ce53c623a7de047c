using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;
using CyviRel.AuthenticationProviders;

namespace CyviRel.API.Authentication
{
	/// <summary>
	/// the side of the authentication (client or server)
	/// </summary>
	public enum AuthenticatorSide
	{
		Client,
		Server
	}

	/// <summary>
	/// an authenticator base class
	/// </summary>
	public class Authenticator
	{
		/// <summary>
		/// initializes the class in a default way
		/// </summary>
		/// <param name="serverAddress"></param>
		/// <param name="endpoint"></param>
		/// <param name="protocolSequence"></param>
		/// <param name="side"></param>
		public Authenticator(string serverAddress, string endpoint, string protocolSequence, AuthenticatorSide side) :
			this(serverAddress, endpoint, protocolSequence, side, null)
		{
		}

		/// <summary>
		/// initializes the class in a default way
		/// </summary>
		/// <param name="serverAddress"></param>
		/// <param name="endpoint"></param>
		/// <param name="protocolSequence"></param>
		/// <param name="side"></param>
		/// <param name="computerName"></param>
		public Authenticator(string serverAddress, string endpoint, string protocolSequence, AuthenticatorSide side, string computerName)
		{
			this.ServerAddress = serverAddress;
			this.Endpoint = endpoint;
			this.ProtocolSequence = protocolSequence;
			this.Side = side;
			this.ComputerName = computerName;

			// By default CyviRel accounts are tried before Windows accounts, and both are
			// included.
			this.PreferWindowsLogin = false;
			this.IncludeWindowsLogin = true;
			this.IncludeCyviRelLogin = true;
		}

		/// <summary>
		/// a timezone
		/// </summary>
		public CyviRelAPI.TimeZoneInformation TimeZoneInformation { get; set; }
		/// <summary>
		/// cyvirel server address
		/// </summary>
		public string ServerAddress { get; protected set; }
		/// <summary>
		/// the protocol to use
		/// </summary>
		public string ProtocolSequence { get; protected set; }
		/// <summary>
		/// the endpoint to use
		/// </summary>
		public string Endpoint { get; protected set; }
		/// <summary>
		/// the side of the authentication
		/// </summary>
		public AuthenticatorSide Side { get; protected set; }
		/// <summary>
		/// the name of the computer
		/// </summary>
		public string ComputerName { get; set; }

		/// <summary>
		/// if true, an authentication plugin will be used for login instead of the current login method
		/// </summary>
		public bool AllowPluginAuth { get; set; }

		public bool PreferWindowsLogin { get; set; }
		public bool IncludeWindowsLogin { get; set; }
		public bool IncludeCyviRelLogin { get; set; }

		/// <summary>
		/// connects to the target server 
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		public CombinedAuthenticationResult Connect(string username, string password)
		{
			return Connect(username, password, "", null);
		}

		/// <summary>
		/// connects to the target server
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="hostname"></param>
		/// <returns></returns>
		public CombinedAuthenticationResult Connect(string username, string password, string hostname)
		{
			return Connect(username, password, "", hostname);
		}

		/// <summary>
		/// connects to the target server
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="domain"></param>
		/// <param name="hostname"></param>
		/// <returns></returns>
		public CombinedAuthenticationResult Connect(string username, string password, string domain, string hostname)
		{
			// the result set to which we return
			var result = new CombinedAuthenticationResult();
			var exceptions = new List<Exception>();

			AuthenticationResult authenticationResult;

			// Keeps the full name for the domain split below, while the sign-in calls get the name
			// without the domain prefix.
			var winUsername = username;

			// extracts the windows domain from the username if needed
			if (domain == "" && username.Contains('\\'))
			{
				// For "CORP\alice" with an empty domain, domain becomes "CORP" and winUsername
				// becomes "alice". An explicit domain leaves the name untouched.
				domain = username.Substring(0, username.IndexOf('\\'));
				winUsername = username.Substring(domain.Length + 1);
			}

			try
			{
				// The host plugin is tried first, so its result comes ahead of the other results
				// of the same connection type.
				authenticationResult = TryHostConnect(winUsername, password, domain, hostname);
				if (authenticationResult != null)
				{
					authenticationResult.LoadVaults();
					result.AddResult(authenticationResult);
				}
			}
			catch (Exception e)
			{
				// sometimes anonymous connections fail, so we ignore if there is a failure
				exceptions.Add(e);
			}

			// populates the methods to execute
			var methods = new List<Func<AuthenticationResult>>();

			if (IncludeCyviRelLogin)
				methods.Add(() => Connect(CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser, winUsername, password, domain));
			if (IncludeWindowsLogin)
				methods.Add(() => Connect(CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser, winUsername, password, domain));

			// reverse methods if we want to prefer windows logins
			if (PreferWindowsLogin)
			{
				// Swaps the order of CyviRel and Windows sign-in only when both are included; a
				// single method is unaffected.
				methods.Reverse();
			}

			// we try to connect with the input username and password
			foreach (var method in methods)
			{
				try
				{
					// Each failure is collected rather than thrown, so one failed method never
					// stops the next from being tried.
					authenticationResult = method();
					authenticationResult.LoadVaults();
					result.AddResult(authenticationResult);
				}
				catch (Exception e)
				{
					// sometimes anonymous connections fail, so we ignore if there is a failure
					exceptions.Add(e);
				}
			}

			// Must run after every AddResult, since it rebuilds the vault lists from the results
			// gathered so far.
			result.PopulateVaults();

			// Fails only when no sign-in was authenticated and no vault is visible. With no
			// results at all, Anonymous is true, so an empty outcome throws with every collected
			// error.
			if (result.Anonymous && !result.Vaults.Any())
				throw new CombinedAuthenticationException(exceptions);

			return result;
		}

		/// <summary>
		/// tries to connect to the vault using the input method
		/// </summary>
		/// <param name="authType"></param>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="domain"></param>
		/// <returns></returns>
		public AuthenticationResult Connect(CyviRelAPI.MFAuthType authType, string username, string password, string domain)
		{
			CyviRelAPI.CyviRelServerApplication application = new CyviRelAPI.CyviRelServerApplication();

			// now we know whether to log in with a plugin or not
			CyviRelAPI.MFLoginAccountType accountType = (authType == CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser ? CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeCyviRel : CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeWindows);

			// When the server offers a plugin for this account, the plugin path replaces the plain
			// sign-in below.
			if (AllowPluginAuth)
			{
				// we get the authentication plugin, again a magic box, its parameters define which vault we are logging in to, so now I'll assume that with anonymous login
				// when using a vault-specific authentication plugin, the plugin gets assigned to the vault anyway (and Apps/Plugins/ConfigurationFolders cannot be used)
				var pluginInfos = application.GetAuthenticationPluginInformation(username, domain, "", "", accountType, "", ProtocolSequence, ServerAddress, Endpoint);

				if (pluginInfos.Count > 0)
				{
					var credentials = new Dictionary<string, string>
					{
						{"UserName", username}, {"Password", password}, {"Domain", domain}
					};
					// The plugin info collection is indexed from 1, so this takes the first
					// plugin.
					return Connect(application, pluginInfos[1], credentials);
				}
			}

			// now we log in using the "normal" CyviRel authentication methods
			CyviRelAPI.MFServerConnection connection = application.ConnectWithTimeZone(TimeZoneInformation, authType, username, password, domain, ProtocolSequence, ServerAddress, Endpoint, ComputerName, true);

			var result = new AuthenticationResult(application, connection);
			result.StoreCredentials(authType, username, password, domain);
			return result;
		}

		/// <summary>
		/// tries to connect to the vault using the host management authentication plugin..
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="domain"></param>
		/// <param name="hostname"></param>
		/// <returns></returns>
		protected AuthenticationResult TryHostConnect(string username, string password, string domain, string hostname)
		{
			CyviRelAPI.CyviRelServerApplication application = new CyviRelAPI.CyviRelServerApplication();


			// we get the authentication plugin, again a magic box, its parameters define which vault we are logging in to, so now I'll assume that with anonymous login
			// when using a vault-specific authentication plugin, the plugin gets assigned to the vault anyway (and Apps/Plugins/ConfigurationFolders cannot be used)
			var pluginInfos = application.GetAuthenticationPluginInformation(null, null, null, hostname, CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeWindows, null, ProtocolSequence, ServerAddress, Endpoint);

			// logging in with the host authentication plugin
			if (pluginInfos.Count > 0)
			{
				var credentials = new Dictionary<string, string>
				{
					{ "UserName", username },
					{ "Password", password },
					{ "Domain", domain }
				};
				// Uses the first plugin, again with a 1-based index; a null return tells the
				// caller no host plugin exists for this host.
				return Connect(application, pluginInfos[1], credentials);
			}

			// no host authentication plugin found, unsuitable host
			return null;
		}

		/// <summary>
		/// connects to the vault with the specified plugin information
		/// </summary>
		/// <param name="app"></param>
		/// <param name="pluginInfo"></param>
		/// <param name="credentials"></param>
		/// <returns></returns>
		public AuthenticationResult Connect(CyviRelAPI.CyviRelServerApplication app, CyviRelAPI.PluginInfo pluginInfo, Dictionary<string, string> credentials)
		{
			var version = app.GetAPIVersion();
			string textKey = @"Software\Motive\CyviRel\" + version.Display;

			var v = PRIVITOR.Utils.RegistryHelper.ReadRegValue(PRIVITOR.Utils.RegistryHelper.HKEY_LOCAL_MACHINE, PRIVITOR.Utils.RegistryHelper.enumRegistryAccessFlags.WOW64_32KEY, textKey, "InstallDir");

			// The plugin assembly is loaded from the install folder recorded in the 32-bit
			// registry view for this API version.
			string assemblyPath = Path.Combine((string)v.GetValue(), @"Bin\anycpu", pluginInfo.AssemblyName + ".dll");

			Assembly pluginAssembly = Assembly.LoadFrom(assemblyPath);
			// Single throws unless the plugin assembly contains exactly one IClientAuthentication
			// type, and that type needs a public parameterless constructor.
			Type type = pluginAssembly.GetTypes().Single(t => typeof(IClientAuthentication).IsAssignableFrom(t));

			var configDict = GetDictionary(pluginInfo.Configuration);
			// Forces the specific-user mode into the plugin configuration before the side check
			// and before Authenticate run.
			configDict["SpecificUser"] = "true";

			var plugin = (IClientAuthentication)type.GetConstructor(Type.EmptyTypes).Invoke(null);

			// check if the authentication method is supported for the current side
			if ((Side == AuthenticatorSide.Client && !plugin.SupportsClientSideAuthentication(configDict)) ||
				 (Side == AuthenticatorSide.Server && !plugin.SupportsServerSideAuthentication(configDict)))
			{
				throw new SideNotSupportedException("User authentication is not available in the current environment.");
			}

			// empty attempt ID on first call
			string attemptIdentifier = "";

			// authenticate user (dictionary is plugin specific)
			IStringDictionary inputDict = GetDictionary(credentials);
			CyviRelAPI.AuthenticationResult serverResult = null;
			IStringDictionary dictionaryObj;

			// Caps the challenge-response exchange at 100 rounds; each round feeds the server's
			// intermediate data back into the plugin.
			int maxIterations = 100;
			int numberOfIterations = 0;
			// continue until authenticated (otherwise ConnectWithAuthenticationData will throw) or max iterations reached
			do
			{
				// skip on first iteration
				if (serverResult != null)
				{
					// update inputs to initial intermediate result
					// Later rounds replace the user's credentials with the server's intermediate
					// data and attempt identifier.
					inputDict = GetDictionary(serverResult.Intermediate.AuthenticationData);
					attemptIdentifier = serverResult.Intermediate.AttemptIdentifier;
				}

				dictionaryObj = plugin.Authenticate(inputDict, configDict);

				var vaultDict = GetValues(dictionaryObj);

				serverResult = app.ConnectWithAuthenticationData(pluginInfo, vaultDict, attemptIdentifier,
								  TimeZoneInformation, ProtocolSequence, ServerAddress, Endpoint, ComputerName, true);

				numberOfIterations++;

			} while (serverResult.Intermediate != null && numberOfIterations < maxIterations);

			// A missing final result means the loop stopped on the step limit while the exchange
			// was still intermediate.
			if (serverResult.ServerFinal == null)
			{
				throw new Exception("Step limit exceeded");
			}

			var result = new AuthenticationResult(app, serverResult.ServerFinal.ServerConnection);
			// Credentials recorded here are the caller's originals, not the intermediate data from
			// later rounds.
			result.StoreCredentials(pluginInfo.AssemblyName, credentials);
			return result;
		}

		/// <summary>
		/// returns the CyviRel dictionary equivalent of the input IDictionary
		/// </summary>
		/// <param name="dict"></param>
		/// <returns></returns>
		private CyviRel.AuthenticationProviders.StringDictionary GetDictionary(Dictionary<string, string> dict)
		{
			var result = new CyviRel.AuthenticationProviders.StringDictionary();
			foreach (var kvp in dict)
			{
				result[kvp.Key] = kvp.Value;
			}
			return result;
		}

		/// <summary>
		/// returns the CyviRel dictionary equivalent of the input IDictionary
		/// </summary>
		/// <param name="dict"></param>
		/// <returns></returns>
		private IStringDictionary GetDictionary(CyviRelAPI.NamedValues values)
		{
			var result = new CyviRel.AuthenticationProviders.StringDictionary();
			for (int i = 0; i < values.Names.Count; i++)
			{
				// NamedValues names are indexed from 1, so i + 1 reads the names in order, from
				// the first to the last.
				var key = values.Names[i + 1];
				// The cast requires every value to be a string or null; any other type throws
				// InvalidCastException.
				result[key] = (string)values[key];
			}
			return result;
		}

		/// <summary>
		/// converts windows credentials to VaultOnServer credentials
		/// </summary>
		/// <param name="dictionary"></param>
		/// <returns></returns>
		private CyviRelAPI.NamedValues GetValues(IStringDictionary dictionary)
		{
			CyviRelAPI.NamedValues values = new CyviRelAPI.NamedValues();
			for (int i = 0; i < dictionary.Keys.Count; i++)
			{
				var key = dictionary.Keys[i];

				((CyviRelAPI.INamedValues)values)[key] = dictionary[key];
			}
			return values;
		}
	}
}
