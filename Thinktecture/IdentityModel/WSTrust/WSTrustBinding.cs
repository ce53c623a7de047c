using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Thinktecture.IdentityModel.WSTrust
{
    /// <summary>
    /// Base of the WS-Trust bindings: the security element of the subclass, text encoding and an
    /// HTTP transport (HTTPS unless the mode is Message or None).
    /// </summary>
    public abstract class WSTrustBinding : Binding
    {
        protected WSTrustBinding(SecurityMode securityMode)
        {
            this.SecurityMode = securityMode;
        }

        public SecurityMode SecurityMode { get; private set; }

        public override string Scheme
        {
            get { return IsHttps ? "https" : "http"; }
        }

        private bool IsHttps
        {
            get { return SecurityMode != SecurityMode.Message && SecurityMode != SecurityMode.None; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            var elements = new BindingElementCollection();
            var security = CreateSecurityBindingElement();
            if (security != null)
                elements.Add(security);
            elements.Add(new TextMessageEncodingBindingElement());
            var transport = IsHttps ? new HttpsTransportBindingElement() : new HttpTransportBindingElement();
            if (SecurityMode == SecurityMode.Transport)
                ApplyTransportSecurity(transport);
            elements.Add(transport);
            return elements;
        }

        /// <summary>
        /// Creates the security binding element; null for transport security only
        /// </summary>
        protected abstract SecurityBindingElement CreateSecurityBindingElement();

        protected virtual void ApplyTransportSecurity(HttpTransportBindingElement transport)
        {
        }
    }
}
