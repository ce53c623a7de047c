using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;
using System.IO;

using Microsoft.Win32;
using CyviRelAPI;
namespace PRIVITOR.Utils
{
    /// <summary>
    /// Static helpers shared by the web pages. Registry key builders, vault selection, redirect
    /// building, download file names, view prefixes and ID parsing all live here and keep no
    /// per-request state.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Builds a one-item property value that points at itemID and asks the vault for the
        /// permissions that value would grant automatically. Only lookup and multi-select lookup
        /// definitions can carry an item reference, so every other data type returns null, and
        /// callers must handle that null.
        /// </summary>
        public static AccessControlList GenerateAutomaticPermissons(Vault currentVault, PropertyDef propertyDef, int itemID)
        {
            //Property Value
            var propertyValue = new CyviRel.Web.Service.Structs.PropertyValue();
            propertyValue.PropertyDef = propertyDef.ID;
            var typedValue = new CyviRel.Web.Service.Structs.TypedValue();
            typedValue.DataType = propertyDef.DataType;
            typedValue.HasValue = true;
           
            
            CyviRel.Web.Service.Structs.Lookup lookup = null;
            // A single lookup is stored in Lookup, while a multi-select lookup needs an array in
            // Lookups. Setting the wrong member would leave the typed value without the item.
            if (typedValue.DataType==MFDataType.MFDatatypeLookup)
            {
                lookup = new CyviRel.Web.Service.Structs.Lookup();
                lookup.Item = itemID;
                typedValue.Lookup = lookup;
            }
            else if (typedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                var arr = new CyviRel.Web.Service.Structs.Lookup[1];
                lookup = new CyviRel.Web.Service.Structs.Lookup();
                lookup.Item = itemID;
                arr[0] = lookup;
                typedValue.Lookups = arr;
            }
            else
                return null;
            propertyValue.TypedValue = typedValue;
            PropertyValues propertyValues = new PropertyValues();
            // The web-service struct is converted to the native API type before it goes into the
            // native PropertyValues collection, because the vault call accepts only native types.
            propertyValues.Add(0, propertyValue.toMFType());
            //Now get the set of permissions generated from the property definition.
            return currentVault.ObjectPropertyOperations.GenerateAutomaticPermissionsFromPropertyValues(propertyValues);
        }
        /// <summary>
        /// One resource manager is shared by every request for the lifetime of the application
        /// domain.
        /// </summary>
        private static readonly MFResourceManager m_oMFResourceManager = new MFResourceManagerClass();
        /// <summary>
        /// Loads a resource string from the CyviRel resources
        /// </summary>
        /// <param name="iLanguage">The LCID of the language</param>
        /// <param name="iStringId">The resource string ID</param>
        /// <param name="bEscape">Should newlines to be escaped (true if the 
		/// string is to be used in Javascript). "\n" turns into "\\n" and "\r"
		/// into "\\r" in the output</param>
        /// <returns>The resource string</returns>
        public static string LoadResourceString(int iLanguage, int iStringId, bool bEscape)
        {
            string szResult = m_oMFResourceManager.LoadResourceString(iLanguage, iStringId);
            // When the debugStringReplacement app setting is present, the visible text of each
            // resource line is replaced by that setting. The pattern matches a run with no braces
            // or line breaks at the start of the string or after a line break or a closing brace,
            // so {placeholders} are kept and only the text around them changes.
            string szReplaceString = System.Configuration.ConfigurationManager.AppSettings["debugStringReplacement"];
            if (!string.IsNullOrEmpty(szReplaceString))
                szResult = Regex.Replace(szResult, @"(^|(?<=[\r\n}]))[^{\n\r]+", szReplaceString);
            // Line feeds are escaped before carriage returns. The order does not matter because
            // neither replacement creates the other character.
            if (bEscape)
            {
                szResult = szResult.Replace("\n", "\\n");
                szResult = szResult.Replace("\r", "\\r");
            }
            return szResult;
        }

