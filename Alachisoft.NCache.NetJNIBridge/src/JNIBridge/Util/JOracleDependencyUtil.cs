/*
 * Maps the two Oracle parameter enums across JNI by number. Each .NET value is cast to its int and
 * passed to a static Java factory that returns the matching Java enum object. In the reverse
 * direction, Java is asked for the enum's int, and one getEnumValue handle serves both because its
 * signature takes any java.lang.Enum.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Converts the Oracle parameter enums between .NET values and Java enum objects, through
    /// their int values.
    /// </summary>
    internal class JOracleDependencyUtil : JObject
    {
        static readonly JClass _util = JClass.ForName("com/alachisoft/ncache/utility/dependencies/OracleDependencyUtil");
        static readonly JMethod _getOracleCmdParamsType = _util.GetStaticMethod("getOracleCmdParamsType", "(I)Lcom/alachisoft/ncache/runtime/dependencies/OracleCmdParamsType;");
        static readonly JMethod _getOracleParameterDirection = _util.GetStaticMethod("getOracleParameterDirection", "(I)Lcom/alachisoft/ncache/runtime/dependencies/OracleParameterDirection;");
        static readonly JMethod _getEnumValue = _util.GetStaticMethod("getEnumValue", "(Ljava/lang/Enum;)I");

        /// <summary>
        /// A .NET value numbered 2 reaches Java as the int 2, so the mapping holds only while both
        /// sides number their members alike.
        /// </summary>
        public static JObject GetOracleCmdParamsType(OracleCmdParamsType type) => _getOracleCmdParamsType.CallObject(null, (int)type);
        public static JObject GetOracleParameterDirection(OracleParameterDirection direction) => _getOracleParameterDirection.CallObject(null, (int)direction);

        public static int GetOracleCmdParamsTypeInfo(JObject type) => _getEnumValue.CallInt(null, type);
        public static int GetOracleParameterDirectionInfo(JObject direction) => _getEnumValue.CallInt(null, direction);
    }
}
