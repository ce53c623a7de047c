/*
 * Builds a WS-Trust binding that authenticates with Windows credentials. Message security uses
 * SSPI negotiation inside the SOAP message, while TransportWithMessageCredential runs that
 * negotiation over a secured transport. HTTP transport authentication is Negotiate.
 */
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Net;

namespace Thinktecture.IdentityModel.WSTrust
{
    /// <summary>
    /// WSTrust binding
    /// </summary>
    public class WindowsWSTrustBinding : WSTrustBinding
    {
        public WindowsWSTrustBinding()
            : this(SecurityMode.Message) { }

        public WindowsWSTrustBinding(SecurityMode securityMode)
            : base(securityMode) { }

        /// <summary>
        /// Creates the security binding element
        /// </summary>
        protected override SecurityBindingElement CreateSecurityBindingElement()
        {
            if (SecurityMode.Message == SecurityMode)
            {

                    return SecurityBindingElement.CreateSspiNegotiationBindingElement(requireCancellation: true);

            }
            else if (SecurityMode.TransportWithMessageCredential == SecurityMode)
            {

                    return SecurityBindingElement.CreateSspiNegotiationOverTransportBindingElement(requireCancellation: true);

            }
            else
            {
                // Any other security mode gets no security binding element from this override.
                return null;
            }
        }

        protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
        {
            transport.AuthenticationScheme = AuthenticationSchemes.Negotiate;
        }
    }
}
