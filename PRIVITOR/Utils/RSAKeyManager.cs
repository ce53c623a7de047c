using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// The application's RSA key pair: it encrypts authentication tokens and decrypts keys that
    /// clients encrypt with its public key. One per application, kept in the application state.
    /// </summary>
    public class RSAKeyManager
    {
        private const string ApplicationKey = "RSAKeyManager";

        private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public static RSAKeyManager AccessKeyManager(HttpApplicationState application)
        {
            application.Lock();
            try
            {
                RSAKeyManager manager = application[ApplicationKey] as RSAKeyManager;
                if (manager == null)
                {
                    manager = new RSAKeyManager();
                    application[ApplicationKey] = manager;
                }
                return manager;
            }
            finally
            {
                application.UnLock();
            }
        }

        public string GetPublicKeyAsXML()
        {
            return rsa.ToXmlString(false);
        }

        public CyviRel.Web.Service.Structs.PublicKey GetPublicKey()
        {
            return new CyviRel.Web.Service.Structs.PublicKey(rsa.ExportParameters(false));
        }

        /// <summary>
        /// Encrypts text of any length, block by block; the result is base64.
        /// </summary>
        public string EncryptString(string text, bool oaep)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            int blockSize = rsa.KeySize / 8 - (oaep ? 42 : 11);
            MemoryStream output = new MemoryStream();
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                byte[] block = new byte[Math.Min(blockSize, data.Length - offset)];
                Array.Copy(data, offset, block, 0, block.Length);
                byte[] encrypted = rsa.Encrypt(block, oaep);
                output.Write(encrypted, 0, encrypted.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        public string DecryptString(string base64, bool oaep)
        {
            return Encoding.UTF8.GetString(Decrypt(base64, oaep));
        }

        /// <summary>
        /// Decrypts base64 data made of one or more blocks of the key's size.
        /// </summary>
        public byte[] Decrypt(string base64, bool oaep)
        {
            byte[] data = Convert.FromBase64String(base64);
            int blockSize = rsa.KeySize / 8;
            List<byte> output = new List<byte>();
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                byte[] block = new byte[Math.Min(blockSize, data.Length - offset)];
                Array.Copy(data, offset, block, 0, block.Length);
                output.AddRange(rsa.Decrypt(block, oaep));
            }
            return output.ToArray();
        }

        public void Uninit()
        {
            rsa.Clear();
        }
    }
}
