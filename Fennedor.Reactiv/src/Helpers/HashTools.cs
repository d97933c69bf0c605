using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Short, file-name-safe names derived from a value: the same input always gives the same
    /// name.
    /// </summary>
    public static class HashTools
    {
        /// <summary>
        /// The lower-case hex MD5 of the UTF-8 text (32 characters), e.g. for the cache copy of a
        /// background picked from that path.
        /// </summary>
        public static string ConvertStringToHash(string text)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The 16 bytes of the Guid as 22 characters of URL- and file-safe Base64 ('-' and '_'
        /// for '+' and '/', no padding).
        /// </summary>
        public static string ToShortGuid(Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray())
                .Replace('+', '-')
                .Replace('/', '_')
                .Substring(0, 22);
        }
    }
}
