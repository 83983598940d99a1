/*
 * Wraps a Java DBCacheDependency object so .NET code can read its connection string, primary key
 * and dependency type. The static constructor resolves the Java class and its method handles once,
 * and every instance call reuses them against the wrapped Java object. One constructor creates a
 * new Java instance through the no-argument constructor, and the other adopts an existing Java
 * object.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System.Linq;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{

    /// <summary>
    /// Database Dependency represents a dependency on entries in database, the result 
    /// from the sql execution is cached on the local system and refresh cache after 
    /// the specified interval.
    /// </summary>
    public class JDBCacheDependency : JObject
    {
        static readonly JClass _dbCacheDependency;
        static readonly JConstructor _ctr;
        static readonly JMethod _getConnectionString;
        static readonly JMethod _getPrimaryKey;
        static readonly JMethod _getDBDependencyType;

        static JDBCacheDependency()
        {
            _dbCacheDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/DBCacheDependency");

            _ctr = _dbCacheDependency.GetConstructor();
            _getConnectionString = _dbCacheDependency.GetMethod("getConnectionString", "()Ljava/lang/String;");
            _getPrimaryKey = _dbCacheDependency.GetMethod("getPrimaryKey", "()Ljava/lang/String;");
            _getDBDependencyType = _dbCacheDependency.GetMethod("getDBDependencyType", "()Lcom/alachisoft/ncache/runtime/dependencies/DBDependencyType;");

        }

        public JDBCacheDependency()
            : base(_ctr)
        {
        }

        public JDBCacheDependency(JObject other) : base(other) { }

        /// <summary>
        /// A null Java string maps to a null .NET string; otherwise the Java string is converted
        /// through JUTFString.
        /// </summary>
        public string GetConnectionString()
        {
            JObject result = _getConnectionString.CallObject(this);
            if (result == null)
                return null;
            return JUTFString.toString(result);
        }

        public string GetPrimaryKey()
        {
            JObject result = _getPrimaryKey.CallObject(this);
            if (result == null)
                return null;
            return JUTFString.toString(result);
        }

        /// <summary>
        /// Returns the Java enum object as is, without converting it to a .NET value.
        /// </summary>
        public JObject GetDBDependencyType()
        {
            return _getDBDependencyType.CallObject(this);
        }

    }

}
