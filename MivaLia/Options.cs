using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;
using System.Reflection;
using CyviRelAPI;
using PRIVITOR.Utils;

namespace MivaLia
{
	/// <summary>
	/// Reads settings from a site-specific registry key first and then the global key, caching each
	/// looked-up value per session when a logic context is present.
	/// </summary>
	public class Options : IDisposable
	{
		#region private class members
		private LogicContext m_logicContext;
		private IDictionary<int, string> m_vaultIDToGuid = new Dictionary<int, string>();
		private IDictionary<string, int> m_GUIDToVaultID = new Dictionary<string, int>();
		private List<RegKey> m_cachedRegKeys;
		#endregion private class members
		
		#region private instance members
		/// <summary>
		/// Whether the vault id/guid dictionaries have been initialized.
		/// </summary>
		private bool m_vaultIDsInitialized;
		#endregion private instance members			

		#region Public static properties
		/// <summary>
		/// Returns an Options object for  default registry file.
		/// </summary>
		public static Options Default
		{
			get
			{
				return defaultInstance;
			}
		}
		#endregion Public static properties
		
		#region default instance property
		
		/// <summary>
		/// Defines an instance of Options without a logic context.
		/// </summary>
		private static Options defaultInstance = new Options(null);

		#endregion default instance property

		internal Options(LogicContext ctx)
		{
			m_logicContext = ctx;
		}
		
		#region Public properties

		// What MF server are we logging into/
		public string Server
		{
			get
			{
				return GetRegistryValue("Server", "");
			}
		}

		public string ProtocolSequence
		{
			get
			{
				return GetRegistryValue("ProtocolSequence", "ncalrpc");
			}
		}

		public string Endpoint
		{
			get
			{
				// The app setting is read only when no registry key holds an Endpoint value.
				return GetRegistryValue("Endpoint", delegate() { return WebConfigurationManager.AppSettings["MFServerLPCEndpoint"]; });
			}
		}

		public string ServerInfoPath
		{
			// Returns the path of whichever registry key last supplied "Server", so it is only
			// filled after Server has been read in this session; otherwise the global key path is
			// used.
			get { return GetRegistrykeyPath( "Server", Helper.GetGlobalKey(LogicContext.GetCyviRelVersion(HttpContext.Current.Application)) ); }
		}
		
		public string Version
		{
			// Cached per session after the first read, so a change to the app setting is not seen
			// until the session cache entry is cleared.
			get { return GetCalculatedValue( "Version", delegate() { return WebConfigurationManager.AppSettings["MFVersion"]; } ); }
		}

		private bool isMobApp;
		public bool IsMobileApp
		{
			get 
			{
				// Case-insensitive match, so "True" and "TRUE" also count; any other value or a
				// missing setting gives false.
				isMobApp = (String.Compare(WebConfigurationManager.AppSettings["MobileApp"], "true", true) == 0);
				return isMobApp; 
			}
		}
		
		/// <summary>
		/// Gets a value whether the user may change the view mode.
		/// </summary>
		public bool IsChangingViewModeAllowed
		{
			get { return GetRegistryValue<bool>("AllowViewModeChange", true); }
		}
		
		/// <summary>
		/// Gets a value whether the autologin option is in use.
		/// </summary>		
		public bool IsAutoLoginEnabled
		{
			get { return GetRegistryValue<bool>("AutoLoginEnabled", false); }
		}
		
		/// <summary>
		/// Gets the value whether the href windows login is to be displayed to the user.
		/// </summary>
		public bool IsWindowsLoginAllowed
		{
			// Inverted: the registry flag forces vault-user login, so Windows login is allowed
			// unless it is set.
			get { return (GetRegistryValue<bool>("ForceCyviRelUserLogin", false) == false); }
		}

		/// <summary>
		/// Gets the title to be shown on the webpages as the title. 
		/// </summary>
		public string ApplicationTitle
		{
			get { return GetRegistryValue("PageTitle", "Vault Web Access"); }
		}
	
		public string AutoLoginUsername
		{
			get { return GetRegistryValue("Username", ""); }
		}

