using System;
using System.Web;
using PRIVITOR.Utils;
using PRIVITOR.RestFilters;
using CyviRel.Web.Service.Extension;

namespace PRIVITOR.RestFilters
{
    /// <summary>
    /// Defines the security level for REST methods and classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class MethodSecurityAttribute : Attribute
    {
        public MethodSecurityAttribute(MethodSecurity methodSecurity)
        {
            this.MethodSecurity = methodSecurity;
        }

        public MethodSecurity MethodSecurity
        {
            get;
            protected set;
        }
    }

    /// <summary>
    /// A filter component that checks each request for the required security level.
    /// If the required security level is not met, comply with the status specified
    /// in the MethodSecurityAttribute found as the target of the invoked method, or
    /// - if not found - its container class. The target method of a request is defined
    /// based on the HTTP request method (GET, PUT, POST, DELETE, ...) and the request path
    /// (e.g., "/objects/CyviRel.Vault.Document") This method can only check security levels
    /// that it knows. These are defined by the MethodSecurity enumeration.
    /// </summary>
    public class SecurityFilter : IRestFilter
    {
        /// <summary>
        /// Check the security status of the required operation. If the security level
        /// is not sufficient, throw an exception.
        /// </summary>
        public void Filter(RestMethodInfo methodInfo, HttpContext httpContext, MivaLia.LogicContext logicContext, ref System.IO.Stream inputStream)
        {
            bool authenticationOk = TryFilter(methodInfo, httpContext, logicContext);

            if (!authenticationOk)
                throw new UnauthorizedAccessException();
        }

        public bool TryFilter(RestMethodInfo methodInfo, HttpContext httpContext, MivaLia.LogicContext logicContext)
        {
            // Fetch the security setting of the method/class being invoked.
            MethodSecurity requiredSecurity = RequiredSecurity(methodInfo);

            if (requiredSecurity == MethodSecurity.Vault)
            {
                if (!logicContext.IsLoggedOnToVault)
                    throw new System.UnauthorizedAccessException("Login to vault failed");
            }

            if (requiredSecurity == MethodSecurity.Application || requiredSecurity == MethodSecurity.ApplicationAdmin)
            {
                if (!logicContext.IsLoggedOnToApplication)
                    throw new System.UnauthorizedAccessException("Login to application failed");
            }

            if (requiredSecurity == MethodSecurity.ApplicationAdmin)
            {
                /**
                 * Check admin permissions
                 */
                try
                {
                    ((CyviRelAPI.CyviRelServerApplication)logicContext.CyviRelApplication).LicenseManagementOperations.GetLicenseStatus();
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    throw new ForbiddenException("Admin permissions required");
                }
            }

            /**
             * No need to check "None" or "AuthenticationWithoutLogOut" because they do not impose any according 
			 * authentication rules.
             */

            return true;
        }

        /// <summary>
        /// Fetch the required security level for this method invocation. Default is Vault
        /// </summary>
        /// <returns>The security level for this method</returns>
        public MethodSecurity RequiredSecurity(RestMethodInfo methodInfo)
        {
            MethodSecurity security = MethodSecurity.Vault;

            // If the method has a custom MethodSecurity attribute, use this.
            // Otherwise, check the class which the method belongs to.

            System.Object[] securityAttributes;

            securityAttributes = methodInfo.Method.GetCustomAttributes(typeof(MethodSecurityAttribute), false);
            
            if (securityAttributes.Length == 0)
            {
                securityAttributes = methodInfo.Type.GetCustomAttributes(typeof(MethodSecurityAttribute), false);
            }

            if (securityAttributes.Length > 0)
            {
                security = ((MethodSecurityAttribute)securityAttributes[0]).MethodSecurity;
            }

            return security;
        }
    }
}
