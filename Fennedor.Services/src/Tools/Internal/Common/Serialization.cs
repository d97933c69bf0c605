/*
 * Extension methods that turn any object into a Json.NET string and back.
 */
using Newtonsoft.Json;

namespace Fennedor.Services.Tools.Internal.Common
{
    internal static class Serialization
    {
        public static string Serialize<T>(this T objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize);
        }

        public static T Deserialize<T>(this string jsonString, T defaultRes = default)
        {
            // Blank input and any parse failure both give defaultRes, so "" and "{bad" each return
            // the supplied fallback instead of throwing.
            if (string.IsNullOrWhiteSpace(jsonString)) {
                return defaultRes;
            }

            try {
                return JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch {
                return defaultRes;
            }
        }
    }
}
