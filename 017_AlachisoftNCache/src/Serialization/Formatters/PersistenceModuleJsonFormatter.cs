using Newtonsoft.Json;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// Writes a caching module's persisted maps as JSON text and reads them back.
    /// </summary>
    public static class PersistenceModuleJsonFormatter
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
