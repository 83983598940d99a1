/*
 * Asks a Java dependency utility class to classify dependency and command objects as int codes,
 * and to build a command type from a code. The method handles are resolved once in the static
 * constructor, and every call passes no instance because all four methods are static.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.JNIBridge.Util
{
    class JDependencyUtil : JObject
    {
        static readonly JClass _dependencyUtil;
        private static readonly JConstructor _ctr;
        private static readonly JMethod _getDependencyTypeInfo;
        private static readonly JMethod _getDBDependencyTypeInfo;
        private static readonly JMethod _getCommandTypeInfo;
        private static readonly JMethod _getCommandType;

        static JDependencyUtil()
        {
            _dependencyUtil = JClass.ForName("com/alachisoft/ncache/utility/dependencies/DependencyUtil");
            _ctr = _dependencyUtil.GetConstructor();
            // This is the only descriptor typed to a specific class, CacheDependency, so the
            // argument to GetDependencyTypeInfo must refer to one; the next two descriptors accept
            // any Object.
            _getDependencyTypeInfo = _dependencyUtil.GetStaticMethod("getDependencyTypeInfo", "(Lcom/alachisoft/ncache/runtime/dependencies/CacheDependency;)I");
            _getDBDependencyTypeInfo = _dependencyUtil.GetStaticMethod("getDBDependencyTypeInfo", "(Ljava/lang/Object;)I");
            _getCommandTypeInfo = _dependencyUtil.GetStaticMethod("getCommandTypeInfo", "(Ljava/lang/Object;)I");
            // Takes a Java int and returns a CommandType object, which is the opposite shape of
            // getCommandTypeInfo.
            _getCommandType = _dependencyUtil.GetStaticMethod("getCommandType", "(I)Lcom/alachisoft/ncache/runtime/dependencies/CommandType;");
        }

        /// <summary>
        /// Creates a new Java instance through the cached no-argument constructor.
        /// </summary>
        public JDependencyUtil() : base(_ctr) { }
        public JDependencyUtil(JObject other) : base(other) { }

        /// <summary>
        /// Get Dependency type of specified dependency
        /// </summary>
        /// <param name="dependency">Dependency Type Object</param>
        /// <returns>Object type</returns>
        public static int GetDependencyTypeInfo(JObject dependency)
        {
            return _getDependencyTypeInfo.CallInt(null, dependency);
        }

        /// <summary>
        /// Get Database dependency type of specified dependency
        /// </summary>
        /// <param name="dbDependencyType">Dependency Type Object</param>
        /// <returns>Object type</returns>
        public static int GetDBDependencyTypeInfo(JObject dbDependencyType)
        {
            return _getDBDependencyTypeInfo.CallInt(null, dbDependencyType);
        }

        public static int GetCommandTypeInfo(JObject commandType)
        {
            return _getCommandTypeInfo.CallInt(null, commandType);
        }

        public static JObject GetCommandType(int type)
        {
            // The int is passed as the method's only argument, and a null Java result is returned
            // as null.
            JObject commandType = _getCommandType.CallObject(null, type);
            if (commandType != null)
                return commandType;
            return null;
        }
    }

}
