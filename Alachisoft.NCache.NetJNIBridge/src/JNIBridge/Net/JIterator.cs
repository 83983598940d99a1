/*
 * Wraps an existing Java iterator and steps through it with hasNext and next, both looked up once
 * through the Iterator interface.
 */
namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.util.Iterator.
    /// </summary>
    public class JIterator : JObject
    {
        private static readonly JClass _iterator = JClass.ForName("java/util/Iterator");
        private static readonly JMethod _hasNext = _iterator.GetMethod("hasNext", "()Z");
        private static readonly JMethod _next = _iterator.GetMethod("next", "()Ljava/lang/Object;");

        public JIterator(JObject other) : base(other)
        {
        }

        public bool HasNext()
        {
            return _hasNext.CallBoolean(this);
        }

        public JObject Next()
        {
            // Each element comes back as a new JObject, or null for a Java null element.
            return _next.CallObject(this);
        }
    }
}
