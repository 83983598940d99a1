/*
 * Serializes objects that implement IPersistenceStoreJsonSerializable as a JSON object whose first
 * property, "$type", holds the runtime type's assembly-qualified name, followed by whatever
 * properties the object writes itself. Reading loads the whole object into a JObject, then
 * resolves and checks that name. It creates the type through its parameterless constructor and
 * hands it the JObject to fill itself. An object's own WriteJson must therefore write only
 * properties into an already opened object.
 */
using Alachisoft.NCache.Common.DataPersistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Alachisoft.NCache.DataPersistence.Serialization
{
    public class PersistenceStoreJsonConverter : JsonConverter
    {

        private const string ClassType = "$type";

        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(IPersistenceStoreJsonSerializable).IsAssignableFrom(typeToConvert);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is IPersistenceStoreJsonSerializable jsonValue)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(ClassType);
                // The assembly-qualified name lets Type.GetType resolve the type on read even when
                // it lives in another assembly.
                writer.WriteValue(value.GetType().AssemblyQualifiedName);
                jsonValue.WriteJson(writer, serializer);
                writer.WriteEndObject();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (typeof(IPersistenceStoreJsonSerializable).IsAssignableFrom(objectType) && reader.TokenType == JsonToken.StartObject)
            {
                var jsonObject = Newtonsoft.Json.Linq.JObject.Load(reader);
                var typeValue = Newtonsoft.Json.Linq.Extensions.Value<string>(jsonObject.GetValue(ClassType));
                var type = string.IsNullOrEmpty(typeValue) ? null : Type.GetType(typeValue);

                // Rejects a missing or unresolvable name, abstract types, and types that do not
                // implement the interface or cannot be assigned to the requested type, before any
                // instance is created.
                if (type == null || type.IsAbstract || !typeof(IPersistenceStoreJsonSerializable).IsAssignableFrom(type) || !objectType.IsAssignableFrom(type))
                    throw new JsonSerializationException($"Type '{typeValue}' is not a valid '{objectType}' persistence store type.");

                var jToken = Activator.CreateInstance(type) as IPersistenceStoreJsonSerializable;
                jToken.ReadJson(jsonObject, serializer);

                return jToken;
            }

            // Any token other than the start of an object, such as null, reads as null.
            return null;
        }
    }
}
