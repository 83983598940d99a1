/*
 * Exposes five static Java helper methods of a CommonUtil class to .NET code through the bridge.
 * The static constructor resolves the class and each method once, by name and JNI descriptor. Each
 * public wrapper then makes a single call on the Java object it is given. String results arrive as
 * Java string objects and are converted through JUTFString, with a Java null returned as a .NET
 * null. The dependency-type lookup returns the Java int unchanged.
 */
using System;
using Alachisoft.NCache.JNIBridge;
using Alachisoft.NCache.JNIBridge.Net;
using JUTFString = Alachisoft.NCache.JNIBridge.Net.JUTFString;

namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JCommonUtil : JObject
    {
        /// <summary>
        /// Handle to the Java class that every method handle below is resolved from, so the static
        /// constructor loads it first.
        /// </summary>
        private static readonly JClass _jCommonUtil;
        private static readonly JMethod _getObjectFullName;
        private static readonly JMethod _getStackTrace;
        private static readonly JMethod _getObjectNameForTypeInfo;

        private static readonly JMethod _getDependencyType;
        private static readonly JMethod _getProviderType;

        static JCommonUtil()
        {
            _jCommonUtil = JClass.ForName("com/alachisoft/ncache/utility/common/CommonUtil");

            // In the descriptor (Ljava/lang/Object;)Ljava/lang/String; the method takes one Object
            // and returns a String; it must match the Java declaration exactly for the lookup to
            // find the method.
            _getObjectFullName = _jCommonUtil.GetStaticMethod("getObjectFullName",
                "(Ljava/lang/Object;)Ljava/lang/String;");

            _getObjectNameForTypeInfo = _jCommonUtil.GetStaticMethod("getObjectNameForTypeInfo",
                "(Ljava/lang/Object;)Ljava/lang/String;");

            _getStackTrace = _jCommonUtil.GetStaticMethod("getStackTrace",
                "(Ljava/lang/Throwable;)Ljava/lang/String;");

            _getDependencyType = _jCommonUtil.GetStaticMethod("getDependencyType",
                "(Ljava/lang/Object;)I");

            _getProviderType = _jCommonUtil.GetStaticMethod("getProviderType",
                "(Ljava/lang/Object;)Ljava/lang/String;");
        }

        public static String GetObjectFullName(JObject obj)
        {
            // The null first argument stands for the target instance, which a static Java method
            // does not use.
            JObject result = _getObjectFullName.CallObject(null, obj);
            return result != null ? JUTFString.toString(result) : null;
        }

        public static String GetObjectNameForTypeInfo(JObject obj)
        {
            JObject result = _getObjectNameForTypeInfo.CallObject(null, obj);
            return result != null ? JUTFString.toString(result) : null;
        }

        public static String GetStackTrace(JObject obj)
        {
            JObject result = _getStackTrace.CallObject(null, obj);
            return result != null ? JUTFString.toString(result) : null;
        }

        public static Int32 GetDependencyType(JObject jObject)
        {
            // The descriptor ends in I, so the Java result is a 32-bit int; what each value means
            // is decided on the Java side.
            return _getDependencyType.CallInt(null, jObject);
        }

        /// <summary>
        /// The Java method is called once, on the given object; a null result is returned as null.
        /// </summary>
        public static String GetProviderType(JObject jObject)
        {
            JObject result = _getProviderType.CallObject(null, jObject);
            return result != null ? JUTFString.toString(result) : null;
        }
    }
}
