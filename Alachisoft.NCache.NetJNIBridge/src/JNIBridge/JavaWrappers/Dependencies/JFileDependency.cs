/*
 * Wraps a Java FileDependency and exposes its file names and start delay through handles resolved
 * once in the static constructor. Getters convert Java results into .NET values, and setters build
 * the matching Java objects before calling the Java setter.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies;
using Alachisoft.NCache.NetJNIBridge;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Allows for the creation of a cache dependency on one or more disk files.
    /// </summary>
    public class JFileDependency : JObject
    {
        static readonly JClass _fileDependency;
        static readonly JConstructor _ctr;
        static readonly JMethod _getFileNames;
        static readonly JMethod _getStartAfterTicks;
        static readonly JMethod _setFileNames;
        static readonly JMethod _setStartAfterTicks;

        static JFileDependency()
        {
            _fileDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/FileDependency");

            _ctr = _fileDependency.GetConstructor();
            _getFileNames = _fileDependency.GetMethod("getFileNames", "()Ljava/util/Collection;");
            _getStartAfterTicks = _fileDependency.GetMethod("getStartAfterTicks", "()J");
            _setFileNames = _fileDependency.GetMethod("setFileNames", "(Ljava/util/Collection;)V");
            _setStartAfterTicks = _fileDependency.GetMethod("setStartAfterTicks", "(J)V");
        }

        public JFileDependency()
            : base(_ctr)
        {
        }

        public JFileDependency(JObject other) : base(other) { }

        /// <summary>
        /// The Java Collection result is wrapped as a JArrayList and copied into a string array; a
        /// null collection gives null rather than an empty array.
        /// </summary>
        public string[] GetFileNames()
        {
            JObject result = _getFileNames.CallObject(this);
            if (result == null)
                return null;
            return DotNetJavaUtility.ConvertJArrayListToStringArray(new JArrayList(result));

            
        }

        /// <summary>
        /// The "J" in the signature is a Java long, so ticks pass through as a 64-bit value with no
        /// conversion.
        /// </summary>
        public long GetStartAfterTicks()
        {
            return _getStartAfterTicks.CallLong(this);
        }
        public void SetStartAfterTicks(long ticks)
        {
            _setStartAfterTicks.CallVoid(this, ticks);
        }

        /// <summary>
        /// Each name becomes a JUTFString in a new Java list, which is handed to the Java setter; a
        /// null array throws before any Java call, and an empty one sends an empty list.
        /// </summary>
        public void SetFileNames(string[] fileName)
        {
            JArrayList jList = new JArrayList();
            for (int index = 0; index < fileName.Length; index++)
            {
                jList.Add(new JUTFString(fileName[index]));
            }
            _setFileNames.CallVoid(this, jList);
        }
    }
}
