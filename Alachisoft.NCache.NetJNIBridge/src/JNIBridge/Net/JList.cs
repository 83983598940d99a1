/*
 * Wraps an existing Java list and reads its size and elements by index through List interface
 * methods.
 */
namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.util.List.
    /// </summary>
    public class JList : JObject
    {
        private static readonly JClass _list = JClass.ForName("java/util/List");
        private static readonly JMethod _size = _list.GetMethod("size", "()I");
        private static readonly JMethod _get = _list.GetMethod("get", "(I)Ljava/lang/Object;");

        public JList(JObject other) : base(other)
        {
        }

        public int Size()
        {
            return _size.CallInt(this);
        }

        public JObject Get(int index)
        {
            // The index is passed as a Java int; an out-of-range one raises
            // IndexOutOfBoundsException as a JThrowable.
            return _get.CallObject(this, index);
        }
    }
}
