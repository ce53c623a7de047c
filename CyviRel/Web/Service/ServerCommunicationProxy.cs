/*
 * Authenticates web users against the vault server through the plugin-based connect call, and
 * stores the finished connection in the per-request LogicContext. Both Authenticate overloads copy
 * the caller's key/value data into a NamedValues and pass it, together with the attempt identifier
 * and the endpoint settings from LogicContext.Options, to ConnectWithAuthenticationData. A round
 * that needs more input is returned to the caller as a new AuthenticationResult. A finished round
 * returns null, after the connection has been set on the context and, if LoginToGuid is set, a
 * vault login. SetWorkFlowState repeats the same connect step to open a short-lived vault login,
 * used for one workflow change.
 */
namespace CyviRel.Web.Service
{
    using System;
    using CyviRelAPI;
    using System.Web;
    using CyviRel.AuthenticationProviders;
    using MivaLia;
    using CyviRel.Web.Service.Context.Connection;
    using PRIVITOR.Utils;

    public class ServerCommunicationProxy : IServerCommunication
    {
        public ServerCommunicationProxy(PluginInfo pluginInfo)
        {
            this.PluginInfo = pluginInfo;
        }
        /// <summary>
        /// Sets LoginToGuid, so a successful Authenticate also logs the context into that vault.
        /// </summary>
        public ServerCommunicationProxy(PluginInfo pluginInfo, string GUID)
        {
            this.PluginInfo = pluginInfo;
            this.LoginToGuid = GUID;
        }

        public PluginInfo PluginInfo
        {
            get;
            private set;
        }

        public string Guid
        {
            get;
            private set;
        }

        /// <summary>
        /// Vault GUID read after a completed authentication round; null or empty skips the vault
        /// login.
        /// </summary>
        public string LoginToGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a result only when the server asks for another round; null means the connection
        /// is now set on the LogicContext.
        /// </summary>
        public CyviRel.AuthenticationProviders.AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt)
        {
            CyviRelServerApplication appl = new CyviRelServerApplication();
            LogicContext logic = LogicContext.Acquire(httpContext);

            // Convert the auth data into a NamedValues.
            NamedValues stringDictionary = new CyviRelAPI.NamedValues();
            // Keys are read by index and both key and value are cast to string, so a non-string
            // entry throws InvalidCastException here.
            for (int i = 0; i < authdata.Keys.Count; i++)
            {
                var key = (string)authdata.Keys[i];
                stringDictionary[key] = (string)authdata[key];
            }

            // Connect.
            CyviRelAPI.AuthenticationResult result = appl.ConnectWithAuthenticationData
                (
                    PluginInfo,				//	PluginInfo
                    stringDictionary,		//	AuthenticationData
                    attempt,				//	AttemptIdentifier
                    null,					//	OptionalClientTimezone
                    logic.Options.ProtocolSequence,		//	ProtocolSequence
                    logic.Options.Server,				//	Endpoint
                    logic.Options.Endpoint,				//	EndpointName
                    "",				//	ComputerName
                    false					//	RejectIfCompatibilityValidationFails
                );

            // Do we need to give more data?
            if (result.Intermediate != null)
            {
                // Convert the next round of data to a dictionary we can send back to the consumer.
                CyviRel.AuthenticationProviders.StringDictionary outDictionary = new CyviRel.AuthenticationProviders.StringDictionary();
                foreach (string name in result.Intermediate.AuthenticationData.Names)
                    outDictionary[name] = (string)result.Intermediate.AuthenticationData[name];

                // Tell the consumer we need more data.
                return new CyviRel.AuthenticationProviders.AuthenticationResult(result.Intermediate.AttemptIdentifier, outDictionary);
            }
            else
            {
                // Create the connection.
                PluginConnection connection = new PluginConnection(appl, logic.Options, PluginInfo, attempt, stringDictionary);

                logic.SetConnection(connection);

                if (LoginToGuid != null && LoginToGuid.Length > 0)
                {
                    logic.LogInToVault(LoginToGuid);
                }

                // We are done - no return value required.
                return null;
            }
        }


        /// <summary>
        /// Wraps the first overload and, on a completed login, redirects the response to a page
        /// under the application root.
        /// </summary>
        public CyviRel.AuthenticationProviders.AuthenticationResult Authenticate(
			System.Web.HttpContext httpContext, 
			CyviRel.AuthenticationProviders.IStringDictionary authdata, 
			string attempt, 
			string redirectUrl
		)
        {
            CyviRel.AuthenticationProviders.AuthenticationResult result = this.Authenticate(httpContext, authdata, attempt);
            if (result == null)
            {
                HttpRequest request = httpContext.Request;
                Uri requestUrl = request.Url;

                redirectUrl = requestUrl.Scheme + "://" + requestUrl.Authority + request.ApplicationPath.TrimEnd(new char[] { '/' }) + "/" + (redirectUrl ?? "");

                httpContext.Response.Redirect(redirectUrl);
            }
            // A non-null result (another round needed) is returned without redirecting.
            return result;
        }

        /// <summary>
        /// Opens its own connection from the given authentication data, logs it into the same vault
        /// as the session, and applies one workflow state change through that login.
        /// </summary>
        public CyviRelAPI.ObjectVersionAndProperties SetWorkFlowState(System.Web.HttpContext httpContext,
        CyviRel.AuthenticationProviders.IStringDictionary authdata, CyviRelAPI.ObjVer objVerData, CyviRelAPI.ObjectVersionWorkflowState workflowStateData, string attempt)
        {
            CyviRelAPI.CyviRelServerApplication appl = new CyviRelAPI.CyviRelServerApplication();
            LogicContext logic = LogicContext.Acquire(httpContext);

            // Convert the auth data into a NamedValues.
            NamedValues stringDictionary = new CyviRelAPI.NamedValues();
            for (int i = 0; i < authdata.Keys.Count; i++)
            {
                var key = (string)authdata.Keys[i];
                stringDictionary[key] = (string)authdata[key];
            }

            // Connect.
            CyviRelAPI.AuthenticationResult result = appl.ConnectWithAuthenticationData
                (
                    PluginInfo,				//	PluginInfo
                    stringDictionary,		//	AuthenticationData
                    attempt,				//	AttemptIdentifier
                    null,					//	OptionalClientTimezone
                    logic.Options.ProtocolSequence,		//	ProtocolSequence
                    logic.Options.Server,				//	Endpoint
                    logic.Options.Endpoint,				//	EndpointName
                    "",				//	ComputerName
                    false					//	RejectIfCompatibilityValidationFails
                );
            // The connection is built whatever the connect call returned; any Intermediate data is
            // not looked at here.
            PluginConnection connection = new PluginConnection(appl, logic.Options, PluginInfo, attempt, stringDictionary);

            // The vault GUID comes from the session's current vault, so the change is made in that
            // vault under the credentials in authdata.
            CyviRelAPI.Vault vault = connection.LogInToVault(logic.Vault.GetGUID());

            if (vault.LoggedIn)
            {
                CyviRelAPI.ObjectVersionAndProperties propAndVersion;
                try
                {
                    // The operation object belongs to the session vault, but the freshly logged-in
                    // vault is passed in as the one to act through.
                    propAndVersion = logic.Vault.ObjectPropertyOperations.SetWorkflowStateEx(objVerData, workflowStateData, vault);
                }
                finally
                {
                    if (vault != null)
                    {
                        // Logged out after the change, also when SetWorkflowStateEx throws.
                        vault.LogOutSilent();
                    }
                }

                return propAndVersion;
            }

            // Null means the new login did not reach LoggedIn, and no change was made.
            return null;
        }
    }
}
