using System;
using System.Security.Cryptography;
using System.Text;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Encrypts the passwords stored in the registry with the machine's data protection key.
    /// </summary>
    public static class Security
    {
        public static string Encrypt(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string text)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
