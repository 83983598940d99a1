using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A constructor of a Java class, found by its signature ("()V", "(J)V", ...).
    /// </summary>
    public class JConstructor : JMember
    {
        private readonly char[] _types;

        internal JConstructor(JClass declaringClass, string signature)
            : base(declaringClass, "<init>", signature, false, false)
        {
            _types = ParseSignature(signature);
        }

        /// <summary>
        /// Creates a new object and returns a global reference to it.
        /// </summary>
        internal unsafe IntPtr NewInstance(object[] args)
        {
            JValue result = Invoke(_types, args, values =>
                new JValue { l = JNINative.NewObjectA(DeclaringClass.Handle, Handle, (JValue*)values) });
            IntPtr global = JObject.NewGlobalRef(result.l);
            JObject.DeleteLocalRef(result.l);
            return global;
        }
    }
}
