namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.util.Map: a new one is a HashMap; the calls go through the Map interface, so any
    /// map the Java side returns can be wrapped.
    /// </summary>
    public class JHashMap : JObject
    {
        private static readonly JClass _map = JClass.ForName("java/util/Map");
        private static readonly JConstructor _ctr = JClass.ForName("java/util/HashMap").GetConstructor();
        private static readonly JMethod _put = _map.GetMethod("put", "(Ljava/lang/Object;Ljava/lang/Object;)Ljava/lang/Object;");
        private static readonly JMethod _get = _map.GetMethod("get", "(Ljava/lang/Object;)Ljava/lang/Object;");
        private static readonly JMethod _keySet = _map.GetMethod("keySet", "()Ljava/util/Set;");

        public JHashMap() : base(_ctr)
        {
        }

        public JHashMap(JObject other) : base(other)
        {
        }

        public JObject Put(JObject key, JObject value)
        {
            return _put.CallObject(this, key, value);
        }

        public JObject Get(JObject key)
        {
            return _get.CallObject(this, key);
        }

        public JSet KeySet()
        {
            JObject keys = _keySet.CallObject(this);
            return keys == null ? null : new JSet(keys);
        }
    }
}
