using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Encrypts strings the app keeps in memory or writes to its data files (passwords typed at
    /// sign-in, the event log data, stored keys). Windows data protection with the machine's key,
    /// so every user of the machine can read back what the app stored; the text is Base64.
    /// Registered in Splat by the Bootstrapper.
    /// </summary>
    public class Crypto
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fennedor.Reactiv.Crypto");

        /// <summary>Null stays null; "" gives "".</summary>
        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        /// <summary>Null stays null; "" gives "". Throws CryptographicException/FormatException for text it did not encrypt.</summary>
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;
            var data = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
