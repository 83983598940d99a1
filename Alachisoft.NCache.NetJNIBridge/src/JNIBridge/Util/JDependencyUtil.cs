/*
 * Wraps static methods of a Java DependencyUtil class. Three of them turn dependency-related Java
 * objects into integer codes, and one turns an integer code back into a Java CommandType object.
 * The static constructor resolves the class, its constructor and the four methods once, and each
 * wrapper makes a single call. JDependencyFactory casts these integer codes directly to .NET
 * enumerations, so their values must line up with those enumerations.
 */
using System;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.Util
{
    internal class JDependencyUtil : JObject
    {
        #region [ Metadata ]

        private static readonly JClass _dependencyUtil;
        private static readonly JConstructor _ctr;
        private static readonly JMethod _getDependencyTypeInfo;
        private static readonly JMethod _getDBDependencyTypeInfo;
        private static readonly JMethod _getCommandTypeInfo;
        private static readonly JMethod _getCommandType;

        static JDependencyUtil()
        {
            _dependencyUtil = JClass.ForName("com/alachisoft/ncache/utility/dependencies/DependencyUtil");


            _ctr = _dependencyUtil.GetConstructor();

            // Unlike the other lookups, this descriptor takes the Java CacheDependency type, so
            // the argument must be an instance of that class, not an arbitrary object.
            _getDependencyTypeInfo = _dependencyUtil.GetStaticMethod("getDependencyTypeInfo", "(Lcom/alachisoft/ncache/runtime/dependencies/CacheDependency;)I"); 

            _getDBDependencyTypeInfo = _dependencyUtil.GetStaticMethod("getDBDependencyTypeInfo", "(Ljava/lang/Object;)I");

            _getCommandTypeInfo = _dependencyUtil.GetStaticMethod("getCommandTypeInfo", "(Ljava/lang/Object;)I");

            // The descriptor (I)L...CommandType; takes a primitive int and returns a Java
            // CommandType object.
            _getCommandType = _dependencyUtil.GetStaticMethod("getCommandType", "(I)Lcom/alachisoft/ncache/runtime/dependencies/CommandType;");

        }

        public JDependencyUtil()
            : base(_ctr)
        {
        }

        public JDependencyUtil(JObject other)
            : base(other)
        {
        }

        #endregion

        public static Int32 GetDependencyTypeInfo(JObject dependency)
        {
            return _getDependencyTypeInfo.CallInt(null, dependency);
        }

        public static Int32 GetDBDependencyTypeInfo(JObject dbDependencyType)
        {
            return _getDBDependencyTypeInfo.CallInt(null, dbDependencyType);
        }

        public static Int32 GetCommandTypeInfo(JObject commandType)
        {
            return _getCommandTypeInfo.CallInt(null, commandType);
        }

        /// <summary>
        /// Returns the Java CommandType object for the code; a null Java result comes back as null.
        /// </summary>
        public static JObject GetCommandType(Int32 type)
        {
            JObject obj = _getCommandType.CallObject(null, type);
            if (obj != null)
            {
                return obj;
            }
            return null;
        }
    }
}
