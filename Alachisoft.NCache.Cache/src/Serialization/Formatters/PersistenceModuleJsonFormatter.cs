/*
 * Converts objects to and from JSON text with Json.NET, through one shared settings object holding
 * two converters, so every call writes addresses and buckets the same way. An address becomes a
 * single "ip:port" string. A bucket is copied into a private four-field class, serialized as that,
 * and rebuilt from it on reading.
 */
using System;
using System.Net;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// Writes a caching module's persisted maps as JSON text and reads them back; addresses travel as
    /// "ip:port" text and buckets by their id, owners and status.
    /// </summary>
    public static class PersistenceModuleJsonFormatter
    {
        /// <summary>
        /// Converters in the settings apply at any depth of the object graph, so a map holding
        /// addresses or buckets is handled without further setup.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { Converters = { new AddressConverter(), new HashMapBucketConverter() } };

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        private class AddressConverter : JsonConverter<Address>
        {
            public override void WriteJson(JsonWriter writer, Address value, JsonSerializer serializer)
            {
                writer.WriteValue(value.IpAddress + ":" + value.Port);
            }

            public override Address ReadJson(JsonReader reader, Type objectType, Address existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                string text = (string)reader.Value;
                int colon = text.LastIndexOf(':');
                return new Address(IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
            }
        }

        private class HashMapBucketConverter : JsonConverter<HashMapBucket>
        {
            private class Bucket
            {
                public int BucketId;
                public Address PermanentAddress;
                public Address TempAddress;
                public byte Status;
            }

            public override void WriteJson(JsonWriter writer, HashMapBucket value, JsonSerializer serializer)
            {
                // The fields go back through the serializer, so both addresses are written by the
                // address converter.
                serializer.Serialize(writer, new Bucket { BucketId = value.BucketId, PermanentAddress = value.PermanentAddress, TempAddress = value.TempAddress, Status = value.Status });
            }

            public override HashMapBucket ReadJson(JsonReader reader, Type objectType, HashMapBucket existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                Bucket bucket = serializer.Deserialize<Bucket>(reader);
                // A JSON null gives a null bucket; otherwise the permanent address is set after
                // construction, since the constructor takes only the temporary one.
                return bucket == null ? null : new HashMapBucket(bucket.TempAddress, bucket.BucketId, bucket.Status) { PermanentAddress = bucket.PermanentAddress };
            }
        }
    }
}
