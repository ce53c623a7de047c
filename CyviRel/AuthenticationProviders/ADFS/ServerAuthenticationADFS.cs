/*
 * Validates a client's identity token and returns its claims as a string dictionary. Validate
 * reads its settings from the configuration dictionary and then takes one of two paths. The SAML
 * path loads the XML, verifies its signature against a certificate found by thumbprint in the
 * local machine store, checks the time window and audience, and reads the attributes through the
 * SAML library. Any other service setting sends the token through WIF token handlers, where
 * TrustedIssuerNameRegistry checks the signing certificate. Both paths join repeated claim values
 * with newlines, then optionally log the claims and enforce the required claim values.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using System.Collections;
using System.ServiceModel;
using System.IO.Compression;
using System.IdentityModel;
using System.Net.Security;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.Xml.Serialization;
using System.IdentityModel.Protocols.WSTrust;
using System.Security.Claims;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ServiceModel.Security;
using System.Web;
using System.Reflection;
using CyviRel.AuthenticationProviders;
using System.Diagnostics;
using Thinktecture.IdentityModel.WSTrust;
using ComponentSpace.SAML2.Configuration;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2;
using ComponentSpace.SAML.Assertions;
using System.Xml.Schema;

namespace CyviRel.AuthenticationProviders.ADFS
{
    /// <summary>
    /// Keeps no per-call data in fields, because every setting arrives in the configuration
    /// dictionary on each Validate call. The SAML library configuration and the CryptoConfig
    /// algorithm registration that Validate touches are process-wide rather than per instance.
    /// </summary>
    public class ServerAuthenticationADFS : IServerAuthentication
    {
        /// <summary>
        /// Audience used on both paths when no RPID setting is given; a token must name this exact
        /// string as an audience.
        /// </summary>
        const string RELAYING_PARTY_ID_DEFAULT = "http://cyvirel.com/MFServer";

        const string CONFIGKEY_RPID = "RPID";
        const string CONFIGKEY_ADFSCERTSUBJECT = "ADFSCertSubject";
        const string CONFIGKEY_ADFSCERTTHUMBPRINT = "ADFSCertThumbprint";
        /// <summary>
        /// Newline-separated list of alternating claim type and required value, checked by
        /// ValidateRequiredClaims.
        /// </summary>
        const string CONFIGKEY_REQUIREDCLAIMS = "RequiredClaims";
        const string CONFIGKEY_LOGCLAIMS = "LogClaims";
        const string CONFIGKEY_AUTHENTICATIONSERVICE = "AuthenticationService";
        /// <summary>
        /// Names the SAML 1.1 attribute whose value becomes the IsAuthenticated entry; defaults to
        /// DEFAULTSAML11SUCCESSCLAIM.
        /// </summary>
        const string CONFIGKEY_SAML11SUCCESSCLAIM = "SAML11SuccessClaim";

        /// <summary>
        /// Key in authdata holding the token text, which is base64 for SAMLv11 and raw XML
        /// otherwise.
        /// </summary>
        const string AUTHDATAKEY_TOKEN = "Token";

        const string AUTHTYPE_SAMLv11 = "SAMLv11";

        // Keys for validation data
        const string VALDATAKEY_PRINCIPALNAME = "Principal.Identity.Name";
        const string VALDATAKEY_AUTHTYPE = "Principal.Identity.AuthenticationType";
        const string VALDATAKEY_ISAUTH = "Principal.Identity.IsAuthenticated";

        /// <summary>
        /// Compared exactly and case-sensitively with the AuthenticationService setting; any other
        /// value, including an absent setting, selects the WS-Federation path.
        /// </summary>
        const string SAML_AUTHENTICATION = "SAML";

        /// <summary>
        /// Signature method URI that CryptoConfig maps to RSAPKCS1SHA256SignatureDescription so
        /// that SHA-256 signed assertions can be verified.
        /// </summary>
        const string SHA256_SIGNATURE_ALGORITHM = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        const string DEFAULTSAML11SUCCESSCLAIM = "isauthenticated";

        /// <summary>
        /// Default store name of the local machine location; it is opened inside GetCertificate
        /// only when a thumbprint lookup is needed.
        /// </summary>
        X509Store certificateStore { get; set; }

        public ServerAuthenticationADFS()
        {
            certificateStore = new X509Store(StoreLocation.LocalMachine);
        }

        /// <summary>
        /// Returns claim types mapped to values, with repeated values joined by newlines, plus the
        /// three Principal.Identity entries. Any failure, including null arguments, missing keys, a
        /// bad token or unmet required claims, leaves as a System.Exception thrown from the catch
        /// block.
        /// </summary>
        public IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration)
        {
            IStringDictionary retval = new StringDictionary();
            string relayingPartyId;
            string certSubject;
            string certThumbprint;

            // Get authentication service - WSFederation or SAML
            string authenticationService;

            try
            {
                // Placed inside the try so that this failure is rewrapped the same way as every
                // other failure.
                if (authdata == null || configuration == null)
                    throw new InvalidDataException();

                // Get relaying party ID
                relayingPartyId = RELAYING_PARTY_ID_DEFAULT;
                // RPID is only read here for the WS-Federation audience; the SAML path re-reads it
                // inside IsCurrentForRelayingParty.
                if (configuration.Contains(CONFIGKEY_RPID))
                    relayingPartyId = GetFromDictionary(configuration, CONFIGKEY_RPID);

                // Get ADFS server certificate subject
                certSubject = "";
                // An empty subject makes TrustedIssuerNameRegistry reject every WS-Federation
                // token, so this setting is effectively required on that path.
                if (configuration.Contains(CONFIGKEY_ADFSCERTSUBJECT))
                    certSubject = GetFromDictionary(configuration, CONFIGKEY_ADFSCERTSUBJECT);

                // Get ADFS server certificate thumbprint
                certThumbprint = "";
                // Left empty, the thumbprint check in TrustedIssuerNameRegistry is skipped and
                // only the subject is matched.
                if (configuration.Contains(CONFIGKEY_ADFSCERTTHUMBPRINT))
                    certThumbprint = GetFromDictionary(configuration, CONFIGKEY_ADFSCERTTHUMBPRINT);

                // Get authentication service - WSFederation or SAML2.0
                authenticationService = "";
                if (configuration.Contains(CONFIGKEY_AUTHENTICATIONSERVICE))
                    authenticationService = GetFromDictionary(configuration, CONFIGKEY_AUTHENTICATIONSERVICE);

                // Validate the SAML security token
                if (authenticationService.Equals(SAML_AUTHENTICATION))
                {
                    // SAML token
                    string tokenText = GetFromDictionary(authdata, AUTHDATAKEY_TOKEN);

                    // SAMLv1.1 token case
                    if (authdata.Contains("AuthenticationType") && authdata["AuthenticationType"] == AUTHTYPE_SAMLv11)
                    { 
                        // SAML 1.1 tokens arrive base64-encoded and are decoded as UTF-8 XML
                        // before loading.
                        tokenText = Encoding.UTF8.GetString(Convert.FromBase64String(tokenText));
                    }

                    XmlDocument samlToken = new XmlDocument();
                    // The signature digest covers the XML exactly as signed, so normalising
                    // whitespace would make verification fail.
                    samlToken.PreserveWhitespace = true;
                    // With no resolver, loading the token fetches no external resources.
                    samlToken.XmlResolver = null;
                    samlToken.LoadXml(tokenText);

                    //
                    // Parse out the claims from SAML token
                    //

                    // SHA256 is used for signature so need to add the signature to CryptoConfig
                    CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), SHA256_SIGNATURE_ALGORITHM);

                    // This must run before either parser, because both read
                    // SAMLConfiguration.Current for the partner identity provider and
                    // LoadSAMLConfiguration throws if that provider is missing.
                    LoadSAMLConfiguration(configuration);

                    // Uses the same AuthenticationType test as the decoding step, so a token that
                    // was decoded as 1.1 is also parsed as 1.1; every other type goes to the 2.0
                    // parser.
                    if (authdata.Contains("AuthenticationType") && authdata["AuthenticationType"] == AUTHTYPE_SAMLv11)
                    {
                        retval = ParseSAML11(authdata, samlToken, configuration);
                    }
                    else
                    {
                        retval = ParseSAML20(authdata, samlToken, configuration);
                    }

                    // Prefixes the account claim with the domain claim. For example, with
                    // DomainClaim "dom" = "CORP" and AccountClaim "acct" = "jdoe", the "acct"
                    // entry becomes "CORP\jdoe". It is skipped when the DomainClaim setting is
                    // blank or its claim value is empty.
                    if (configuration.Contains("DomainClaim") && configuration.Contains("AccountClaim")
                        && configuration["DomainClaim"].Trim().Length > 0 
                        && retval[configuration["DomainClaim"]] != null && retval[configuration["DomainClaim"]].Length > 0)
                    {
                        retval[configuration["AccountClaim"]] = retval[configuration["DomainClaim"]] + @"\" + retval[configuration["AccountClaim"]];
                    }   
                }
                else
                {
                    // WIF's token handlers, which Mono lacks, are compiled apart from Validate (in a local
                    // function), so that the SAML path runs there.
                    ValidateWSFederationToken();
                    void ValidateWSFederationToken()
                    {
                    // WSFederation token is XML
                    string tokenText = GetFromDictionary(authdata, AUTHDATAKEY_TOKEN);

                    // Both handlers are registered so that either a SAML 1.1 or a SAML 2.0 token
                    // can be read; the SAML 2.0 one replaces subject confirmation data validation
                    // with a time-window check.
                    SecurityTokenHandlerCollection securityTokenHandlerCollection = new SecurityTokenHandlerCollection(new SecurityTokenHandler[]
                       {
                            new SamlSecurityTokenHandler(),
                            new CyviRelSaml2SecurityTokenHandler(),
                       });

                    securityTokenHandlerCollection.Configuration.AudienceRestriction = new AudienceRestriction();
                    // ValidateToken rejects any token whose audience restriction does not list
                    // this URI.
                    securityTokenHandlerCollection.Configuration.AudienceRestriction.AllowedAudienceUris.Add(new Uri(relayingPartyId));

                    // Validation stops here if the handler configuration's certificate validation
                    // mode is anything other than PeerOrChainTrust.
                    if (securityTokenHandlerCollection.Configuration.CertificateValidationMode != X509CertificateValidationMode.PeerOrChainTrust)
                    {
                        throw new Exception("CertificateValidationMode is not 'PeerOrChainTrust'.");
                    }

                    // Decides the issuer name from the signing certificate and throws for any
                    // certificate that does not match the configured subject and thumbprint.
                    TrustedIssuerNameRegistry issuerNameRegistry = new TrustedIssuerNameRegistry(certSubject, certThumbprint);
                    securityTokenHandlerCollection.Configuration.IssuerNameRegistry = issuerNameRegistry;

                    XmlTextReader tokenReader = new XmlTextReader(new StringReader(tokenText));
                    // Refuses DTDs in the token XML before the handlers read it.
                    tokenReader.DtdProcessing = DtdProcessing.Prohibit;
                    SecurityToken token = securityTokenHandlerCollection.ReadToken(tokenReader);
                    // Only the first identity returned by ValidateToken becomes the principal
                    // whose name and claims are reported.
                    ClaimsPrincipal principal = new ClaimsPrincipal(securityTokenHandlerCollection.ValidateToken(token).First());

                    //
                    // Parse out the claims
                    //
                    retval.Add(VALDATAKEY_PRINCIPALNAME, principal.Identity.Name);
                    retval.Add(VALDATAKEY_AUTHTYPE, principal.Identity.AuthenticationType);
                    retval.Add(VALDATAKEY_ISAUTH, principal.Identity.IsAuthenticated.ToString());

                    // Repeated claim types are merged. For example, two "role" claims "user" and
                    // "admin" end up as "user\nadmin" under one key.
                    foreach (var claim in principal.Claims)
                    {
                        // For duplicate keys, add new line for the value
                        if (retval.Contains(claim.Type))
                        {
                            string value = retval[claim.Type];
                            value = value + "\n" + claim.Value;
                            retval[claim.Type] = value;
                        }
                        else
                        {
                            retval.Add(claim.Type, claim.Value);
                        }
                    }
                    }
                }

                //
                // Log the claims
                //
                LogClaims(configuration, retval);

                //
                // Validate required claims
                //
                if (!ValidateRequiredClaims(configuration, retval))
                {
                    // Thrown inside the try, so it reaches the caller rewrapped by the catch
                    // below.
                    throw new Exception("Required claims are not satisfied.");
                }
            }
            catch (Exception e)
            {
                System.Exception innerException = e.InnerException;
                // The new exception's message is the full ToString text of the inner exception, or
                // of the caught one when there is no inner exception. Callers therefore see the
                // original type, message and stack only as text, always inside a plain
                // System.Exception.
                string message = innerException != null ? innerException.ToString() : e.ToString();               
                throw new System.Exception(message);
            }

            return retval;
        }

        /// <summary>
        /// When SamlConfigurationPath is set and non-empty, the SAML configuration file is reloaded
        /// on every call. The SAML2.PartnerIdentityProvider setting is always required here,
        /// because GetFromDictionary throws InvalidDataException without it.
        /// </summary>
        void LoadSAMLConfiguration(IStringDictionary configuration)
        {
            // Load SAML configuration
            if (configuration.Contains("SamlConfigurationPath") && !String.IsNullOrEmpty(GetFromDictionary(configuration, "SamlConfigurationPath")))
            {
                SAMLConfiguration.Load(GetFromDictionary(configuration, "SamlConfigurationPath"));
            }

            // Be sure everything is OK
            if (SAMLConfiguration.Current == null || SAMLConfiguration.Current.GetPartnerIdentityProvider(GetFromDictionary(configuration, "SAML2.PartnerIdentityProvider")) == null)
            {
                throw new Exception("SAML is not configured properly. There is no configuration in saml.config for partner identity provider " +
                    GetFromDictionary(configuration, "SAML2.PartnerIdentityProvider") + " or the saml.config is not available.");
            }
        }

        /// <summary>
        /// Parses the claims using Saml11Assertion.
        /// </summary>
        IStringDictionary ParseSAML11(IStringDictionary authData, XmlDocument assertionXml, IStringDictionary configuration)
        {
            IStringDictionary retval = new StringDictionary();
            XmlElement assertionElement = assertionXml.DocumentElement;

            // Get the certificate thumbprint
            var configurationProvider = SAMLConfiguration.Current.GetPartnerIdentityProvider(GetFromDictionary(configuration, "SAML2.PartnerIdentityProvider")) as ProviderConfiguration;
            string certificateThumbprint = configurationProvider.CertificateThumbprint;

            if (certificateThumbprint == null)
            {
                throw new Exception("Certificate thumbprint not found from configuration. ");
            }

            // Verify the assertion
            if (! IsValidSaml11Assertion(assertionElement, certificateThumbprint) || !IsCurrentForRelayingParty(assertionElement, configuration))
            {
                throw new Exception("Received assertion is not valid");
            }

            // OK, extract the data
            ComponentSpace.SAML.Assertions.Assertion assertion = new ComponentSpace.SAML.Assertions.Assertion(assertionElement);
            if (assertion != null)
            {
                // For SAML 1.1 the principal name is the assertion ID, not a subject name.
                retval.Add(VALDATAKEY_PRINCIPALNAME, assertion.AssertionID);
                // The reported authentication type is the caller's own AuthenticationType value,
                // here SAMLv11.
                retval.Add(VALDATAKEY_AUTHTYPE, GetFromDictionary(authData, "AuthenticationType"));
                foreach (ComponentSpace.SAML.Assertions.AttributeStatement statement in assertion.GetAttributeStatements())
                {
                    IList<ComponentSpace.SAML.Assertions.Attribute> attributes = statement.Attributes;
                    foreach (ComponentSpace.SAML.Assertions.Attribute attribute in attributes)
                    {
                        // Each attribute value becomes one line under the attribute name, so
                        // multi-valued attributes are joined by newlines.
                        foreach (var value in attribute.Values)
                        {
                            // For duplicate keys, add new line for the value
                            if (retval.Contains(attribute.Name))
                            {
                                string oldValue = retval[attribute.Name];
                                oldValue = oldValue + "\n" + value.Value;
                                retval[attribute.Name] = oldValue;
                            }
                            else
                            {
                                retval.Add(attribute.Name, value.Value.ToString());
                            }
                        }
                    }
                }

                // The "IsAuthenticated" value is determined by a claim, by default isauthenticated;
                // if necessary configure the SAML11SuccessClaim setting in configuration
                string successClaim = configuration.Contains(CONFIGKEY_SAML11SUCCESSCLAIM) ? GetFromDictionary(configuration, CONFIGKEY_SAML11SUCCESSCLAIM) : DEFAULTSAML11SUCCESSCLAIM;
                // The value is whatever the success attribute holds, possibly newline-joined. For
                // example, "isauthenticated" = "true" yields "true", and a missing attribute
                // yields "false".
                string successValue = retval.Contains(successClaim) ? retval[successClaim] : "false";
            
                retval.Add(VALDATAKEY_ISAUTH, successValue);
            }

            return retval;
        }

        /// <summary>
        /// Returns false only when a signed assertion fails verification; an unsigned assertion or
        /// a certificate that cannot be found throws instead.
        /// </summary>
        bool IsValidSaml11Assertion(XmlElement assertionElement, string certificateThumbprint)
        {
            bool isValid = false;

            if (AssertionSignature.IsSigned(assertionElement))
            {
                // Need to get the public key 
                X509Certificate2 cert = GetCertificate(certificateThumbprint);

                if (cert == null)
                {
                    throw new Exception("Machine certificate was not found.");
                }

                // Check if valid
                isValid = AssertionSignature.Verify(assertionElement, cert);
            }
            else
            {
                throw new Exception("Assertion is not signed.");
            }

            return isValid;
        }

        /// <summary>
        /// True when the assertion's conditions hold now and name the relaying party among their audiences
        /// (SAML 1.1 and 2.0 alike).
        /// </summary>
        bool IsCurrentForRelayingParty(XmlElement assertionElement, IStringDictionary configuration)
        {
            // Reads the same RPID setting and default that the WS-Federation path uses.
            string relayingPartyId = configuration.Contains(CONFIGKEY_RPID) ? GetFromDictionary(configuration, CONFIGKEY_RPID) : RELAYING_PARTY_ID_DEFAULT;
            // Looks only for a direct Conditions child in the assertion's own namespace, which
            // works for both SAML versions; without one the assertion is rejected.
            XmlElement conditions = assertionElement["Conditions", assertionElement.NamespaceURI];
            if (conditions == null)
                return false;

            DateTime now = DateTime.UtcNow;
            // Both bounds are optional and read as UTC. For example, with NotOnOrAfter at
            // 10:05:00Z the assertion is already rejected at exactly 10:05:00, while NotBefore at
            // that time is accepted from 10:05:00 onwards.
            if ((conditions.HasAttribute("NotBefore") && now < XmlConvert.ToDateTime(conditions.GetAttribute("NotBefore"), XmlDateTimeSerializationMode.Utc))
                || (conditions.HasAttribute("NotOnOrAfter") && now >= XmlConvert.ToDateTime(conditions.GetAttribute("NotOnOrAfter"), XmlDateTimeSerializationMode.Utc)))
                return false;

            // Searches every descendant Audience element, so the nesting of SAML 1.1
            // AudienceRestrictionCondition and SAML 2.0 AudienceRestriction both match. The
            // trimmed text must equal the relaying party ID exactly.
            return conditions.GetElementsByTagName("Audience", assertionElement.NamespaceURI).Cast<XmlElement>().Any(audience => audience.InnerText.Trim() == relayingPartyId);
        }

        X509Certificate2 GetCertificate(string certificateThumbprint)
        {
            X509Certificate2 cert = null;

            // A null or empty thumbprint returns null without touching the store. Before
            // searching, the code strips any character outside U+0000 to U+007F from the
            // thumbprint.
            if (certificateThumbprint != null && certificateThumbprint.Length > 0)
            {
                // Find certificate in Local Computer Personal certificate store
                // by using the certificate thumbprint

                certificateThumbprint = Regex.Replace(certificateThumbprint, @"[^\u0000-\u007F]", string.Empty);
                // OpenExistingOnly fails if the store does not exist instead of creating it.
                certificateStore.Open(OpenFlags.OpenExistingOnly);

                // The third argument is false, so expired or untrusted certificates are still
                // returned. A certificate is returned only when exactly one matches; zero or
                // several matches give null.
                X509Certificate2Collection certificates = certificateStore.Certificates.Find(
                    X509FindType.FindByThumbprint, 
                    certificateThumbprint, 
                    false);
                    
                // Did we find the required certificate ?
                if (certificates.Count == 1)
                {
                    // Use the first certificate that was found
                    cert = certificates[0];
                }
            }        

            return cert;
        }

        /// <summary>
        /// Parses the claims using SAMLV2.0 assertion.
        /// </summary>
        IStringDictionary ParseSAML20(IStringDictionary authData, XmlDocument xml, IStringDictionary configuration)
        {
            IStringDictionary retval = new StringDictionary();

            // Get the certificate thumbprint
            var configurationProvider = SAMLConfiguration.Current.GetPartnerIdentityProvider(GetFromDictionary(configuration, "SAML2.PartnerIdentityProvider")) as ProviderConfiguration;
            // A missing partner provider is handled here as a null thumbprint, which then throws
            // the message below.
            string certificateThumbprint = configurationProvider != null ? configurationProvider.CertificateThumbprint : null;

            if (certificateThumbprint == null)
            {
                throw new Exception("Certificate thumbprint not found from configuration. ");
            }

            // Verify the assertion
            if (!IsValidSaml20Assertion(xml.DocumentElement, certificateThumbprint) || !IsCurrentForRelayingParty(xml.DocumentElement, configuration))
            {
                throw new Exception("Received assertion is not valid");
            }

            SAMLAssertion assertion = new SAMLAssertion(xml.DocumentElement);

            // The principal name comes from the assertion subject's NameID.
            retval.Add(VALDATAKEY_PRINCIPALNAME, assertion.GetNameID());
            retval.Add(VALDATAKEY_AUTHTYPE, GetFromDictionary(authData, "AuthenticationType"));
            // IsAuthenticated is taken from the caller's Success entry, not from the assertion,
            // and a missing Success key throws.
            retval.Add(VALDATAKEY_ISAUTH, GetFromDictionary(authData, "Success"));
            
            foreach (ComponentSpace.SAML2.Assertions.AttributeStatement statement in assertion.GetAttributeStatements())
            {
                // Only unencrypted attributes are read, so encrypted attributes contribute no
                // claims.
                IList<ComponentSpace.SAML2.Assertions.SAMLAttribute> attributes = statement.GetUnencryptedAttributes();
                foreach (ComponentSpace.SAML2.Assertions.SAMLAttribute attribute in attributes)
                {
                    foreach (ComponentSpace.SAML2.Assertions.AttributeValue value in attribute.Values)
                    {
                        // For duplicate keys, add new line for the value
                        if (retval.Contains(attribute.Name))
                        {
                            string oldValue = retval[attribute.Name];
                            oldValue = oldValue + "\n" + value.Data;
                            retval[attribute.Name] = oldValue;
                        }
                        else
                        {
                            retval.Add(attribute.Name, value.Data.ToString());
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Throws when the assertion is unsigned or the certificate is not found, and otherwise
        /// returns the library's verification result.
        /// </summary>
        bool IsValidSaml20Assertion(XmlElement assertionElement, string certificateThumbprint)
        {
            if (!ComponentSpace.SAML2.Assertions.SAMLAssertionSignature.IsSigned(assertionElement))
            {
                throw new Exception("Assertion is not signed.");
            }

            X509Certificate2 cert = GetCertificate(certificateThumbprint);
            if (cert == null)
            {
                throw new Exception("Machine certificate was not found.");
            }

            return ComponentSpace.SAML2.Assertions.SAMLAssertionSignature.Verify(assertionElement, cert);
        }

        /// <summary>
        /// Runs only when LogClaims is "true" in any letter case, and writes a single information
        /// entry under event source "CyviRel" with event ID 4.
        /// </summary>
        void LogClaims(IStringDictionary configuration, IStringDictionary claims)
        {
            // Is logging on ?
            if (configuration.Contains(CONFIGKEY_LOGCLAIMS) && GetFromDictionary(configuration, CONFIGKEY_LOGCLAIMS).ToLower() == "true")
            {
                EventLog eventLog = new EventLog();
                eventLog.Source = "CyviRel";

                // Create claim string
                string claimStr = "";

                IStringList keys = claims.Keys;
                for (int i = 0; i < keys.Count; i++)
                {
                    string type = keys[i];
                    string value = claims[type];
                    
                    string[] values = null;
                    // Newline-joined values are split apart again, so each value gets its own
                    // "type -> value" line. For example, "role" = "user\nadmin" logs "role ->
                    // user" and "role -> admin".
                    if (value != null)
                        values = value.Split('\n');
                    
                    if (values != null)
                    {
                        for (int j = 0; j < values.Length; j++)
                        {
                            claimStr = claimStr + type + " -> " + values[j] + "\n";
                        }
                    }
                    else
                    { 
                        claimStr = claimStr + type + " -> " + value + "\n";
                    }
                }

                // Log as information
                int eventId = 4;

                eventLog.WriteEntry(claimStr, EventLogEntryType.Information, eventId);
            }
        }

        /// <summary>
        /// Returns true when RequiredClaims is absent; otherwise every listed pair must be
        /// satisfied, and the first failing pair stops the check.
        /// </summary>
        bool ValidateRequiredClaims(IStringDictionary configuration, IStringDictionary claims)
        {
            bool check = true;

            if (configuration.Contains(CONFIGKEY_REQUIREDCLAIMS))
            {
                string requiredClaims = GetFromDictionary(configuration, CONFIGKEY_REQUIREDCLAIMS);

                string[] claimList = requiredClaims.Split('\n');
                // Steps through the list two entries at a time, and an odd trailing entry is
                // ignored. For example, "role\nadmin\ndept\nIT" requires role = admin and dept =
                // IT.
                for (int i = 0; i + 1 < claimList.Length; i = i + 2)
                {
                    String key = claimList[i];
                    String value = claimList[i + 1];

                    // Make sure we have the required claim result
                    if (!claims.Contains(key))
                    {
                        check = false;
                        break;
                    }

                    // OK, so we have the required claim, but
                    // we need to make sure also that the value is correct
                    check = false;
                    string claimDataResult = GetFromDictionary(claims, key);

                    // We might have multiple arguments for one key
                    string[] claimDataResults = claimDataResult.Split('\n');
                    foreach(string claimValue in claimDataResults)
                    {
                        // A pair is satisfied if any one of the claim's newline-separated values
                        // equals the required value under String.CompareTo. For example, role =
                        // "user\nadmin" satisfies role = admin.
                        if (claimValue.CompareTo(value) == 0)
                        {
                            check = true;
                            break;
                        }
                    }

                    if (!check)
                    {
                        break;
                    }
                }

            }

            return check;
        }

        /// <summary>
        /// Throws InvalidDataException carrying the key name when the key is absent, which turns a
        /// missing setting into a validation failure.
        /// </summary>
        string GetFromDictionary(IStringDictionary dict, string key)
        {
            if (!dict.Contains(key))
                throw new InvalidDataException(key);

            return dict[key];
        }

        //
        // Handle the situation where GARTANO/MFClient.dll cannot find the ServerAuthenticationADFS dll
        //

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fullLocalPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));

            // This assembly has MUST be found from binary folder
            string dllPath = Path.Combine(fullLocalPath, assemblyName + ".dll"); 
            if (File.Exists(dllPath))
            {           
                return Assembly.LoadFrom(dllPath);
            }
            if (Assembly.GetExecutingAssembly().FullName != args.Name)
                return null;

            return Assembly.GetExecutingAssembly();
        }

    }

    //
    // Trusted issuer name registry is used to whether token has valid issuer
    //

    public class TrustedIssuerNameRegistry : IssuerNameRegistry
    { 
        /// <summary>
        /// An empty subject makes GetIssuerName reject every token, while an empty thumbprint
        /// disables the thumbprint check.
        /// </summary>
        string m_certSubject;
        string m_certThumbprint;

        public TrustedIssuerNameRegistry(string certSubject, string certThumbprint)
        {
            this.m_certSubject = certSubject;
            this.m_certThumbprint = certThumbprint;
        }

        //
        // Validate that the issuer is supplied subject
        // 
        public override string GetIssuerName(SecurityToken securityToken)
        {         
            // The issuer token must be an X509 token whose subject distinguished name equals
            // m_certSubject exactly, as a case-sensitive string comparison.
            X509SecurityToken certToken = securityToken as X509SecurityToken;

            // No subject is supplied, or no certificate is supplied or there are no subject, or subject has incorrect 
            if (m_certSubject.Length == 0 || certToken == null || certToken.Certificate.SubjectName.Name == null || certToken.Certificate.SubjectName.Name != m_certSubject)
            {
                string subjectName = certToken != null ? certToken.Certificate.SubjectName.Name : null;
                throw new SecurityTokenException("Untrusted issuer / subject: " + subjectName);
            }

            // Thumbprint is also set
            if (m_certThumbprint.Length > 0)
            {
                // When a thumbprint is configured, the certificate thumbprint must match it
                // exactly, including letter case.
                if (certToken == null || certToken.Certificate.Thumbprint == null || certToken.Certificate.Thumbprint != m_certThumbprint)
                {
                    throw new SecurityTokenException("Untrusted issuer / thumbprint: " + certToken.Certificate.Thumbprint);
                }
            }

            // The returned name is the name of the certificate's issuer, not the configured
            // subject.
            return certToken.Certificate.IssuerName.Name;
        }
    }

    // This method is required when SAML 2.0 token has confirmationdata element
    class CyviRelSaml2SecurityTokenHandler : Saml2SecurityTokenHandler
    {
        /// <summary>
        /// Checks only that UTC now lies inside the NotBefore and NotOnOrAfter window, and writes a
        /// warning event under source "CyviRel" before each throw.
        /// </summary>
        protected override void ValidateConfirmationData(Saml2SubjectConfirmationData confirmationData)
        {
            EventLog eventLog = new EventLog();
            eventLog.Source = "CyviRel";

            if (confirmationData == null)
            {
                eventLog.WriteEntry("Could not resolve th confirmationData.", System.Diagnostics.EventLogEntryType.Warning, 0);

                throw new Exception("confirmationData is null.");
            }

            //
            // Check notbefore context
            // the authentication response was issued to early
            //
            if (confirmationData.NotBefore.HasValue && DateTime.UtcNow < confirmationData.NotBefore.Value)
            {
                eventLog.WriteEntry("The authentication response is outdated.", System.Diagnostics.EventLogEntryType.Warning, 0);

                throw new Exception("The authentication response is outdated.");
            }

            //
            // Check notonorafter context
            // the authentication response has expired
            //
            if (confirmationData.NotOnOrAfter.HasValue && DateTime.UtcNow >= confirmationData.NotOnOrAfter.Value) 
            {
                eventLog.WriteEntry("The authentication response is outdated.", System.Diagnostics.EventLogEntryType.Warning, 0);

                throw new Exception("The authentication response is outdated.");
            }
        }
    }
}
