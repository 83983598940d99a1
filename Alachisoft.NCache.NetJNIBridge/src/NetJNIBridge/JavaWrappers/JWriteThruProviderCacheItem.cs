using Alachisoft.NCache.Common;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// The Java ProviderCacheItem handed to a Java write-through provider. A value the cache holds
    /// serialized (byte[]) is deserialized in Java under the cache's serialization context; a
    /// string or Java object goes as it is.
    /// </summary>
    public class JWriteThruProviderCacheItem : JProviderCacheItem
    {
        public JWriteThruProviderCacheItem(object value, string serializationContext, BitSet flags)
            : base(new JObject(_ctr, value is byte[] ? JSerializationUtil.SafeDeserialize(value, serializationContext) : value))
        {
        }
    }
}
