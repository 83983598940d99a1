using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java object held through a JNI global reference, so any thread may use it. The reference
    /// is released when the wrapper is finalized, unless AvoidDelete is set (the owner then
    /// releases it, as the provider wrappers do in Dispose).
    /// </summary>
    public class JObject
    {
        private static JMethod _toString;

        public IntPtr Handle { get; set; }

        public bool AvoidDelete { get; set; }

        /// <summary>
        /// An empty wrapper; it stands for Java null until a Handle is set.
        /// </summary>
        public JObject()
        {
        }

        /// <summary>
        /// Creates a new Java object through the given constructor.
        /// </summary>
        public JObject(JConstructor ctr, params object[] args)
        {
            Handle = ctr.NewInstance(args);
        }

        /// <summary>
        /// Another wrapper of the same Java object, with a reference of its own; null wraps null.
        /// </summary>
        public JObject(JObject other)
        {
            if (other != null && other.Handle != IntPtr.Zero)
                Handle = NewGlobalRef(other.Handle);
        }

        ~JObject()
        {
            if (!AvoidDelete && Handle != IntPtr.Zero)
                JNINative.DeleteGlobalRef(Handle);
        }

        /// <summary>
        /// Java's toString() of this object, as a Java string.
        /// </summary>
        public JObject toString()
        {
            if (_toString == null)
                _toString = JClass.ForName("java/lang/Object").GetMethod("toString", "()Ljava/lang/String;");
            return _toString.CallObject(this);
        }

        /// <summary>
        /// Runs a constructor and returns the new object as a local reference (zero if the
        /// constructor threw; the Java exception is then pending). Arguments are passed by their
        /// .NET type.
        /// </summary>
        public static unsafe IntPtr NewObject(IntPtr clazz, IntPtr ctor, params object[] args)
        {
            int count = args?.Length ?? 0;
            JValue* values = stackalloc JValue[Math.Max(count, 1)];
            var keep = new List<JObject>();
            for (int i = 0; i < count; i++)
                values[i] = ToJValue(args[i], '\0', keep);
            IntPtr local = JNINative.NewObjectA(clazz, ctor, values);
            GC.KeepAlive(keep);
            return local;
        }

        public static IntPtr NewGlobalRef(IntPtr handle)
        {
            return JNINative.NewGlobalRef(handle);
        }

        public static void DeleteLocalRef(IntPtr handle)
        {
            JNINative.DeleteLocalRef(handle);
        }

        public static void DeleteGlobalRef(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
                JNINative.DeleteGlobalRef(handle);
        }

        /// <summary>
        /// Wraps a local reference returned by JNI: null for a Java null, otherwise a JObject that
        /// owns a global reference (the local one is released).
        /// </summary>
        internal static JObject FromLocal(IntPtr local)
        {
            if (local == IntPtr.Zero)
                return null;
            var obj = new JObject { Handle = JNINative.NewGlobalRef(local) };
            JNINative.DeleteLocalRef(local);
            return obj;
        }

        /// <summary>
        /// Converts one argument to a jvalue. The type is the parameter's JNI type letter, or
        /// '\0' to take it from the .NET value. Strings and byte arrays become new Java objects,
        /// kept alive in keep until the call returns.
        /// </summary>
        internal static JValue ToJValue(object arg, char type, List<JObject> keep)
        {
            JValue v = default;
            if (type == '\0')
                type = arg switch
                {
                    bool => 'Z', sbyte or byte => 'B', char => 'C', short => 'S', int => 'I',
                    long => 'J', float => 'F', double => 'D', _ => 'L'
                };
            switch (type)
            {
                case 'Z': v.z = Convert.ToBoolean(arg) ? (byte)1 : (byte)0; break;
                case 'B': v.b = unchecked((sbyte)Convert.ToInt32(arg)); break;
                case 'C': v.c = arg is char ch ? ch : (char)Convert.ToInt32(arg); break;
                case 'S': v.s = unchecked((short)Convert.ToInt32(arg)); break;
                case 'I': v.i = Convert.ToInt32(arg); break;
                case 'J': v.j = Convert.ToInt64(arg); break;
                case 'F': v.f = Convert.ToSingle(arg); break;
                case 'D': v.d = Convert.ToDouble(arg); break;
                default:
                    JObject obj = arg switch
                    {
                        null => null,
                        JObject o => o,
                        string s => new JUTFString(s),
                        byte[] bytes => new JByteArray(bytes),
                        _ => throw new ArgumentException("A " + arg.GetType().FullName + " cannot be passed to Java.")
                    };
                    if (obj != null)
                    {
                        keep.Add(obj);
                        v.l = obj.Handle;
                    }
                    break;
            }
            return v;
        }
    }
}
