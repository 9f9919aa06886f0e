using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Utilities
{
    /// <summary>
    /// The bridge's JSON: property names go out in camelCase, as the pane reads them; dictionary
    /// keys (document property names) are kept as they are.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
            }
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        /// <summary>
        /// Reads a pane message, posted as an object or as a JSON string holding one. Returns null
        /// when the text is not a bridge message.
        /// </summary>
        public static BridgeMessage ParseBridgeMessage(string json)
        {
            try
            {
                JToken token = JToken.Parse(json ?? string.Empty);
                if (token.Type == JTokenType.String)
                {
                    token = JToken.Parse((string)token);
                }
                return (token as JObject)?.ToObject<BridgeMessage>(JsonSerializer.Create(Settings));
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
