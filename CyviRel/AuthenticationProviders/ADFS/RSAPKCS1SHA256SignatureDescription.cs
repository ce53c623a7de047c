/*
 * Describes RSA PKCS #1 signatures over SHA-256 digests: the four type names tell a caller which
 * key, digest, formatter and deformatter classes to create, and the two factory methods return
 * signing and verifying objects set to SHA-256.
 */
using System.Security.Cryptography;

namespace CyviRel.AuthenticationProviders.ADFS
{
    /// <summary>
    /// RSA PKCS #1 signatures with SHA-256, for the xmldsig-more#rsa-sha256 signature method.
    /// </summary>
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(key);
            // PKCS #1 padding embeds the digest algorithm's identifier, so the hash must be named
            // SHA256 to match digests made by SHA256Managed.
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }
    }
}
