using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.JSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.Serialization.JSON
{
    /// <summary>
    /// Turns data structure values between their stored forms.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// The object a JSON string value holds, in its compact JSON text, so that two values of
        /// the same object compare equal however they were written. The result keeps the id and
        /// the sizes the stored value was counted with.
        /// </summary>
        public static ExtendedJsonValueBase GetDeserializedJsonValue(ExtendedJsonValueBase value, int size, int inMemorySize, int id, bool isCustomAttributeBase)
        {
            string serializedObject = JToken.Parse(value.ToJson()).Value<string>();
            string json = JToken.Parse(serializedObject).ToString(Formatting.None);
            return new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(json)), size, inMemorySize) { Id = id };
        }

        private static readonly JsonSerializerSettings TypedSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };

        /// <summary>An object as a stored JSON value that records its type, read back by <see cref="GetSafeDeserializeValue"/>.</summary>
        public static ExtendedJsonValueBase GetJsonValue(object value)
        {
            string json = JsonConvert.SerializeObject(value, TypedSettings);
            return new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>The object a stored JSON value written by <see cref="GetJsonValue"/> holds.</summary>
        public static object GetSafeDeserializeValue(ExtendedJsonValueBase value)
        {
            return JsonConvert.DeserializeObject(value.ToJson(), TypedSettings);
        }
    }
}
