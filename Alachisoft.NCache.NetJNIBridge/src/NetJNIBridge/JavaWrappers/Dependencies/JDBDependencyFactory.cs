using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Class to provide wrapper over java DBDependencyFactory
    /// </summary>
    internal class JDBDependencyFactory : JObject
    {
        private static readonly JClass _jDBDependencyFactory;

        private static readonly JConstructor _ctr;

        private static readonly JMethod _createSqlCacheDependency;

        private static readonly JMethod _createOleDbCacheDependency;

        static JDBDependencyFactory()
        {
            // Both factory methods below are static, so they are invoked with a null target and
            // need no instance of this class.
            _jDBDependencyFactory = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/DBDependencyFactory");
            _ctr = _jDBDependencyFactory.GetConstructor();
            // Both methods take a connection string and a key and return a Java DBCacheDependency;
            // the signature strings must match the Java declarations exactly, or the lookup fails
            // when the type initializes.
            _createSqlCacheDependency = _jDBDependencyFactory.GetStaticMethod("createSqlCacheDependency", "(Ljava/lang/String;Ljava/lang/String;)Lcom/alachisoft/ncache/runtime/dependencies/DBCacheDependency;");
			_createOleDbCacheDependency = _jDBDependencyFactory.GetStaticMethod("createOleDbCacheDependency", "(Ljava/lang/String;Ljava/lang/String;)Lcom/alachisoft/ncache/runtime/dependencies/DBCacheDependency;");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public JDBDependencyFactory() : base(_ctr, new object[0])
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="other">Java instance of DBDependencyFactory</param>
        public JDBDependencyFactory(JObject other) : base(other)
        {
        }

        /// <summary>
        /// Creates sql server dependency 
        /// </summary>
        /// <param name="connectionString">Connection string of database</param>
        /// <param name="dbCacheKey">database cache key</param>
        /// <returns>DBCacheDependency object of java</returns>
        public static JObject CreateSqlCacheDependency(string connectionString, string dbCacheKey)
        {
            // Each .NET string is wrapped as a Java UTF string before the call; the returned Java
            // object is handed back unwrapped, as a plain JObject.
            return _createSqlCacheDependency.CallObject(null, new JUTFString(connectionString), new JUTFString(dbCacheKey));
        }

        /// <summary>
        /// Creates OleDb dependency 
        /// </summary>
        /// <param name="connectionString">Connection string of database</param>
        /// <param name="dbCacheKey">database cache key</param>
        /// <returns>DBCacheDependency object of java</returns>
        public static JObject CreateOleDbCacheDependency(string connectionString, string dbCacheKey)
        {
            // Same argument order as the SQL variant: the connection string first, then the
            // database cache key.
            return _createOleDbCacheDependency.CallObject(null, new JUTFString(connectionString), new JUTFString(dbCacheKey));
        }
    }
}
