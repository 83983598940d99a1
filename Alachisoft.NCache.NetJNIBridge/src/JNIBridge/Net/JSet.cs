/*
 * Wraps an existing Java set, giving its size and an iterator over it through methods looked up
 * once on the Set interface.
 */
namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.util.Set.
    /// </summary>
    public class JSet : JObject
    {
        private static readonly JClass _set = JClass.ForName("java/util/Set");
        private static readonly JMethod _size = _set.GetMethod("size", "()I");
        private static readonly JMethod _iterator = _set.GetMethod("iterator", "()Ljava/util/Iterator;");

        public JSet(JObject other) : base(other)
        {
        }

        public int Size()
        {
            return _size.CallInt(this);
        }

        public JIterator Iterator()
        {
            // Each call starts a new Java iterator.
            return new JIterator(_iterator.CallObject(this));
        }
    }
}