		public string EncyptedPassword 
		{
			get { return GetRegistryValue("EncryptedPassword", ""); }
		}

		public string DatetimeYearsForward
		{
			get { return GetRegistryValue("DatetimeYearsForward", ""); }
		}

		public string DatetimeYearsBack
		{
			get { return GetRegistryValue("DatetimeYearsBack", ""); }
		}
		
		public string AutoLoginPassword
		{
			get
			{
				// Check if the password stored is encrypted in the
				// registry. If it's in there decrypt it. Otherwise
				// use the raw string stored in the Password parameter.
				if ( EncyptedPassword.Length > 0 )
				{
					return Security.Decrypt(EncyptedPassword);
				}

				return GetRegistryValue("Password", "");
			}
		}
		
		public bool AutoLoginWindowsUser
		{
			get { return GetRegistryValue("WindowsUser", false); }
		}

		public string AutoLoginDomain
		{
			get { return GetRegistryValue("Domain", ""); }
		}

		public string AutoLoginVault
		{
			get { return GetRegistryValue("Vault", ""); }
		}

		public string LoginText
		{
			get { return GetRegistryValue("LoginText", ""); }
		}

		public bool CrossFrameDisabled
		{
			get { return GetRegistryValue( "PreventXFS", false ); }
		}

		public bool CrossSiteRequestsDisabled
		{
			get { return GetRegistryValue( "PreventCSRF", false ); }
		}
		
		public bool IsChangingPasswordAllowed
		{
			get 
			{ 
				// Cached in the session, so the vault session and registry checks run once per
				// session unless SetSessionValueNull("IsPasswordChangeAllowed") clears it.
				return GetCalculatedValue( "IsPasswordChangeAllowed", delegate() 
				{
					return CalculateIsChangingPasswordAllowed();
				});
			}
		}
		
		/// <summary>
		/// Gets the session timeout to use. Use -1 to indicate
		/// that the config for 'SessionStateTimeout' is to be used.
		/// </summary>
		public int SessionTimeout
		{
			get	{ return GetRegistryValue( "SessionTimeout", -1 ); }
		}
		#endregion
		
		#region Public methods

		/// <summary>
		/// Reads vaultid0, vaultid1, ... until the first missing or empty value, so a gap in the
		/// numbering ends the scan. A duplicate guid makes Add throw.
		/// </summary>
		public void AssociateVaultIDsAndGUIDs()
		{
			int index = 0;
			string regKeyValue = "vaultid" + index;
			string vaultgui = GetRegistryValue(regKeyValue, "");
			while (vaultgui.Length != 0)
			{
				m_vaultIDToGuid.Add(index, vaultgui);
				m_GUIDToVaultID.Add(vaultgui, index);
				
				++index;
				regKeyValue = "vaultid" + index;
				vaultgui = GetRegistryValue(regKeyValue, "");
			}
			
			this.m_vaultIDsInitialized = true;
		}
		
		public string GetVaultWithID(int vaultID)	
		{
			// Initialised lazily on first lookup; an unknown id gives an empty string.
			if (!this.m_vaultIDsInitialized)
				this.AssociateVaultIDsAndGUIDs();	
			
			if (m_vaultIDToGuid.ContainsKey(vaultID))
				return m_vaultIDToGuid[vaultID];
			else
				return "";
		}
		
		/// <summary>
		/// Stores a null value to the session cache if 
		/// currently in use. 
		/// </summary>
		/// <param name="name">the name of the cached value.</param>
		public void SetSessionValueNull(string name)
		{
			if ( m_logicContext != null )
				m_logicContext.Session["calculated_cache_" + name] = null;
		}
		
		public bool ShowCurrentWindowsUserLoginLink
		{
			get { return GetRegistryValue( "ShowCurrentWindowsUserLoginLink", false ); }
		}

