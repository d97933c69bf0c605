/*
 * Converts strings between text encodings, and to and from Base64 text of their UTF-8 bytes;
 * Base64Decode throws FormatException on input that is not valid Base64.
 */
using System;
using System.Text;

namespace Fennedor.Services.Tools.Helpers
{
    public static class DataConverter
    {
        public static string WinStringToUnicode(string winString)
        {
            int win1252CodePage = 1252;
            Encoding cp1252 = Encoding.GetEncoding(win1252CodePage);
            // The text is first encoded as Windows-1252 bytes, then those bytes are read as UTF-8
            // and re-encoded as UTF-16 before being turned back into a string.
            byte[] win1252Bytes = cp1252.GetBytes(winString);
            byte[] unicodeBytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, win1252Bytes);
            return Encoding.Unicode.GetString(unicodeBytes);
        }

        /*These aren't real encrypt scripts.. just a simple conversion*/
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
