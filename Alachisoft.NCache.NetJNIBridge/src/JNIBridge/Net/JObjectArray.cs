using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java array of objects.
    /// </summary>
    public class JObjectArray : JObject
    {
        /// <summary>
        /// A new Java array of the given element class holding the given objects.
        /// </summary>
        public JObjectArray(JObject[] elements, JClass elementClass)
        {
            IntPtr local = JNINative.NewObjectArray(elements.Length, elementClass.Handle);
            if (local == IntPtr.Zero)
                JThrowable.CheckAndThrow();
            for (int i = 0; i < elements.Length; i++)
                JNINative.SetObjectArrayElement(local, i, elements[i]?.Handle ?? IntPtr.Zero);
            JThrowable.CheckAndThrow();
            Handle = NewGlobalRef(local);
            DeleteLocalRef(local);
        }

        public JObjectArray(JObject other) : base(other)
        {
        }

        public int Length
        {
            get { return JNINative.GetArrayLength(Handle); }
        }

        /// <summary>
        /// A JObject[] copy of the elements (null where the Java element is null).
        /// </summary>
        public object Elements
        {
            get
            {
                var elements = new JObject[Length];
                for (int i = 0; i < elements.Length; i++)
                    elements[i] = FromLocal(JNINative.GetObjectArrayElement(Handle, i));
                return elements;
            }
        }
    }
}