		/// <summary>
		/// Gets the value whether the forgot password link is to be
		/// displayed. Uses the current URL to determine if we're looking
		/// at the cloud for the default setting. Whatever the default, it
		/// can be overridden in the registry. 
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <returns></returns>
		public bool DisplayForgotPasswordLink(string requestUrl)
		{
			// The URL check is only the fallback; a registry value of either kind overrides it.
			bool cloud_default_value = GetRegistryValue( "DisplayForgotPasswordLink", ()=>
			{
				return ( requestUrl.Contains(".cloudvault.example") );
				
			});
			
			return cloud_default_value;
		}
		
		#endregion
		
		#region Protected methods
		
		protected delegate T Func<T>();
		/// <summary>
		/// Gets the calculated value with the given name from the session. 
		/// If the value is not found, the formula is called and the result
		/// is stored in the session with the given name. 
		/// </summary>
		/// <typeparam name="T">The type to store.</typeparam>
		/// <param name="name">The name of the session cache key to use.</param>
		/// <param name="formula">The function that is called if the value is not found.</param>
		/// <returns>The value fetched from the session cache or the result of formula()</returns>
		protected T GetCalculatedValue<T>(string name, Func<T> formula)
		{
			if ( m_logicContext == null )
				return formula();
			
			object val = m_logicContext.Session[ "calculated_cache_" + name ];
			
			// A formula that returns null is never cached and runs again on every call.
			if ( val == null )
			{
				val = formula();		
				m_logicContext.Session.SaveCalculatedValue( "calculated_cache_" + name, val);			
			}
			
			return (T)val;
		}
		
		/// <summary>
		/// Finds the value from the registry store and returns the matching type.
		/// </summary>
		/// <typeparam name="T">The type to store</typeparam>
		/// <param name="key">The name of the registry key.</param>
		/// <param name="defaultValue">The default value to use if the registry key was not found.</param>
		/// <returns>The converted value of the registry key.</returns>		
		protected T GetRegistryValue<T>(string key, T defaultValue)
		{
			return GetRegistryValue(key, delegate { return defaultValue; } );		
		}
		
		protected T GetRegistryValue<T>(string key, Func<T> defaultValue)
		{
			object result = Missing.Value;
			
			// we store the current session values to a dictionary, instead of storing them one by one.
			Dictionary<string, object> RegistrykeylookupTable = null;

			if ( m_logicContext != null )
			{
				// All registry lookups for the session share one dictionary, and defaults are
				// cached too, so a registry change is not seen until the session ends.
				RegistrykeylookupTable = m_logicContext.Session[ "rk_cache_options" ] as Dictionary<string, object>;
				if (RegistrykeylookupTable != null && RegistrykeylookupTable.ContainsKey( key ) )
				{
					return (T)RegistrykeylookupTable[ key ];
				}
				else if ( RegistrykeylookupTable == null )
				{
					RegistrykeylookupTable = new Dictionary<string, object>();
				}
			}
			
			List<RegKey> keys = GetRegistryKeys();
			
			// Site-specific key comes first in the list, so it wins over the global key for the
			// same value name.
			foreach ( RegKey regKey in keys )
			{	
				object rawValue = regKey.GetValue( key );

				if ( rawValue != null )
				{
					// Remembers which key supplied the server value, for ServerInfoPath.
					if (key.ToLower() == "server" && m_logicContext != null)
					{
						m_logicContext.Session["rk_cache_" + key + "_path"] = regKey.KeyName;
					}
					
					string value = rawValue.ToString();
							
					if ( defaultValue is Func<bool> )
					{				
						bool bvalue = false;
						int ivalue = 0;
						
						// Accepts "true"/"false" or an integer, where any nonzero number is true;
						// e.g. "2" gives true. An unparsable value stops the search without trying
						// the next key and falls back to the default.
						if ( !Boolean.TryParse( value, out bvalue) &&
						     !Int32.TryParse( value, out ivalue ) )
						{
							break;
						}

						result = (bvalue || ivalue != 0);
						break;
					}
					else if ( defaultValue is Func<int> )
					{
						int ivalue = 0;
						
						if ( !Int32.TryParse( value, out ivalue ) )
						{
							break;
						}

						result = ivalue;
						break;
					}
					else if ( defaultValue is Func<double> )
					{
						double dvalue = 0.0;
						
						if ( !Double.TryParse( value, out dvalue ) )
						{
							break;
						}

						result = dvalue;
						break;
					}
					else if ( defaultValue is Func<string> )
					{
						// No conversion for string type.
						result = value;
						break;						
					}						
					else
					{
						// Only bool, int, double and string readers are supported; any other T
						// throws once a value is found.
						throw new NotImplementedException( string.Format("Registry values of type '{0}' not implemented", defaultValue.GetType()));
					}
				}
			}
			
			// Missing.Value marks "nothing found", so a found false, 0 or empty string still
			// counts as a real value.
			if ( result == Missing.Value )
				result = defaultValue();
			
			if ( m_logicContext != null )
			{
				// Reached only when the key was not already in the dictionary, so Add does not
				// meet a duplicate here.
				RegistrykeylookupTable.Add( key , result );
				m_logicContext.Session.StoreConstant("rk_cache_options", RegistrykeylookupTable);				
			}
			
			return (T)result;
		}
		