        /// <summary>
        /// These are the query parameters that GetRedirectableParamsForURL carries over to the next
        /// page. Their order here sets their order in the generated query string.
        /// </summary>
        private static readonly string[] REDIRECTABLE_PARAMETERS = { "vault", "vaultid", "fileid", "filever", "objtype", "docid" };
        

        /// <summary>
        /// Treats "{abc}" and "ABC" as equal by dropping braces and comparing without regard to
        /// case. Both arguments must be non-null.
        /// </summary>
        public static bool CompareGUIDs(string guidLeft, string guidRight)
        {
            string guid1 = guidLeft.Replace("{", "").Replace("}", "");
            string guid2 = guidRight.Replace("{", "").Replace("}", "");
            bool bSame = (string.Compare(guid1, guid2, true) == 0);
            return bSame;
        }

        public static string GetLocaleSpecificDateFormat()
        {
            return m_oMFResourceManager.GetLocaleSpecificDateFormat();
        }

		/// <summary>
		/// Gets the site-specific key from the registry (without no registry root)
		/// </summary>
		/// <returns>The site-specific key</returns>
		public static string GetSiteSpecificKey(string cyvirelVersion, HttpRequest oRequest)
		{
            // The site part is "<instance>" or "<instance>:<virtual dir>", as built by
            // GetSiteIdentification. The returned path has no hive, so the caller chooses the
            // registry root.
            string key = "SOFTWARE\\Motive\\CyviRel\\" + cyvirelVersion + "\\Server\\GARTANO\\Sites\\" + GetSiteIdentification(oRequest);
			return key;
		}

        /// <summary>
        /// This overload works without an HttpRequest, for example in startup or background code,
        /// and takes the site from the application domain instead.
        /// </summary>
        public static string GetSiteSpecificKey(string cyvirelVersion)
        {
            string key = "SOFTWARE\\Motive\\CyviRel\\" + cyvirelVersion + "\\Server\\GARTANO\\Sites\\" + GetSiteIdentification();
            return key;
        }
		
		/// <summary>
		/// Gets the global key from the registry (without the registry root)
		/// </summary>
		/// <returns>The global key</returns>
		public static string GetGlobalKey(string cyvirelVersion)
		{
			string key = "SOFTWARE\\Motive\\CyviRel\\" + cyvirelVersion + "\\Server\\GARTANO";
			return key;
		}

        public static string GetRelationshipRuleKey(string cyvirelVersion, string vaultName)
        {
            string key = "SOFTWARE\\Motive\\CyviRel\\" + cyvirelVersion + "\\Server\\GARTANO\\" + vaultName + "\\RelatedObjectsRules";
            return key;
        }

		/// <summary>
		/// Gets the application key from the registry for the current
		/// vault and site (without the registry root).
		/// </summary>
		/// <returns>The application key</returns>
		public static string GetApplicationKey(string cyvirelVersion, string guid)
		{
			// The trailing backslash lets callers append a subkey name directly. guid is used
			// exactly as given, braces included or not.
			string key = "SOFTWARE\\Motive\\CyviRel\\" + cyvirelVersion + "\\Server\\GARTANO\\Data\\" + guid + "\\Applications\\";
			return key;
		}

