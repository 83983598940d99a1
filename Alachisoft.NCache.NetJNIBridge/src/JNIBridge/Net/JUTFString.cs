using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A java.lang.String. Text crosses as UTF-16, so every .NET string comes back unchanged.
    /// </summary>
    public class JUTFString : JObject
    {
        private static JClass _class;

        public JUTFString() : this(string.Empty)
        {
        }

        /// <summary>
        /// A null string gives a wrapper of Java null.
        /// </summary>
        public JUTFString(string value)
        {
            if (value == null)
                return;
            IntPtr local = JNINative.NewString(value);
            if (local == IntPtr.Zero)
                JThrowable.CheckAndThrow();
            Handle = NewGlobalRef(local);
            DeleteLocalRef(local);
        }

        public JUTFString(JObject other) : base(other)
        {
        }

        public static JClass Class
        {
            get { return _class ??= JClass.ForName("java/lang/String"); }
        }

        /// <summary>
        /// The .NET copy of a Java string.
        /// </summary>
        public static string toString(JObject value)
        {
            return JNINative.GetString(value.Handle);
        }

        public new string toString()
        {
            return toString(this);
        }
    }
}
