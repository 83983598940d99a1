using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A method, constructor or field ID of a class, with its JNI signature. IDs are not
    /// references: they stay valid while the class is loaded and need no release, so AvoidDelete
    /// only records that the owner keeps the member for its lifetime.
    /// </summary>
    public abstract class JMember : IMember
    {
        protected JMember(JClass declaringClass, string name, string signature, bool isStatic, bool isField)
        {
            DeclaringClass = declaringClass;
            Name = name;
            Signature = signature;
            IsStatic = isStatic;
            Handle = isField
                ? JNINative.GetFieldID(declaringClass.Handle, name, signature, isStatic)
                : JNINative.GetMethodID(declaringClass.Handle, name, signature, isStatic);
            if (Handle == IntPtr.Zero)
                JThrowable.CheckAndThrow();
        }

        public JClass DeclaringClass { get; }

        public string Name { get; }

        public string Signature { get; }

        public bool IsStatic { get; }

        public IntPtr Handle { get; }

        public bool AvoidDelete { get; set; }

        /// <summary>
        /// The JNI type letter of each parameter of a method signature ('L' for any object, '['
        /// for any array) followed by that of the return type.
        /// </summary>
        internal static char[] ParseSignature(string signature)
        {
            var types = new List<char>();
            for (int i = 1; i < signature.Length; i++)
            {
                char c = signature[i];
                if (c == ')')
                    continue;
                int start = i;
                while (signature[i] == '[')
                    i++;
                if (signature[i] == 'L')
                    i = signature.IndexOf(';', i);
                types.Add(signature[start] == '[' ? '[' : c);
            }
            return types.ToArray();
        }

        /// <summary>
        /// Converts the arguments to jvalues by the parameter types and runs the call; a Java
        /// exception thrown by it is raised as a JThrowable.
        /// </summary>
        internal unsafe JValue Invoke(char[] types, object[] args, Func<IntPtr, JValue> call)
        {
            int count = types.Length - 1;
            if ((args?.Length ?? 0) != count)
                throw new ArgumentException(Name + Signature + " takes " + count + " argument(s).");
            JValue* values = stackalloc JValue[Math.Max(count, 1)];
            var keep = new List<JObject>();
            for (int i = 0; i < count; i++)
                values[i] = JObject.ToJValue(args[i], types[i], keep);
            JValue result = call((IntPtr)values);
            GC.KeepAlive(keep);
            JThrowable.CheckAndThrow();
            return result;
        }
    }
}