		/// <summary>
		/// Retrieves the application registry values for enabled 
		/// applications.
		/// </summary>
		/// <returns>A list of application paths</returns>
		public static List<string> GetApplicationRegistryValues(MivaLia.LogicContext logicContext)
		{
			// A single subkey handle is reused and closed before the next one is opened, so only
			// one subkey is open at a time.
			RegKey oKeySub = null;
			string szAppPath = "";
			// szAppPath and iEnabled are declared outside the loop, so a subkey that lacks a value
			// still sees the value read for an earlier subkey. The check below therefore also
			// tests o1 and o2 for null.
			int iEnabled = 0;

			// Get the parent key.
			string key = GetApplicationKey(logicContext.CyviRelVersion, logicContext.Vault.GetGUID());
			// A missing Applications key gives null, and the method then returns an empty list
			// instead of failing.
			RegKey oKeyParent = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, key,
				RegistryHelper.RegSAM.Read);
			// No applications?
			List<string> arrApps = new List<string>();
			if (oKeyParent != null)
			{
				// Loop through the subkeys.
				foreach (string szSubKeyName in oKeyParent.GetSubKeyNames())
				{
					// Close previous.
					if (oKeySub != null)
						oKeySub.Close();
					oKeySub = null;

					// Open the subkey.
					oKeySub = oKeyParent.OpenSubKey(szSubKeyName, RegistryHelper.RegSAM.Read);
					object o1 = oKeySub.GetValue("ApplicationPath");
					object o2 = oKeySub.GetValue("Enabled");
					if (o1 != null)
						szAppPath = o1.ToString();
					if (o2 != null)
						iEnabled = int.Parse(o2.ToString());
					//No error if app doesnt exist any more? well if its not enabled it doesnt impact
					if (o1 != null && iEnabled == 1 && o2 != null)
					{
						arrApps.Add(szAppPath);
					}
				}
				if (oKeySub != null)
					oKeySub.Close();
				oKeyParent.Close();
			}

