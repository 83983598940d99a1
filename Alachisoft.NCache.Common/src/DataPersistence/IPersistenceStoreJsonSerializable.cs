using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.Common.DataPersistence
{
    /// <summary>
    /// A persistence store record that writes and reads its own JSON properties; the converter
    /// adds and reads the type name around them.
    /// </summary>
    public interface IPersistenceStoreJsonSerializable
    {
        void ReadJson(JObject propertiesMap, JsonSerializer serializer);

        void WriteJson(JsonWriter writer, JsonSerializer serializer);
    }
}
