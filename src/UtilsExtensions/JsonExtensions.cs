/*
 * Serializes any object to a JSON string with Newtonsoft.Json's default settings.
 */
using Newtonsoft.Json;

namespace UtilsExtensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