			return arrApps;
		}
		
		/// <summary>
		/// Gets the value to use to identify the site - it appends "/VirtualDirectory" to the site
		/// id.
		/// </summary>
		/// <param name="oRequest">The HttpRequest object</param>
		/// <returns>The mapping key</returns>
		public static string GetSiteIdentification(HttpRequest oRequest)
		{
			// INSTANCE_ID is the numeric IIS site ID, for example "1".
			string szSite = oRequest.ServerVariables["INSTANCE_ID"];
			string szVirtualDir = oRequest.ApplicationPath;

            string szResult = GetSiteIdentification(szSite, szVirtualDir);
			return szResult;
		}


        /// <summary>
        /// Derives the same identification as the request overload from the application domain. The
        /// domain ID has the form "/LM/W3SVC/&lt;site&gt;/ROOT[/...]", so element 3 after splitting
        /// on '/' is the site ID. For example, "/LM/W3SVC/2/ROOT/gartano" gives "2". If the ID does
        /// not have that form, site "1" is used.
        /// </summary>
        public static string GetSiteIdentification()
        {
            //set defaults if null
            string szSite = "1";
            string szVirtualDir = HttpRuntime.AppDomainAppId;
            string[] virtualDirs = szVirtualDir.Split(new char[] { '/' });
            if (virtualDirs.Length >= 4 && virtualDirs[0] == "" && virtualDirs[1] == "LM" && virtualDirs[2] == "W3SVC")
            {
                szSite = virtualDirs[3];
            }
            szVirtualDir = HttpRuntime.AppDomainAppVirtualPath;

            return GetSiteIdentification(szSite, szVirtualDir);
        }

        /// <summary>
        /// Examples: ("1", "/gartano") gives "1:gartano", and ("1", "/") gives "1", because an empty
        /// virtual directory adds no suffix. virtualDir must not be null.
        /// </summary>
        public static string GetSiteIdentification(string site, string virtualDir)
        {
            string szResult = null;
            szResult = site;
            string szVirtualDir = virtualDir;
            //Strip the / off the front
            if (szVirtualDir.Length > 0 && szVirtualDir[0] == '/')
                szVirtualDir = szVirtualDir.Substring(1);
            if (!string.IsNullOrEmpty(szVirtualDir))
            {
                szResult += ":" + szVirtualDir;
            }
            return szResult;
        }

		/// <summary>
		/// Encodes a filename for download in the HTTP headers.
		/// </summary>
		/// <param name="szFileName">The filename to encode</param>
		/// <returns>The encoded filename</returns>
		public static string EncodeDocumentFileName(string szFileName)
		{
            // Characters that Windows does not allow in file names become '_'. This keeps the name
            // usable after the browser saves it.
            szFileName = szFileName.Replace(":", "_");
            szFileName = szFileName.Replace("\\", "_");
            szFileName = szFileName.Replace("/", "_");
            szFileName = szFileName.Replace("*", "_");
            szFileName = szFileName.Replace("?", "_");
            szFileName = szFileName.Replace("<", "_");
            szFileName = szFileName.Replace(">", "_");
            szFileName = szFileName.Replace("|", "_");
            // Encode additionally for IE.
            string browserName = HttpContext.Current.Request.Browser.Browser;
			// Browser.Browser reports "IE" in older browser definitions and "InternetExplorer" in
			// ASP.NET 2.0 definitions, so both values are checked.
			if(browserName == "IE" // Non-2.0
				|| browserName == "InternetExplorer") // 2.0
			{
                // Encode as espapedataring.
                szFileName = Uri.EscapeDataString(szFileName);
				// Decodes + as space..
                szFileName = szFileName.Replace("+", " ");
			}
            return szFileName;
        }

        /// <summary>
        /// Retrieve the GUID of the vault from the querystring parameters.
        /// </summary>
        /// <param name="lc"></param>
        /// <param name="Request"></param>
        /// <returns>The GUID of the vault, if present in the querystring</returns>
        public static string GetVaultGUID(MivaLia.LogicContext lc, HttpRequest Request)
        {
            // The checks run in order of priority: "vault" (a GUID), then "vaultid" (a numeric ID
            // mapped through options), then the shorthand "v", whose part before the first '/' is
            // the vault.
            string vaultGUID = Request["vault"];

            // If "vault" isn't used, we should try with "vaultid".
            if (!string.IsNullOrEmpty(vaultGUID))
                return vaultGUID;

            int vaultID = -1;
            // A vaultid of -1 counts as absent, the same as a missing or non-numeric value.
            if (int.TryParse(Request["vaultid"], out vaultID) == true && vaultID != -1)
            {
                vaultGUID = lc.Options.GetVaultWithID(vaultID);
                return vaultGUID;
            }

            string shortHandVaultDotObjType = Request["v"];
            if (!string.IsNullOrEmpty(shortHandVaultDotObjType))
                return shortHandVaultDotObjType.Split('/')[0];

            return null;
        }

        /// <summary>
		/// Returns the vault, using whatever pars from the URL to
		/// work out which vault is requested. It has automatic support
		/// for including credentials in the URL and automatic login handling.
		/// Redirects or throws UnauthorizedAccessException if the user doesn't
		/// exist or has the wrong password.
		/// 
		/// Note that this function is slow, extremely slow. The login procedure
		/// is very slow and should be used as little as possible.
		/// Make sure that when you use this function, you call 
		/// vaultHelper.clean when you're done.
		/// </summary>
		public static CyviRelAPI.Vault GetVault(MivaLia.LogicContext lc, HttpRequest Request, HttpResponse Response, bool allowRedirect)
		{
			// Vault resolution order: URL, then the vault already in the session, then the
			// configured auto-login vault. If none is found and redirect is allowed, the session
			// is logged out and the user is sent to login.
			String requestVaultGUID = GetVaultGUID(lc, Request);

			// If no vault is present in the URL we should default to the one 
			// we are currently logged on to
			if(String.IsNullOrEmpty(requestVaultGUID))
			{
				if(lc.IsLoggedOnToVault)
					requestVaultGUID = lc.Vault.GetGUID();
				else
					requestVaultGUID = lc.Options.AutoLoginVault;
			}
			
			// Remove session data and reload to login screen.
			string redirParams1, redirParams2;
			if(String.IsNullOrEmpty(requestVaultGUID) && allowRedirect)
			{
				redirParams1 = Helper.GetRedirectableParamsForURL( Request, false );
				lc.LogOut(true);
				// Response.Redirect with endResponse true ends the request with
				// ThreadAbortException, so the code after this line runs only when allowRedirect
				// is false.
				Helper.Redirect(Response, "~/login.aspx", redirParams1, true);
			}
		
			// Sanity checks.
			if(String.IsNullOrEmpty(requestVaultGUID))
				return lc.Vault; // Return current one we are logged on to already, since GUID is not available for us.

			// Is the session already pointing to the correct vault
			// (do a simple GUID comparsion first, then a canonical comparison)...
			if(lc.IsLoggedOnToVault && (CompareGUIDs(lc.Vault.GetGUID(), requestVaultGUID)))
				return lc.Vault;
			
			VaultOnServer vault = null;
			CyviRelServerApplication tempApp = null;

			// Otherwise the user needs to select a vault, which we do in the following order:
			// first find the vault on the server that this user is logged in to...
			if(lc.IsLoggedOnToApplication)
			{
				// The first lookup uses the user's own server connection, so vaults the user can
				// see need no extra credentials.
				foreach(VaultOnServer currentVault in lc.CyviRelApplication.GetVaults())
				{
					if(Helper.CompareGUIDs(requestVaultGUID, currentVault.GUID))
					{
						vault = currentVault;
						break;
					}
				}
			}

			// ...then find the vault on the server from the URL if the current user didn't have them in his 
			// list of aviailable vaults...
			if(vault == null && !String.IsNullOrEmpty(lc.Options.AutoLoginUsername) && !String.IsNullOrEmpty(lc.Options.AutoLoginPassword))
			{
				tempApp = new CyviRelServerApplication();
				tempApp.Connect
				(
					lc.Options.AutoLoginWindowsUser ? MFAuthType.MFAuthTypeSpecificWindowsUser : MFAuthType.MFAuthTypeSpecificCyviRelUser,
					lc.Options.AutoLoginUsername,	
					lc.Options.AutoLoginPassword,
					lc.Options.AutoLoginDomain,
					lc.Options.ProtocolSequence,
					lc.Options.Server,
					lc.Options.Endpoint,
					"CYVIREL WWW", // attribution
					true
				);
				foreach(VaultOnServer currentVault in tempApp.GetVaults())
				{
					if(Helper.CompareGUIDs(requestVaultGUID, currentVault.GUID))
					{
						vault = currentVault;
						break;
					}
				}
			}

			// ...and finally redirect to the login page or return an exception if 
			// no vault with the correct name was found.
			if(vault != null)
			{
				// LogIn runs on the VaultOnServer found through tempApp, before tempApp is
				// disconnected. If LogIn throws, tempApp stays connected.
				Vault v = vault.LogIn();
				if(tempApp != null)
				{
					// Disconnect the temporary Application object
					tempApp.Disconnect();
					tempApp = null;
				}
				return v;
			}
			else
			{
				if(allowRedirect)
				{
					redirParams2 = Helper.GetRedirectableParamsForURL( Request, false );
					lc.LogOut(true);
					Helper.Redirect(Response, "~/login.aspx", redirParams2, true);
				}
				// When redirect is allowed, the redirect above ends the request, so this throw is
				// reached only when allowRedirect is false.
				throw new UnauthorizedAccessException();
			}
		}

        /// <summary>
		/// Makes sure that the path ends with a single slash so that subfolders and files
		/// can be simply added to the end.
	    /// </summary>
	    /// <param name="path">The path not necessarily ending with slash</param>
	    /// <returns>The path ending with a single slash</returns>
	    public static string PathAppendSlash(string path)
	    {
		    // Only a forward slash is checked, so this is meant for URL paths. A null path throws.
		    if(!path.EndsWith("/"))
			    path += "/";
		    return path;
	    }

	    /// <summary>
		/// Creates an ObjID from the objtype and docid parameters in the Request
		/// </summary>
		/// <param name="Request">The HTTP request to retrieve parameters from. If the parameters objtype or docid aren't found or are incorrectly formed
		/// (not integers) they are replaced by zeroes.</param>
		/// <returns></returns>
		public static ObjID ParseObjIDFromRequest(HttpRequest Request)
		{
			// A missing or non-numeric objtype becomes 0. Type 0 is passed to SetIDs unchanged.
			int iObjType = 0;
			if(!String.IsNullOrEmpty(Request["objtype"]))
			{
				string szObjType = Request["objtype"];
				if(!int.TryParse(szObjType, out iObjType))
					iObjType = 0;
			}
			int iDocID = 0;
			if(!String.IsNullOrEmpty(Request["docid"]))
			{
				string szDocID = Request["docid"];
				if(!int.TryParse(szDocID, out iDocID))
					iDocID = 0;
			}
			ObjID objIDSelected = null;
			// A docid of 0, whether missing, unparsable or literally 0, means no object is
			// selected, and null is returned.
			if(iDocID != 0)
			{
				//If we have a valid objID semd it along
				objIDSelected = new ObjIDClass();
				objIDSelected.SetIDs(iObjType, iDocID);
			}
			return objIDSelected;
		}

		/// <summary>
		/// Parse vault GUID either from vault or vaultid URL parameter.
		/// </summary>
		/// <param name="Request">The HTTP request object.</param>
		/// <returns>Vault GUID, or string.empty if none available.</returns>
		public static string ParseVaultGUIDFromRequest(HttpRequest Request, MivaLia.LogicContext lc)
		{
			// Unlike GetVaultGUID, this ignores the "v" shorthand and returns "" instead of null
			// when nothing is found.
			string strVaultGUID = "";
			// First check if URL contains "vault" param
			if (!String.IsNullOrEmpty(Request["vault"]))
			{
				strVaultGUID = Request["vault"];
			}
			else if(!String.IsNullOrEmpty(Request["vaultid"]))
			{
				int iVaultID = -1;
				// If vaultid is not numeric, the result stays "".
				if (Int32.TryParse(Request["vaultid"], out iVaultID))
				{
					// Get GUID for vault ID.
					strVaultGUID = lc.Options.GetVaultWithID(iVaultID);
				}
			}
			return strVaultGUID;
		}

        /// <summary>
		/// Builds up a URL parameter list that can be added to the end of any CyviRel WWW page
		/// URL in order to make the page look as close as possible to the one sending the user there
		/// (logged in to the same vault, displaying the same document etc.). Only selected parameters
		/// are preserved.
		/// </summary>
		/// <returns>The Redirectable Parameters string. If no redirectable parameters were found, the 
		/// returned string will be empty.</returns>
		public static string GetRedirectableParamsForURL(HttpRequest Request, IList<string> excludeList, bool htmlEncode)
		{
			// creds holds only the current "name=value" piece. From the second parameter on it
			// starts with "&", and stParams collects the pieces. For example, vault=X and docid=5
			// give "vault=X&docid=5".
			string	creds = "",
					stParams = "";

			foreach(string par in REDIRECTABLE_PARAMETERS)
			{
                if (!excludeList.Contains(par))
                {
                    var value = Request[par];
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!string.IsNullOrEmpty(creds))
                            creds = "&";
                        if (htmlEncode)
                            value = HttpUtility.HtmlEncode(value);
                        creds = creds + par + "=" + value;
                        stParams += creds;
                    }
                }
			}
			return stParams;
		}


        public static string GetRedirectableParamsForURL(HttpRequest Request, bool htmlEncode)
        {
            // Nothing is excluded, so every parameter in REDIRECTABLE_PARAMETERS can appear.
            IList<String> excludeList = new List<String>();
            return Helper.GetRedirectableParamsForURL(Request, excludeList, htmlEncode);
        }

		
		/// <summary>
		/// Retrieves and returns the installation directory, from known major version.
		/// </summary>
		/// <returns>Installation directory</returns>
		public static string GetInstallDir(string version)
		{
			if(String.IsNullOrEmpty(version))
				throw new ArgumentNullException("CyviRel version was not specified.");

			string regkey = "SOFTWARE\\Motive\\CyviRel\\" + version;
			string szResult = "";

			// RegKey is disposed by using even when one of the throws below leaves the block.
			using(RegKey oAppKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, regkey,
				RegistryHelper.RegSAM.Read))
			{
				if (oAppKey == null)
					throw new Exception("Unable to read the registry key: '" + regkey + "'");

				// A missing InstallDir value gives "" through the default, which is reported
				// together with an empty value.
				szResult = oAppKey.GetValue("InstallDir", "").ToString();
				if (String.IsNullOrEmpty(szResult))
					throw new Exception("CyviRel installation directory was not found.");
			}
			return szResult;
		}

		/// <summary>
		/// Appends a backlash to a path if it's not already there.
		/// </summary>
		/// <param name="szSource">The path to be backlashed. Must not be null or empty</param>
		/// <returns>The backlashed path</returns>
		public static string PathAppendBacklash(string szSource)
		{
			if(szSource == null)
				throw new SystemException();
			if(szSource.Length == 0)
				throw new SystemException();
			if(!szSource.EndsWith("\\"))
				szSource = szSource + "\\";
			return szSource;
		}
		
		/// <summary>
		/// Redirects the user to a site based on whether it already is on cyvirel.aspx or on its way.
		/// </summary>
		public static void Redirect(HttpResponse Response, string site, string redirectParams, bool forceRecompile)
		{
			// A redirect=<ticks> parameter makes the target URL unique on each call, so the
			// browser cannot serve a cached copy. For example, "vault=X" becomes
			// "vault=X&redirect=6380...".
			if(forceRecompile && String.IsNullOrEmpty(redirectParams))
				redirectParams = "redirect=" + DateTime.Now.Ticks;
			else if(forceRecompile && !String.IsNullOrEmpty(redirectParams))
				redirectParams = redirectParams + "&redirect=" + DateTime.Now.Ticks;
			string redirectURL = site;
			if(!String.IsNullOrEmpty(redirectParams))
				redirectURL = redirectURL + "?" + redirectParams;

			// Passing true ends the current response, so nothing after a Redirect call runs in the
			// caller.
			Response.Redirect(redirectURL, true);
		}

		/// <summary>
		/// Whether a redirect address given with a request stays on this site: resolved against the
		/// request's address, it keeps the request's scheme and host. Browsers read '\' as '/' and drop
		/// tabs and line breaks, so an address holding them is not taken as local.
		/// </summary>
		public static bool IsLocalUrl(HttpRequest Request, string url)
		{
			Uri target;
			return url.All(c => c >= ' ' && c != '\\') && Uri.TryCreate(Request.Url, url, out target)
				&& target.Scheme == Request.Url.Scheme && target.Authority == Request.Url.Authority;
		}
        
        /// <summary>
        /// Maps a property data type to the one-letter code used in view paths. Types not listed,
        /// and unknown types, give an empty string.
        /// </summary>
        public static string getViewPrefix(MFDataType dataType)
        {
            string prefix = string.Empty;

            switch (dataType)
            {
                case MFDataType.MFDatatypeText: //1
                    prefix = "T";
                    break;
                case MFDataType.MFDatatypeBoolean: //8
                    prefix = "B";
                    break;
                case MFDataType.MFDatatypeMultiLineText: //13
                    prefix = "M";
                    break;
                case MFDataType.MFDatatypeLookup: //9
                    prefix = "L";
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup: //10
                    prefix = "S";
                    break;
                case MFDataType.MFDatatypeDate: //5
                    prefix = "D";
                    break;
                case MFDataType.MFDatatypeTime: //6
                    prefix = "C";
                    break;
                case MFDataType.MFDatatypeInteger: //2
                    prefix = "I";
                    break;
                case MFDataType.MFDatatypeInteger64: //11
                    prefix = "O";
                    break;
                case MFDataType.MFDatatypeFloating: //3
                    prefix = "R";
                    break;
                case MFDataType.MFDatatypeFILETIME: //12
                    prefix = "E";
                    break;
                case MFDataType.MFDatatypeTimestamp: //7
                    prefix = "P";
                    break;
            }

            return prefix;
        }

        public static string getViewPrefix(FolderContentItem folderContentItem)
        {
            string prefix = string.Empty;

            // Traditional folders always use "Y". Property folders use their data type. Every
            // other item kind gives an empty string.
            if (folderContentItem.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypeTraditionalFolder)
            {
                prefix = "Y";
            }
            else if (folderContentItem.FolderContentItemType == MFFolderContentItemType.MFFolderContentItemTypePropertyFolder)
            {

                MFDataType dataType = folderContentItem.PropertyFolder.DataType;

                prefix = getViewPrefix(dataType);
            }

            return prefix;
        }

        /// <summary>
        /// Converts to URL-safe Base64 by replacing '+' with '-' and '/' with '_' and removing '='
        /// padding. For example, "a+b/==" becomes "a-b_".
        /// </summary>
        public static string Base64ToBase64Uri(string b64) {
            return b64.Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        public static string Base64UriToBase64(string b64uri) {
            // The padding brings the length up to a multiple of 4. For example, "a-b_" (length 4)
            // gets no padding, and "YQ" (length 2) becomes "YQ==".
            string b64 = b64uri.Replace('-', '+').Replace('_', '/').Replace("%3D", "");
            int numPads = 4 - (b64.Length % 4);
            if (numPads < 4) {
                b64 += new string('=', numPads);
            }
            return b64;            
        }

        public static string GetRequestParameter(HttpContext context, string headerName, string queryName) {
            // A header takes precedence over the query or form value with the same meaning. An
            // empty header still counts as present.
            string val = context.Request.Headers[headerName];
            if (val == null) {
                val = context.Request[queryName];
            }
            return val;
        }
        public static bool GARTANOCompatibility {
            get {
                // Is true when the comma-separated extensions list contains "gartano", with case
                // ignored. Spaces around items are not trimmed, so "a, gartano" does not match.
                return (GetRequestParameter(HttpContext.Current, "X-Extensions", "extensions") ?? "").ToLower().Split(new char[] { ',' }).Contains("gartano");
            }
        }

        /// <summary>
        /// Takes the part of the last backslash segment before its first dot and adds path to it.
        /// For example, ("C:\\x\\doc.v1.zip", "a/b") gives "doc/a/b".
        /// </summary>
        public static string GetFilePath(string filePath, string path)
        {
            string[] objects = filePath.Split('\\');

            string fileName = objects[objects.Length - 1];

            string[] names = fileName.Split('.');

            string storedFileName = names[0] + "/" + path;
            
            return storedFileName;
        }

        /// <summary>
        /// Returns the text after the last '/'. A path with no '/' is returned whole.
        /// </summary>
        public static string GetFileNameFromPath(string path) {
            string[] split = path.Split('/');
            string containerFileName = split[split.Length - 1];
            return containerFileName;
        }

        public static string GetAbsolutePath(string path)
        {
            // Relative paths are resolved against the physical application root, not the process
            // working directory.
            if (!System.IO.Path.IsPathRooted(path))
            {
                return System.IO.Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, path);
            }
            return path;
        }

        /// <summary>
        /// Appends object identifiers so that names from different objects or versions do not
        /// collide. Type 0 leaves out the type. The version is added only when this is not the
        /// latest version for the user. For example, type 0, ID 12, latest gives "Name (ID 12)",
        /// and type 5, ID 12, version 3, not latest gives "Name (ID 5-12-3)".
        /// </summary>
        public static string ConstructNameForFileSystem(ObjectVersion objectVersion, string nameForFileSystem)
        {
            if (objectVersion.ObjVer.Type == 0)
            {
                if (objectVersion.ThisVersionLatestToThisUser)
                {
                    nameForFileSystem = string.Format(@"{0} (ID {1})", nameForFileSystem, objectVersion.ObjVer.ID);
                }
                else
                {
                    nameForFileSystem = string.Format(@"{0} (ID {1}-{2})", nameForFileSystem, objectVersion.ObjVer.ID, objectVersion.ObjVer.Version);
                }
            }
            else
            {
                if (objectVersion.ThisVersionLatestToThisUser)
                {
                    nameForFileSystem = string.Format(@"{0} (ID {1}-{2})", nameForFileSystem, objectVersion.ObjVer.Type, objectVersion.ObjVer.ID);
                }
                else
                {
                    nameForFileSystem = string.Format(@"{0} (ID {1}-{2}-{3})", nameForFileSystem, objectVersion.ObjVer.Type, objectVersion.ObjVer.ID, objectVersion.ObjVer.Version);
                }
            }
            return nameForFileSystem;
        }
    }
}
