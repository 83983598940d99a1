/*
 * Converts four SQL dependency enums across JNI by their numbers. Each forward method casts the
 * .NET value to int and calls a static Java factory that returns the Java enum object. Each
 * reverse method hands a Java enum to getEnumValue, which returns its int. All calls pass null as
 * the target, since the Java methods are static.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Converts the SQL parameter enums between .NET values and Java enum objects, through their
    /// int values.
    /// </summary>
    internal class JSQLCacheDependencyUtil : JObject
    {
        static readonly JClass _util = JClass.ForName("com/alachisoft/ncache/utility/dependencies/SQLCacheDependencyUtil");
        static readonly JMethod _getCmdParamsType = _util.GetStaticMethod("getCmdParamsType", "(I)Lcom/alachisoft/ncache/runtime/dependencies/CmdParamsType;");
        static readonly JMethod _getSqlParamDirection = _util.GetStaticMethod("getSqlParamDirection", "(I)Lcom/alachisoft/ncache/runtime/dependencies/SqlParamDirection;");
        static readonly JMethod _getSqlDataRowVersion = _util.GetStaticMethod("getSqlDataRowVersion", "(I)Lcom/alachisoft/ncache/runtime/dependencies/SqlDataRowVersion;");
        static readonly JMethod _getSqlCmpOptions = _util.GetStaticMethod("getSqlCmpOptions", "(I)Lcom/alachisoft/ncache/runtime/dependencies/SqlCmpOptions;");
        /// <summary>
        /// One handle serves all four reverse methods because its parameter type is the base
        /// java.lang.Enum.
        /// </summary>
        static readonly JMethod _getEnumValue = _util.GetStaticMethod("getEnumValue", "(Ljava/lang/Enum;)I");

        /// <summary>
        /// The cast keeps only the numeric value, so each .NET enum and its Java counterpart must
        /// number their members the same way.
        /// </summary>
        public static JObject GetCmdParamsType(CmdParamsType type) => _getCmdParamsType.CallObject(null, (int)type);
        public static JObject GetSqlParamDirection(SqlParamDirection direction) => _getSqlParamDirection.CallObject(null, (int)direction);
        public static JObject GetSqlDataRowVersion(SqlDataRowVersion version) => _getSqlDataRowVersion.CallObject(null, (int)version);
        public static JObject GetSqlCmpOptions(SqlCmpOptions options) => _getSqlCmpOptions.CallObject(null, (int)options);

        public static int GetCmdParamsTypeInfo(JObject type) => _getEnumValue.CallInt(null, type);
        public static int GetSqlParamDirectionInfo(JObject direction) => _getEnumValue.CallInt(null, direction);
        public static int GetSqlCmpOptionsInfo(JObject options) => _getEnumValue.CallInt(null, options);
        public static int GetSqlDataRowVersionInfo(JObject version) => _getEnumValue.CallInt(null, version);
    }
}
