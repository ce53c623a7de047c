// Stand-in for the SAML library's assertion classes (ComponentSpace.SAML.Assertions for SAML 1.1,
// ComponentSpace.SAML2.Assertions for SAML 2.0): reads the assertion XML it is given and checks its
// enveloped XML signature against a certificate.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ComponentSpace.SAML.Assertions
{
    public static class AssertionSignature
    {
        public static bool IsSigned(XmlElement assertion)
        {
            return assertion["Signature", SignedXml.XmlDsigNamespaceUrl] != null;
        }

        /// <summary>
        /// True when the assertion's own signature (its one reference naming the assertion's ID or
        /// AssertionID) verifies with the certificate's key.
        /// </summary>
        public static bool Verify(XmlElement assertion, X509Certificate2 certificate)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(assertion.OuterXml);
            var signed = new Signature(document);
            signed.LoadXml(document.DocumentElement["Signature", SignedXml.XmlDsigNamespaceUrl]);
            string id = Signature.IdOf(document.DocumentElement);
            return signed.SignedInfo.References.Count == 1 && ((Reference)signed.SignedInfo.References[0]).Uri == "#" + id
                && signed.CheckSignature(certificate, true);
        }

        private class Signature : SignedXml
        {
            public Signature(XmlDocument document) : base(document)
            {
            }

            internal static string IdOf(XmlElement element)
            {
                return element.HasAttribute("AssertionID") ? element.GetAttribute("AssertionID") : element.GetAttribute("ID");
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return IdOf(document.DocumentElement) == idValue ? document.DocumentElement : base.GetIdElement(document, idValue);
            }
        }
    }

    /// <summary>A SAML 1.1 assertion.</summary>
    public class Assertion
    {
        internal const string Namespace = "urn:oasis:names:tc:SAML:1.0:assertion";
        private XmlElement element;

        public Assertion(XmlElement element)
        {
            this.element = element;
        }

        public string AssertionID
        {
            get { return element.GetAttribute("AssertionID"); }
        }

        public IList<AttributeStatement> GetAttributeStatements()
        {
            return element.GetElementsByTagName("AttributeStatement", Namespace).Cast<XmlElement>().Select(s => new AttributeStatement(s)).ToList();
        }
    }

    public class AttributeStatement
    {
        public AttributeStatement(XmlElement element)
        {
            Attributes = element.GetElementsByTagName("Attribute", Assertion.Namespace).Cast<XmlElement>().Select(a => new Attribute(a)).ToList();
        }

        public IList<Attribute> Attributes { get; private set; }
    }

    public class Attribute
    {
        public Attribute(XmlElement element)
        {
            Name = element.GetAttribute("AttributeName");
            Values = element.GetElementsByTagName("AttributeValue", Assertion.Namespace).Cast<XmlElement>().Select(v => new AttributeValue { Value = v.InnerText }).ToList();
        }

        public string Name { get; private set; }

        public IList<AttributeValue> Values { get; private set; }
    }

    public class AttributeValue
    {
        public string Value { get; set; }
    }
}

namespace ComponentSpace.SAML2.Assertions
{
    public static class SAMLAssertionSignature
    {
        public static bool IsSigned(XmlElement assertion)
        {
            return SAML.Assertions.AssertionSignature.IsSigned(assertion);
        }

        public static bool Verify(XmlElement assertion, X509Certificate2 certificate)
        {
            return SAML.Assertions.AssertionSignature.Verify(assertion, certificate);
        }
    }

    /// <summary>A SAML 2.0 assertion.</summary>
    public class SAMLAssertion
    {
        internal const string Namespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        private XmlElement element;

        public SAMLAssertion(XmlElement element)
        {
            this.element = element;
        }

        /// <summary>The subject's NameID, or null.</summary>
        public string GetNameID()
        {
            XmlNode nameId = element.GetElementsByTagName("NameID", Namespace).Item(0);
            return nameId == null ? null : nameId.InnerText;
        }

        public IList<AttributeStatement> GetAttributeStatements()
        {
            return element.GetElementsByTagName("AttributeStatement", Namespace).Cast<XmlElement>().Select(s => new AttributeStatement(s)).ToList();
        }
    }

    public class AttributeStatement
    {
        private XmlElement element;

        public AttributeStatement(XmlElement element)
        {
            this.element = element;
        }

        public IList<SAMLAttribute> GetUnencryptedAttributes()
        {
            return element.GetElementsByTagName("Attribute", SAMLAssertion.Namespace).Cast<XmlElement>().Select(a => new SAMLAttribute(a)).ToList();
        }
    }

    public class SAMLAttribute
    {
        public SAMLAttribute(XmlElement element)
        {
            Name = element.GetAttribute("Name");
            Values = element.GetElementsByTagName("AttributeValue", SAMLAssertion.Namespace).Cast<XmlElement>().Select(v => new AttributeValue { Data = v.InnerText }).ToList();
        }

        public string Name { get; private set; }

        public IList<AttributeValue> Values { get; private set; }
    }

    public class AttributeValue
    {
        public string Data { get; set; }
    }
}
