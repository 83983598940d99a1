/*
 * Converts non-generic collections to and from JSON with Json.NET, keeping synchronized wrappers
 * synchronized across a round trip. A synchronized collection is written as an object holding its
 * declaring type's name, a flag and the inner items. Reading such an object rebuilds the inner
 * collection and calls that type's static Synchronized method to wrap it again. Any other
 * collection is written and read with full type names embedded.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.DataPersistence.Serialization
{
    internal class SynchronizedNonGenericCollectionConverter : JsonConverter
    {
        private JsonSerializer _defaultSerializer;
        private JsonSerializer _typeInfoSerializer;

        private const string CollectionType = "$type";
        private const string IsSynchronizedCollection = "IsSynchronizedCollection";
        private const string ActualCollection = "Collection";
        private const string SynchronizedMethod = "Synchronized";

        public SynchronizedNonGenericCollectionConverter()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects
            };
            _defaultSerializer = JsonSerializer.CreateDefault(settings);

            // The same settings object is changed after the first serializer is built, and
            // CreateDefault takes the values at creation, so only _typeInfoSerializer writes and
            // reads type names.
            settings.TypeNameHandling = TypeNameHandling.All;
            _typeInfoSerializer = JsonSerializer.CreateDefault(settings);
        }

        public override bool CanConvert(Type objectType)
        {
            // Accepts non-generic ICollection types such as ArrayList, Hashtable or Queue, and
            // rejects every generic type.
            if (typeof(ICollection).IsAssignableFrom(objectType) && !objectType.IsGenericType)
                return true;
            else
                return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            ICollection result = null;

            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject obj = JObject.Load(reader);

            // The presence of the flag key alone selects this path; its value is never read.
            if (obj.ContainsKey(IsSynchronizedCollection))
            {

                JsonReader actualCollection = obj.GetValue(ActualCollection).CreateReader();
                string type = obj.GetValue(CollectionType).Value<string>();
                // The inner items are deserialized as the outer type named under $type, for
                // example the collection type written for a synchronized ArrayList.
                result = _defaultSerializer.Deserialize(actualCollection, Type.GetType(type)) as ICollection;
                result = ConvertToSynchronized(result, type);

            }
            else
            {
                result = _typeInfoSerializer.Deserialize(obj.CreateReader(), objectType) as ICollection;
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // For null, only the null token is written; the as-cast below then gives null, so
            // nothing more follows.
            if (value == null)
                writer.WriteNull();

            ICollection result = value as ICollection;

            if (result != null)
            {
                if (result.IsSynchronized)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(CollectionType);
                    // Synchronized wrappers such as the one from ArrayList.Synchronized are nested
                    // types, so DeclaringType names the outer collection type that has the
                    // Synchronized method.
                    writer.WriteValue(value.GetType().DeclaringType.AssemblyQualifiedName);

                    writer.WritePropertyName(IsSynchronizedCollection);
                    writer.WriteValue(result.IsSynchronized);

                    writer.WritePropertyName(ActualCollection);
                    _defaultSerializer.Serialize(writer, result);

                    writer.WriteEndObject();
                }
                else
                {
                    //It needs to be written to keep the type info
                    _typeInfoSerializer.Serialize(writer, result, result.GetType());
                }
            }
        }
        private ICollection ConvertToSynchronized(ICollection result, string type)
        {
            // Looks up a public static Synchronized method taking exactly that collection type and
            // invokes it on the deserialized collection.
            return Type.GetType(type).GetMethod(SynchronizedMethod, new Type[] { Type.GetType(type) }).
                     Invoke(null, new object[] { result }) as ICollection;
        }

    }
}
