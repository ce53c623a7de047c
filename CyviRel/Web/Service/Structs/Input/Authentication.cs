using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using MFAuthType = CyviRelAPI.MFAuthType;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service.Structs.Input
{
	/// <summary>
	/// Describes the method of authentication.
	/// </summary>
	public class Authentication
	{
		/// <summary>
		/// Describes the type of authentication.
		/// </summary>
		public enum AuthType
		{
			/// <summary>
			/// For authentication requests: The authentication type is automatically derived from the data.
			/// For responses: The connection has not yet been authenticated against a server.
			/// </summary>
			Automatic = 0,

			/// <summary>
			/// For authentication requests: The authentication tyhpe is forced to be CyviRel authentication.
			/// For responses: The connection was authenticated against a server using CyviRel authentication.
			/// </summary>
			CyviRel = 1,

			/// <summary>
			/// For authentication requests: The authentication tyhpe is forced to be Windows authentication.
			/// For responses: The connection was authenticated against a server using Windows authentication.
			/// </summary>
			Windows = 2,

			/// <summary>
			/// For authentication requests: The authentication tyhpe is forced to be SSO.
			/// For responses: The connection was authenticated against a server using SSO.
			/// </summary>
			SSO = 3
		}

		/// <summary>
		/// The username of the user to use for authentication.
		/// </summary>
		public string Username;

		/// <summary>
		/// The password of the user to use for authentication.
		/// </summary>
		public string Password;

		/// <summary>
		/// The domain of the user to use for authentication. This can be empty if the domain is included in the username.
		/// This is mostly exists for backwards compatibility reasons, and can be left empty.
		/// </summary>
		public string Domain;

		/// <summary>
		/// The computer name to which we're connecting. This is mostly just a hint for the .NET authentication provider, so don't use it.
		/// </summary>
		public string ComputerName;

		public Authentication()
		{
		}

		/// <summary>
		/// Creates an authentication for the given credentials and CyviRel authentication type.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <param name="domain">The domain.</param>
		/// <param name="authType">The CyviRel authentication type.</param>
		public Authentication(string username, string password, string domain, MFAuthType authType)
		{
			Username = username;
			Password = password;
			Domain = domain;
			// Any other vault auth type leaves the type at Automatic.
			if (authType == MFAuthType.MFAuthTypeSpecificCyviRelUser)
				authenticationType = AuthType.CyviRel;
			else if (authType == MFAuthType.MFAuthTypeSpecificWindowsUser)
				authenticationType = AuthType.Windows;
			else if (authType == MFAuthType.MFAuthTypeLoggedOnWindowsUser)
				authenticationType = AuthType.SSO;
		}

		/// <summary>
		/// The string of text that describes the type of authentication that should be used against the server. That is,
		/// should we use CyviRel authentication or Windows authentication? This is a string because JavaScript doesn't know
		/// about <see cref="AuthType"/>.
		/// </summary>
		public string AuthenticationType
		{
			get
			{ 
				// Yields the lower-case enum name, for example "windows" or "sso"; Encode and the
				// WindowsUser setter depend on these spellings.
				return Enum.GetName(typeof(AuthType), authenticationType).ToLowerInvariant();
			}
			set
			{
				// Check null entry
				if (String.IsNullOrEmpty(value))
				{
					authenticationType = AuthType.Automatic;
					return;
				}

				// Case insensitive
				authenticationType = (AuthType) Enum.Parse(typeof(AuthType), value, true);
			}
		}

		/// <summary>
		/// Whether to use Windows authentication (instead of CyviRel authentication). This is deprecated
		/// because of its possible future incompatibility.
		/// </summary>
		public bool? WindowsUser
		{
			// Write-only in practice: reading always gives null, and setting it rewrites
			// AuthenticationType.
			get
			{
				// Not implemented.
				return null;
			}
			set
			{
				// Delegate to the authenticationType
				if (value.HasValue)
					this.AuthenticationType = value.Value ? "windows" : "cyvirel";
			}
		}

		/// <summary>
		/// The type of authentication that should be used against the server.
		/// </summary>
		internal AuthType authenticationType = AuthType.Automatic;

		/// <summary>
		/// Decides whether the username is a Windows username (DOMAIN\USERNAME).
		/// </summary>
		public bool IsWindowsUsername { get { return Username.Contains('\\'); } }

		/// <summary>
		/// Gets the username for the specified authentication method.
		/// </summary>
		/// <param name="authType">The type of authentication.</param>
		/// <returns></returns>
		public string GetUsername(MFAuthType authType)
		{
			if (authType == MFAuthType.MFAuthTypeSpecificWindowsUser && Username.Contains('\\'))
			{
				string domainInUsername = Username.Substring(0, Username.IndexOf('\\'));
				return Username.Substring(domainInUsername.Length + 1);
			}
			else
				return Username;
		}

		/// <summary>Gets the domain.</summary>
		/// <returns>Domain of this instance.</returns>
		public string GetDomain()
		{
			// A domain embedded in the username wins over the Domain field.
			if (IsWindowsUsername)
				return Username.Substring(0, Username.IndexOf('\\'));
			else
				return Domain;
		}

		/// <summary>Creates a new copy of this object.</summary>
		/// <returns>The cloned object.</returns>
		public Authentication Clone()
		{
			// SessionID and Plugin are not copied, so a clone starts without a session or plugin.
			return new Authentication
			{
				Username = this.Username,
				Password = this.Password,
				Domain = this.Domain,
				AuthenticationType = this.AuthenticationType,
				ComputerName = this.ComputerName,
				VaultGuid = this.VaultGuid,
				Expiration = this.Expiration,
				ReadOnly = this.ReadOnly,
				URL = this.URL,
				Method = this.Method
			};
		}

		/// <summary>
		/// Clones an authentication, but converts any automatic types into an explicit auth type,
		/// and parsed the username and domain correctly. Throws an exception if the <see cref="authType"/>
		/// does not match our current <see cref="authenticationType"/>. (The only exception being if
		/// we're Automatic and our "final" auth type is what is passed in)
		/// </summary>
		/// <param name="authType"></param>
		/// <returns></returns>
		public Authentication CloneFor(MFAuthType authType)
		{
			// An unrecognised vault type stays Automatic, so it matches only an Automatic
			// instance.
			AuthType deducedType = AuthType.Automatic;
			if (authType == MFAuthType.MFAuthTypeLoggedOnWindowsUser)
				deducedType = AuthType.SSO;
			else if (authType == MFAuthType.MFAuthTypeSpecificCyviRelUser)
				deducedType = AuthType.CyviRel;
			else if (authType == MFAuthType.MFAuthTypeSpecificWindowsUser)
				deducedType = AuthType.Windows;

			// Check if the types match (for non-automatic ones)
			if ((this.authenticationType != AuthType.Automatic) && (this.authenticationType != deducedType))
				throw new InvalidOperationException("Cannot change authentication type of non-automatic authentication");

			// Clone
			Authentication auth = this.Clone();

			// If the type is automatic, decide it based on username
			if (this.authenticationType == AuthType.Automatic)
			{
				auth.Username = GetUsername(authType);
				auth.Domain = GetDomain();
				auth.authenticationType = deducedType;
			}

			return auth;
		}

		/// <summary>Translates the authentication type to CyviRel' type.</summary>
		/// <returns>Type of the CyviRel.</returns>
		public CyviRelAPI.MFAuthType GetMFAuthType()
		{
			if (authenticationType == AuthType.Windows)
				return MFAuthType.MFAuthTypeSpecificWindowsUser;
			else if (authenticationType == AuthType.CyviRel)
				return MFAuthType.MFAuthTypeSpecificCyviRelUser;
			else if (authenticationType == AuthType.SSO)
				return MFAuthType.MFAuthTypeLoggedOnWindowsUser;
			// Automatic has no vault equivalent and maps to Unknown.
			return MFAuthType.MFAuthTypeUnknown;
		}

		// BELOW IS THE ENCRYPTION-SPECIFIC STUFF

		/// <summary>
		/// The GUID of the vault to authenticate against. Optional.
		/// </summary>
		public string VaultGuid;

		/// <summary>
		/// The validity end. Exclusive.
		/// </summary>
		public DateTime? Expiration;
		
		/// <summary>
		/// Whether the authenticated session is to be used in read-only mode.
		/// Do not use this as security, otherwise it would have been encrypted with RSA. It's just a convenience
		/// property preventing needlessly saving state, such as the AppRef.
		/// </summary>
		public bool ReadOnly;

		/// <summary>
		/// URL of the resource this authentication was created for.
		/// (Only used for JavaScript-validation currently.)
		/// </summary>
		public string URL;

		/// <summary>
		/// Method that will be called from us.
		/// (Only used for JavaScript-validation currently.)
		/// </summary>
		public string Method;

		/// <summary>
		/// If the session is locally created, this will contain the session ID.
		/// </summary>
		public string SessionID;

		/// <summary>
		/// If the session is validated and provided by a plugin, name of that plugin.
		/// </summary>
		public string Plugin;

		/// <summary>Encodes an authentication object into a saveable state, that can later be loaded to work on this object.</summary>
		/// <returns>Authentication state.</returns>
		public string Encode()
		{
			// Free-text values are Base64-encoded, so '&' or '=' in a password cannot break the
			// key=value pairs. The Plugin field is never written.
			string unencrypted = 
				String.Format("u={0}&p={1}", ToBase64(Username), ToBase64(Password));

			// Always non-empty because the enum name is never empty, so "t" is always written;
			// Decode restores the type from it.
			if (!String.IsNullOrEmpty(this.AuthenticationType))
				unencrypted += "&t=" + this.AuthenticationType;
			if (!String.IsNullOrEmpty(Domain))
				unencrypted += "&d=" + ToBase64(Domain);
			if (!String.IsNullOrEmpty(ComputerName))
				unencrypted += "&c=" + ToBase64(ComputerName);
			if (!String.IsNullOrEmpty(VaultGuid))
				unencrypted += "&v=" + VaultGuid;
			if (Expiration != null)
				unencrypted += "&e=" + Expiration.Value.ToString("s");
			if (ReadOnly)
				unencrypted += "&ro=true";
			if (!String.IsNullOrEmpty(URL))
				unencrypted += "&url=" + ToBase64(URL);
			if (!String.IsNullOrEmpty(Method))
				unencrypted += "&m=" + Method.ToUpper();
			if (!String.IsNullOrEmpty(SessionID))
				unencrypted += "&id=" + ToBase64(SessionID);

			// The same application key manager must be used by Encode and Decode; a token made
			// under another key will not decrypt.
			var keyManager = RSAKeyManager.AccessKeyManager(HttpContext.Current.Application);

			// Made URL-safe last so the token can travel in URLs and headers.
			string authentication = Helper.Base64ToBase64Uri(keyManager.EncryptString(unencrypted, true));
			return authentication;
		}

		/// <summary>
		/// Decodes the specified authentication.
		/// </summary>
		/// <param name="token">The encoded state.</param>
		/// <returns><see cref="Authentication"/> object.</returns>
		/// <exception cref="ArgumentException">Combination 'u=' and 'p=' not found - encoded authentication state doesn't contain a user.</exception>
		public static Authentication Decode(string token)
		{
			var keyManager = RSAKeyManager.AccessKeyManager(HttpContext.Current.Application);

			var unencrypted = keyManager.DecryptString(Helper.Base64UriToBase64(token), true);
			// A pair that does not match the regex leaves empty groups, and a second such pair
			// throws on its duplicate empty key.
			var pairs = unencrypted.Split('&');
			var keyValuePairs =
				pairs
				.Select(pair => Regex.Match(pair, @"^(?<key>\w+)=(?<value>.*)$"))
				.ToDictionary(
					match => match.Groups["key"].Value,
					match => match.Groups["value"].Value);

			// Requiring both keys rejects decrypted data that is not a token from Encode.
			if (!keyValuePairs.ContainsKey("u") || !keyValuePairs.ContainsKey("p"))
				throw new ArgumentException("Authentication token does not contain user information.");

			Authentication auth = new Authentication();
			// Ensure that we validate the authentication (and notex pect a random piece of data)
			auth.Username = FromBase64(keyValuePairs["u"]);
			auth.Password = FromBase64(keyValuePairs["p"]);

			if (keyValuePairs.ContainsKey("t"))
				auth.AuthenticationType = keyValuePairs["t"];
			if (keyValuePairs.ContainsKey("d"))
				auth.Domain = FromBase64(keyValuePairs["d"]);
			if (keyValuePairs.ContainsKey("c"))
				auth.ComputerName = FromBase64(keyValuePairs["c"]);
			if (keyValuePairs.ContainsKey("v"))
				auth.VaultGuid = keyValuePairs["v"];
			if (keyValuePairs.ContainsKey("e"))
				auth.Expiration = DateTime.Parse(keyValuePairs["e"]);
			if (keyValuePairs.ContainsKey("url"))
				auth.URL = FromBase64(keyValuePairs["url"]);
			if (keyValuePairs.ContainsKey("m"))
				auth.Method = keyValuePairs["m"].ToUpper();
			if (keyValuePairs.ContainsKey("id"))
				auth.SessionID = FromBase64(keyValuePairs["id"]);
			if (keyValuePairs.ContainsKey("ro") && keyValuePairs["ro"].ToLower() == "true")
				auth.ReadOnly = true;

			return auth;
		}

		protected static string ToBase64(string value)
		{
			// Null and empty both encode to "", so null round-trips as an empty string.
			if (String.IsNullOrEmpty(value))
				return "";
			var bytes = System.Text.Encoding.UTF8.GetBytes(value);
			return Helper.Base64ToBase64Uri(Convert.ToBase64String(bytes));
		}

		protected static string FromBase64(string value)
		{
			if (String.IsNullOrEmpty(value))
				return "";
			// Malformed Base64 throws FormatException here, outside the try block.
			var bytes = Convert.FromBase64String(Helper.Base64UriToBase64(value));
			try
			{
				return System.Text.Encoding.UTF8.GetString(bytes);
			}
			catch (ArgumentException)
			{
				throw new ArgumentException("Authentication information is not UTF-8 encoded.");
			}
		}
	}
}
