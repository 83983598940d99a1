/*
 * One named tag's key, value and value type, written by WriteJson as the JSON properties Key,
 * Value and NamedTagDatatype and read back by ReadJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Alachisoft.NCache.Common.DataPersistence
{
    public class NamedTagData : IPersistenceStoreJsonSerializable
    {
        public string Key { get; set; }

        public object Value { get; set; }

        public Type Type { get; set; }

        /// <summary>
        /// A JSON null Value sets Value to null and leaves Type unchanged. Otherwise Type is
        /// resolved by name from NamedTagDatatype and used to convert Value, so that type must be
        /// loadable here.
        /// </summary>
        public void ReadJson(JObject propertiesMap, JsonSerializer serializer)
        {
            Key = (string)propertiesMap["Key"];
            if(propertiesMap["Value"].Type != JTokenType.Null)
            {
                Type = Type.GetType((string)propertiesMap["NamedTagDatatype"]);
                Value = propertiesMap["Value"].ToObject(Type);
            }
            else
            {
                Value = null;
            }

        }

        public void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            writer.WritePropertyName("Key");
            DataPersistenceSerializationUtil.WriteJsonValue(writer, serializer, Key);
            writer.WritePropertyName("Value");
            DataPersistenceSerializationUtil.WriteJsonValue(writer, serializer, Value);
            writer.WritePropertyName("NamedTagDatatype");
            DataPersistenceSerializationUtil.WriteJsonValue(writer, serializer, Type);
        }
    }
}
