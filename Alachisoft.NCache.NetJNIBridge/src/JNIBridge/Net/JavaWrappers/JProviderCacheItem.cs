/*
 * Binds the Java ProviderCacheItem class, its one-Object constructor and getValue. The value comes
 * back as a raw JObject with no conversion.
 */
namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    /// <summary>
    /// Wraps the Java ProviderCacheItem that a Java provider loads or writes.
    /// </summary>
    public class JProviderCacheItem : JObject
    {
        private static readonly JClass _providerCacheItem = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/ProviderCacheItem");
        /// <summary>
        /// Internal, so other code in the assembly, such as a derived write-through item, can
        /// construct a new Java item from a value.
        /// </summary>
        internal static readonly JConstructor _ctr = _providerCacheItem.GetConstructor("(Ljava/lang/Object;)V");
        private static readonly JMethod _getValue = _providerCacheItem.GetMethod("getValue", "()Ljava/lang/Object;");

        public JProviderCacheItem(JObject other) : base(other)
        {
        }

        public JObject GetValue()
        {
            return _getValue.CallObject(this);
        }
    }
}
