using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java method. For a static method the target is ignored and the declaring class is used;
    /// a method returning void is always called as such, whichever Call form is used.
    /// </summary>
    public class JMethod : JMember
    {
        private readonly char[] _types;

        internal JMethod(JClass declaringClass, string name, string signature, bool isStatic)
            : base(declaringClass, name, signature, isStatic, false)
        {
            _types = ParseSignature(signature);
        }

        private unsafe JValue Call(char kind, JObject target, object[] args)
        {
            IntPtr receiver = IsStatic ? DeclaringClass.Handle : target?.Handle ?? IntPtr.Zero;
            if (receiver == IntPtr.Zero)
                throw new NullReferenceException("Java method " + Name + " called on a null object.");
            char returnType = _types[_types.Length - 1] == 'V' ? 'V' : kind;
            JValue result = Invoke(_types, args, values => JNINative.Call(returnType, IsStatic, receiver, Handle, (JValue*)values));
            GC.KeepAlive(target);
            return result;
        }

        public void CallVoid(JObject target, params object[] args)
        {
            Call('V', target, args);
        }

        public JObject CallObject(JObject target, params object[] args)
        {
            return JObject.FromLocal(Call('L', target, args).l);
        }

        public bool CallBoolean(JObject target, params object[] args)
        {
            return Call('Z', target, args).z != 0;
        }

        public byte CallByte(JObject target, params object[] args)
        {
            return unchecked((byte)Call('B', target, args).b);
        }

        public int CallInt(JObject target, params object[] args)
        {
            return Call('I', target, args).i;
        }

        public long CallLong(JObject target, params object[] args)
        {
            return Call('J', target, args).j;
        }

        /// <summary>
        /// Calls a method that returns a java.util.Map; null when it returns null.
        /// </summary>
        public JHashMap CallHashMap(JObject target, params object[] args)
        {
            JObject map = CallObject(target, args);
            return map == null ? null : new JHashMap(map);
        }
    }
}
