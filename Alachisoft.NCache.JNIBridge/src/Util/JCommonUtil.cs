/*
 * Exposes static helpers of a Java utility class to .NET code. The static constructor looks the
 * class up once and caches a handle for each static method by name and JNI descriptor, and each
 * public method calls one of those handles with no instance. String results arrive as Java objects
 * and are turned into .NET strings with JUTFString, and a null Java result is returned as null.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JCommonUtil : JObject
    {
        static readonly JClass _jCommonUtil;
        private static readonly JMethod _getObjectFullName;
        private static readonly JMethod _getStackTrace;
        private static readonly JMethod _getObjectNameForTypeInfo;
        private static readonly JMethod _getDependencyType;
        private static readonly JMethod _getProviderType;

        static JCommonUtil()
        {
            _jCommonUtil = JClass.ForName("com/alachisoft/ncache/utility/common/CommonUtil");
            _getObjectFullName = _jCommonUtil.GetStaticMethod("getObjectFullName", "(Ljava/lang/Object;)Ljava/lang/String;");
            _getObjectNameForTypeInfo = _jCommonUtil.GetStaticMethod("getObjectNameForTypeInfo", "(Ljava/lang/Object;)Ljava/lang/String;");
            // This descriptor takes a Throwable, so GetStackTrace expects its argument to refer to
            // a Java exception object even though the parameter is typed as JObject.
            _getStackTrace = _jCommonUtil.GetStaticMethod("getStackTrace", "(Ljava/lang/Throwable;)Ljava/lang/String;");
            _getDependencyType = _jCommonUtil.GetStaticMethod("getDependencyType", "(Ljava/lang/Object;)I");
            _getProviderType = _jCommonUtil.GetStaticMethod("getProviderType", "(Ljava/lang/Object;)Ljava/lang/String;");
        }

        /// <summary>
        /// Used to get the java object full name
        /// </summary>
        public static string GetObjectFullName(JObject obj)
        {
            // The first argument is null because the target method is static and needs no
            // instance.
            obj = _getObjectFullName.CallObject(null, obj);
            if (obj != null)
                return JUTFString.toString(obj);
            return null;
        }

        /// <summary>
        /// Used to get the java object name
        /// </summary>
        public static string GetObjectNameForTypeInfo(JObject obj)
        {
            obj = _getObjectNameForTypeInfo.CallObject(null, obj);
            if (obj != null)
                return JUTFString.toString(obj);
            return null;
        }

        /// <summary>
        /// Used to get stack trace from java object
        /// </summary>
        public static string GetStackTrace(JObject obj)
        {
            obj = _getStackTrace.CallObject(null, obj);
            if (obj != null)
                return JUTFString.toString(obj);
            return null;
        }

        public static int GetDependencyType(JObject jObject)
        {
            // The Java int comes back directly as a .NET int, so there is no null result to check.
            return _getDependencyType.CallInt(null, jObject);
        }

        public static string GetProviderType(JObject jObject)
        {
            jObject = _getProviderType.CallObject(null, jObject);
            if (jObject != null)
                return JUTFString.toString(jObject);
            return null;
        }

    }
}
