using System;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.NetJNIBridge.Net
{
    /// <summary>
    /// Wraps a java.util.ArrayList; every call goes to _list, which may be a different Java list
    /// than this object.
    /// </summary>
    public class JArrayList : JObject
    {
        static readonly JClass clazz = JClass.ForName("java/util/ArrayList");
        static readonly JConstructor _ctr = clazz.GetConstructor();
        static readonly JMethod _iterator = clazz.GetMethod("iterator", "()Ljava/util/Iterator;");
        static readonly JMethod _size = clazz.GetMethod("size", "()I");
        static readonly JMethod _get = clazz.GetMethod("get", "(I)Ljava/lang/Object;");
        static readonly JMethod _add = clazz.GetMethod("add", "(Ljava/lang/Object;)Z");


        JObject _list;

        /// <summary>
        /// Creates a new empty Java list and uses this object itself as the target.
        /// </summary>
        public JArrayList()
            : base(_ctr)
        { 
            _list = this;

        }
        /// <summary>
        /// The base constructor still builds a new empty ArrayList, but all calls go to the list
        /// passed in, so that new list is never used.
        /// </summary>
        public JArrayList(JObject list) : base(_ctr) 
        {
            // A null list is not checked here; it would only fail on the first call.
            _list = list;
        }

        /// <summary>
        /// Returns an iterator over the wrapped java list
        /// </summary>
        /// <returns> JIterator </returns>
        public JIterator Iterator()
        {
            JObject _iter = _iterator.CallObject(_list);
            return new JIterator(_iter);
        }

        /// <summary>
        /// Returns the size of the wrapped list.
        /// </summary>
        /// <returns> size of the list. </returns>
        public int Size()
        {
            return _size.CallInt(_list);
        }
        /// <summary>
        /// Get function to get the entry at the index passed
        /// </summary>
        /// <param name="index">Index at which entry to be retreived</param>
        /// <returns>JObject value base object.</returns>
        public JObject Get(int index)
        {
            // The index is boxed into an argument array; an out-of-range index raises the Java
            // IndexOutOfBoundsException.
            return _get.CallObject(_list, new object[] {index});
        }
        
        /// <summary>
        /// Add value in java collection arraylist
        /// </summary>
        /// <param name="value">Value object to be added</param>
        /// <returns>result of the java add call</returns>
        public bool Add(JObject value)
        {
            return _add.CallBoolean(_list, new object[]{value});
        }
    }
}
