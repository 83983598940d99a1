using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java class, found by its JNI name ("java/util/HashMap"), and the lookup of its members.
    /// </summary>
    public class JClass : JObject
    {
        private JClass(string name, IntPtr handle)
        {
            Name = name;
            Handle = handle;
        }

        public string Name { get; }

        /// <summary>
        /// Loads the class through the system class loader; a class that is not on the class path
        /// raises the Java NoClassDefFoundError as a JThrowable.
        /// </summary>
        public static JClass ForName(string name)
        {
            IntPtr local = JNINative.FindClass(name);
            if (local == IntPtr.Zero)
                JThrowable.CheckAndThrow();
            var clazz = new JClass(name, NewGlobalRef(local));
            DeleteLocalRef(local);
            return clazz;
        }

        public JConstructor GetConstructor()
        {
            return new JConstructor(this, "()V");
        }

        public JConstructor GetConstructor(string signature)
        {
            return new JConstructor(this, signature);
        }

        public JMethod GetMethod(string name, string signature)
        {
            return new JMethod(this, name, signature, false);
        }

        public JMethod GetStaticMethod(string name, string signature)
        {
            return new JMethod(this, name, signature, true);
        }
    }
}
