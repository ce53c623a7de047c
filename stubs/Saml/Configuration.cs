// Stand-in for the SAML library's configuration (ComponentSpace.SAML2.Configuration): the partner
// identity providers of a small XML file, each with the thumbprint of the certificate that signs
// its assertions:
//   <SAMLConfiguration><PartnerIdentityProvider Name="..." CertificateThumbprint="..." /></SAMLConfiguration>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ComponentSpace.SAML2.Configuration
{
    public class SAMLConfiguration
    {
        private XElement root;

        /// <summary>The configuration loaded last; null before the first Load.</summary>
        public static SAMLConfiguration Current { get; private set; }

        /// <summary>Loads the file; a relative path is taken from the folder of this assembly.</summary>
        public static void Load(string path)
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(SAMLConfiguration).Assembly.CodeBase).LocalPath);
            Current = new SAMLConfiguration { root = XDocument.Load(Path.Combine(folder, path)).Root };
        }

        /// <summary>The partner identity provider of that name, or null.</summary>
        public ProviderConfiguration GetPartnerIdentityProvider(string name)
        {
            XElement provider = root.Elements("PartnerIdentityProvider").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            return provider == null ? null : new ProviderConfiguration { CertificateThumbprint = (string)provider.Attribute("CertificateThumbprint") };
        }
    }

    public class ProviderConfiguration
    {
        public string CertificateThumbprint { get; set; }
    }
}
