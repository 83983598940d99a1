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
    }
}
