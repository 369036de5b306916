using Newtonsoft.Json;

namespace Talvomex.Infrastructure.Common
{
    /// <summary>
    /// JSON of the wire classes. Property names are written as declared, which are the server's
    /// field names. Malformed JSON throws a JsonException.
    /// </summary>
    public static class HandleJson
    {
        public static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string SerializeJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