		protected List<RegKey> GetRegistryKeys()
		{
			// Keys are opened once per Options instance and stay open until Dispose.
			if ( m_cachedRegKeys == null )
			{
				HttpContext context = HttpContext.Current;
				m_cachedRegKeys = new List<RegKey>();
				
				// Magically find the site-specific registries
				string registryKey = PRIVITOR.Utils.Helper.GetSiteSpecificKey( LogicContext.GetCyviRelVersion(context.Application), context.Request );
				
				var rk = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE,
				                                RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative,
				                                registryKey, RegistryHelper.RegSAM.Read);
				if ( rk != null )
					m_cachedRegKeys.Add( rk );
				
				// Read registry based configuration
				
				// Use the global application registry key
				registryKey = Helper.GetGlobalKey( LogicContext.GetCyviRelVersion(context.Application));
				
				rk = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE,
				                                                  RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative,
				                                                  registryKey, RegistryHelper.RegSAM.Read);
				if ( rk != null )
					m_cachedRegKeys.Add( rk );				
			}
			
			return m_cachedRegKeys;
		}
		
		/// <summary>
		/// Gets the registry path of the given key or the default value if it does not exist.
		/// </summary>
		/// <param name="Key">The key name to check.</param>
		/// <param name="DefaultValue">The default value.</param>
		/// <returns>Full registry path of the key or the default value</returns>
		private string GetRegistrykeyPath( string Key , string DefaultValue )
		{
			if ( m_logicContext == null )
				return DefaultValue;
			
			string result = Convert.ToString( m_logicContext.Session[ "rk_cache_" + Key + "_path" ] );
			
			if ( result.Length == 0 )
				result = DefaultValue;
			
			return result;
		}
		
		/// <summary>
		/// Determines whether the current user may change the password.
		/// </summary>
		/// <returns>True if changing the password is allowed.</returns>
		private bool CalculateIsChangingPasswordAllowed()
		{
			if ( m_logicContext == null )
				return false;
			
			if ( !GetRegistryValue<bool>( "ShowChangePassword", true ) )
				return false;
			
			if ( m_logicContext.Vault == null ||
			     m_logicContext.Vault.SessionInfo.AuthenticationType != MFAuthType.MFAuthTypeSpecificCyviRelUser )
				return false;
			
			bool internalUser = m_logicContext.Vault.SessionInfo.InternalUser;
			
			// Internal and external users each have their own registry switch, both defaulting to
			// allowed.
			if ( ( !internalUser && GetRegistryValue<bool>( "AllowExternalUsersChangePassword", true ) ) ||
			     ( internalUser && GetRegistryValue<bool>( "AllowInternalUsersChangePassword", true ) ) )
				return true;
			
			return false;
		}
		
		#endregion

		public void Dispose()
		{
			// Closes the registry keys opened by GetRegistryKeys; a later read reopens them.
			if ( m_cachedRegKeys != null )
			{
				foreach ( RegKey key in m_cachedRegKeys )
				{
					key.Close();
				}
				
				m_cachedRegKeys = null;
			}
		}
	}
}
