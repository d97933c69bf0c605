/*
 * Reduces product names to a shared media name so two products can be compared. GetMediaName
 * produces that key and IsMediaMatch compares two keys ignoring case.
 */
using System;

namespace ShadowSense
{


    public static class ShadowSenseUtil
    {
        public static string GetMediaName(string productName)
        {
            if (productName.Contains("INTERKIT"))
            {
                return "MTINTERKIT";
            }

            // The "-SLAVE" check ignores case and drops the suffix and everything after it, so
            // "ABC-SLAVE" becomes "ABC".
            int index = productName.IndexOf("-SLAVE", StringComparison.OrdinalIgnoreCase);

            if (index>=0)
            {
                productName = productName.Remove(index);
            }

            string mediaName = productName;
            if (productName.Length > 11)
            {
                // Dashes are removed before taking 11 characters, but the appended characters are
                // read from the name with its dashes.
                mediaName = productName.Replace("-", "").Substring(0, 11);
                if (productName.Length >= 27)
                {
                    mediaName += productName[21];
                    mediaName += productName[22];               
                }
                else
                {
                    // Names shorter than 27 characters with 'L0' or 'L1' at index 11 keep their
                    // full text.
                    if (productName.Length >= 13 && productName[11] == 'L' && (productName[12] == '0' || productName[12] == '1'))
                    {
                        return productName;
                    }
                }
            }

            return mediaName;
        }

        public static Boolean IsMediaMatch(string name1, string name2)
        {
            string mediaName1 = GetMediaName(name1);
            string mediaName2 = GetMediaName(name2);

            return String.Equals(mediaName1, mediaName2, StringComparison.InvariantCultureIgnoreCase);
        }


    }
}
