using Newtonsoft.Json;
using System;

namespace Alachisoft.NCache.DataPersistence.Serialization
{
    public static class PersistenceStoreSerializer
    {
        private static JsonSerializerSettings _jsonSerializerSettings;
        static PersistenceStoreSerializer()
        {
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
            var retJson = JsonConvert.SerializeObject(data, typeof(object), _jsonSerializerSettings);

            return retJson;
        }

        public static object DeserializeData(string json)
        {
            if (String.IsNullOrEmpty(json))
                return null;

            var obj = JsonConvert.DeserializeObject(json, _jsonSerializerSettings);

            return obj;
        }

        public static T DeserializeData<T>(string json)
        {
            if (String.IsNullOrEmpty(json))
                return default(T);

            var returnValue = JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);

            return returnValue;
        }
    }
}
