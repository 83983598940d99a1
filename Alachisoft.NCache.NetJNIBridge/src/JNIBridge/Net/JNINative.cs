/*
 * Each call reads the calling thread's JNIEnv, takes a function pointer from its table by slot
 * number and calls it directly. JValue mirrors the C jvalue union, so argument arrays can be built
 * on the stack. Strings and byte arrays are copied both ways; other methods return raw references
 * that JObject and its subclasses wrap and release. No method here checks for a pending Java
 * exception; callers do that afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// One slot of a JNI argument array (the C union jvalue).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal struct JValue
    {
        /// <summary>
        /// Every field sits at offset 0 of an 8-byte slot, so the type letter decides which one is
        /// read; z holds a jboolean, nonzero meaning true.
        /// </summary>
        [FieldOffset(0)] public byte z;
        /// <summary>
        /// Signed, because Java's byte is signed; CallByte turns it back into a .NET byte.
        /// </summary>
        [FieldOffset(0)] public sbyte b;
        [FieldOffset(0)] public char c;
        [FieldOffset(0)] public short s;
        [FieldOffset(0)] public int i;
        [FieldOffset(0)] public long j;
        [FieldOffset(0)] public float f;
        [FieldOffset(0)] public double d;
        [FieldOffset(0)] public IntPtr l;
    }

    /// <summary>
    /// Calls into the JNIEnv function table of the current thread. Slot numbers are those of
    /// struct JNINativeInterface_ in jni.h.
    /// </summary>
    internal static unsafe class JNINative
    {
        /// <summary>
        /// Cached per thread because a JNIEnv is valid only on its own thread.
        /// </summary>
        [ThreadStatic]
        private static IntPtr _env;

        /// <summary>
        /// The JNIEnv of the calling thread; a thread that has none yet is attached to the JVM.
        /// </summary>
        internal static IntPtr Env
        {
            get
            {
                // The first JNI call on any thread, including the finalizer thread that releases
                // global references, attaches it, starting the VM first if none is set.
                if (_env == IntPtr.Zero)
                    _env = JVMProvider.AttachCurrentThread();
                return _env;
            }
        }

        private static IntPtr Fn(IntPtr env, int slot)
        {
            // The JNIEnv points to a pointer to the function table, hence the double dereference
            // before indexing by slot.
            return (*(IntPtr**)env)[slot];
        }

        internal static IntPtr FindClass(string name)
        {
            IntPtr env = Env;
            // Passed as a NUL-terminated UTF-8 buffer, freed in finally even if the call throws.
            IntPtr utf = Marshal.StringToCoTaskMemUTF8(name);
            // Returns a local reference, or zero with a Java exception pending when the class is
            // not found.
            try { return ((delegate* unmanaged<IntPtr, IntPtr, IntPtr>)Fn(env, 6))(env, utf); }
            finally { Marshal.FreeCoTaskMem(utf); }
        }

        /// <summary>
        /// JThrowable.CheckAndThrow calls these as check, then fetch, then clear.
        /// </summary>
        internal static IntPtr ExceptionOccurred() { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, IntPtr>)Fn(env, 15))(env); }
        internal static void ExceptionClear() { IntPtr env = Env; ((delegate* unmanaged<IntPtr, void>)Fn(env, 17))(env); }
        internal static bool ExceptionCheck() { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, byte>)Fn(env, 228))(env) != 0; }

        /// <summary>
        /// Global references work on any thread until deleted; local ones belong to the current
        /// thread, so wrappers promote and then delete them.
        /// </summary>
        internal static IntPtr NewGlobalRef(IntPtr obj) { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, IntPtr, IntPtr>)Fn(env, 21))(env, obj); }
        internal static void DeleteGlobalRef(IntPtr obj) { IntPtr env = Env; ((delegate* unmanaged<IntPtr, IntPtr, void>)Fn(env, 22))(env, obj); }
        internal static void DeleteLocalRef(IntPtr obj) { IntPtr env = Env; ((delegate* unmanaged<IntPtr, IntPtr, void>)Fn(env, 23))(env, obj); }

        /// <summary>
        /// args must point to one JValue per constructor parameter; the result is a local
        /// reference, zero if the constructor threw.
        /// </summary>
        internal static IntPtr NewObjectA(IntPtr cls, IntPtr ctor, JValue* args) { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, IntPtr>)Fn(env, 30))(env, cls, ctor, args); }

        internal static IntPtr GetMethodID(IntPtr cls, string name, string sig, bool isStatic)
        {
            IntPtr env = Env;
            IntPtr nameUtf8 = Marshal.StringToCoTaskMemUTF8(name), sigUtf8 = Marshal.StringToCoTaskMemUTF8(sig);
            // Static lookups use a different slot; zero means not found, with an exception pending
            // that JMember raises.
            try { return ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>)Fn(env, isStatic ? 113 : 33))(env, cls, nameUtf8, sigUtf8); }
            finally { Marshal.FreeCoTaskMem(nameUtf8); Marshal.FreeCoTaskMem(sigUtf8); }
        }

        internal static IntPtr GetFieldID(IntPtr cls, string name, string sig, bool isStatic)
        {
            IntPtr env = Env;
            IntPtr nameUtf8 = Marshal.StringToCoTaskMemUTF8(name), sigUtf8 = Marshal.StringToCoTaskMemUTF8(sig);
            try { return ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>)Fn(env, isStatic ? 144 : 94))(env, cls, nameUtf8, sigUtf8); }
            finally { Marshal.FreeCoTaskMem(nameUtf8); Marshal.FreeCoTaskMem(sigUtf8); }
        }

        /// <summary>
        /// Call&lt;Type&gt;MethodA for an instance method, CallStatic&lt;Type&gt;MethodA for a
        /// static one (the receiver is then the class). Returns the raw result in a jvalue.
        /// </summary>
        internal static JValue Call(char returnType, bool isStatic, IntPtr receiver, IntPtr method, JValue* args)
        {
            IntPtr env = Env;
            // Each static Call variant sits 80 slots after its instance counterpart: an int result
            // uses slot 51, or 131 for a static method.
            int offset = isStatic ? 80 : 0;
            JValue result = default;
            switch (returnType)
            {
                case 'V': ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, void>)Fn(env, 63 + offset))(env, receiver, method, args); break;
                case 'Z': result.z = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, byte>)Fn(env, 39 + offset))(env, receiver, method, args); break;
                case 'B': result.b = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, sbyte>)Fn(env, 42 + offset))(env, receiver, method, args); break;
                case 'C': result.c = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, char>)Fn(env, 45 + offset))(env, receiver, method, args); break;
                case 'S': result.s = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, short>)Fn(env, 48 + offset))(env, receiver, method, args); break;
                case 'I': result.i = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, int>)Fn(env, 51 + offset))(env, receiver, method, args); break;
                case 'J': result.j = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, long>)Fn(env, 54 + offset))(env, receiver, method, args); break;
                case 'F': result.f = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, float>)Fn(env, 57 + offset))(env, receiver, method, args); break;
                case 'D': result.d = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, double>)Fn(env, 60 + offset))(env, receiver, method, args); break;
                // Any other letter, such as 'L' or '[', takes the object form and yields a local
                // reference.
                default: result.l = ((delegate* unmanaged<IntPtr, IntPtr, IntPtr, JValue*, IntPtr>)Fn(env, 36 + offset))(env, receiver, method, args); break;
            }
            return result;
        }

        internal static IntPtr NewString(string value)
        {
            IntPtr env = Env;
            // Pins the string and passes its length in UTF-16 chars, so no terminator is needed; a
            // null value throws here, so JUTFString checks first.
            fixed (char* chars = value)
                return ((delegate* unmanaged<IntPtr, char*, int, IntPtr>)Fn(env, 163))(env, chars, value.Length);
        }

        internal static string GetString(IntPtr str)
        {
            IntPtr env = Env;
            // The length counts UTF-16 units, so a surrogate pair counts as two; an empty Java
            // string gives an empty buffer and "".
            int length = ((delegate* unmanaged<IntPtr, IntPtr, int>)Fn(env, 164))(env, str);
            char[] buffer = new char[length];
            fixed (char* chars = buffer)
                ((delegate* unmanaged<IntPtr, IntPtr, int, int, char*, void>)Fn(env, 220))(env, str, 0, length, chars);
            return new string(buffer);
        }

        internal static int GetArrayLength(IntPtr array) { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, IntPtr, int>)Fn(env, 171))(env, array); }
        internal static IntPtr NewObjectArray(int length, IntPtr elementClass) { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, int, IntPtr, IntPtr, IntPtr>)Fn(env, 172))(env, length, elementClass, IntPtr.Zero); }
        internal static IntPtr GetObjectArrayElement(IntPtr array, int index) { IntPtr env = Env; return ((delegate* unmanaged<IntPtr, IntPtr, int, IntPtr>)Fn(env, 173))(env, array, index); }
        internal static void SetObjectArrayElement(IntPtr array, int index, IntPtr value) { IntPtr env = Env; ((delegate* unmanaged<IntPtr, IntPtr, int, IntPtr, void>)Fn(env, 174))(env, array, index, value); }

        internal static IntPtr NewByteArray(byte[] bytes)
        {
            IntPtr env = Env;
            IntPtr array = ((delegate* unmanaged<IntPtr, int, IntPtr>)Fn(env, 176))(env, bytes.Length);
            // If allocation fails, zero is returned with an exception pending and nothing is
            // copied.
            if (array != IntPtr.Zero)
                fixed (byte* b = bytes)
                    ((delegate* unmanaged<IntPtr, IntPtr, int, int, byte*, void>)Fn(env, 208))(env, array, 0, bytes.Length, b);
            return array;
        }

        internal static byte[] GetByteArray(IntPtr array)
        {
            IntPtr env = Env;
            // Copies the whole array in one region call; Java's signed bytes keep their bits, so
            // -1 arrives as 255.
            byte[] bytes = new byte[GetArrayLength(array)];
            fixed (byte* b = bytes)
                ((delegate* unmanaged<IntPtr, IntPtr, int, int, byte*, void>)Fn(env, 200))(env, array, 0, bytes.Length, b);
            return bytes;
        }
    }
}
