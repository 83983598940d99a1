/*
 * Creates a new, empty Java LinkedHashMap and reads it through get and keySet, so the returned set
 * keeps the map's insertion order.
 */
namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.util.LinkedHashMap, whose key set keeps insertion order.
    /// </summary>
    public class JLinkedHashMap : JObject
    {
        private static readonly JClass _linkedHashMap = JClass.ForName("java/util/LinkedHashMap");
        private static readonly JConstructor _ctr = _linkedHashMap.GetConstructor();
        private static readonly JMethod _get = _linkedHashMap.GetMethod("get", "(Ljava/lang/Object;)Ljava/lang/Object;");
        private static readonly JMethod _keySet = _linkedHashMap.GetMethod("keySet", "()Ljava/util/Set;");

        public JLinkedHashMap() : base(_ctr)
        {
        }

        public JObject get(JObject key)
        {
            // A key that is not in the map gives null.
            return _get.CallObject(this, key);
        }

        public JSet keySet()
        {
            JObject keys = _keySet.CallObject(this);
            // A null key set from Java gives null rather than a wrapper of null.
            return keys == null ? null : new JSet(keys);
        }
    }
}
