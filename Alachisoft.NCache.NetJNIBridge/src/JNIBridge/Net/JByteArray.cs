using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java byte[].
    /// </summary>
    public class JByteArray : JObject
    {
        public JByteArray(byte[] bytes)
        {
            IntPtr local = JNINative.NewByteArray(bytes);
            if (local == IntPtr.Zero)
                JThrowable.CheckAndThrow();
            Handle = NewGlobalRef(local);
            DeleteLocalRef(local);
        }

        public JByteArray(JObject other) : base(other)
        {
        }

        /// <summary>
        /// A byte[] copy of the Java array.
        /// </summary>
        public object Elements
        {
            get { return JNINative.GetByteArray(Handle); }
        }
    }
}
