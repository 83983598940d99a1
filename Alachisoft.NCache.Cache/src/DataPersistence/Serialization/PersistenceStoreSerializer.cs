/*
 * Holds one shared set of Json.NET settings, built once in the static constructor, and uses it for
 * every write and read of persisted data. SerializeData rejects null, while both DeserializeData
 * overloads return null or default for null or empty text instead of throwing.
 */
using Newtonsoft.Json;
using System;

namespace Alachisoft.NCache.DataPersistence.Serialization
{
    public static class PersistenceStoreSerializer
    {
        private static JsonSerializerSettings _jsonSerializerSettings;
        static PersistenceStoreSerializer()
        {
            // TypeNameHandling.Auto adds type names only where a value's runtime type differs from
            // its declared type. Replace makes deserialization build fresh collections and objects
            // instead of merging into ones a constructor already created.
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
            };

            _jsonSerializerSettings.Converters.Add(new PersistenceStoreJsonConverter());
            _jsonSerializerSettings.Converters.Add(new SynchronizedNonGenericCollectionConverter());
        }

        public static string SerializeData(object data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Declared as object, so the stored text names its type and reads back as it was.
            return JsonConvert.SerializeObject(data, typeof(object), _jsonSerializerSettings);
        }

        public static object DeserializeData(string json)
        {
            if (String.IsNullOrEmpty(json))
                return null;

            // With no target type, the result's type comes from the type name SerializeData wrote
            // at the top level, when one was written.
            return JsonConvert.DeserializeObject(json, _jsonSerializerSettings);
        }

        public static T DeserializeData<T>(string json)
        {
            if (String.IsNullOrEmpty(json))
                return default(T);

            return JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
        }
    }
}
