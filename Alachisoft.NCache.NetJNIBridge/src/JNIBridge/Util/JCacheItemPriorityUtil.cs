/*
 * Wraps the Java CacheItemPriorityUtil class over JNI, looking up its class, constructor and two
 * static methods once in the static constructor so later calls reuse those handles.
 * GetCacheItemPriorityInfo passes a Java CacheItemPriority object and returns the int the Java
 * side maps it to. GetCacheItemPriority goes the other way, passing the .NET enum's numeric value
 * and returning the Java enum object. Both static methods need no instance; the constructors only
 * create or wrap a Java instance.
 */
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Utility class to provide methods related to CacheItemPriority
    /// </summary>
    public class JCacheItemPriorityUtil : JObject
    {
        private static readonly JClass _cacheItemPriorityUtil;

        private static readonly JConstructor _ctr;

        private static readonly JMethod _getCacheItemPriorityInfo;

        private static readonly JMethod _getCacheItemPriority;

        static JCacheItemPriorityUtil()
        {
            _cacheItemPriorityUtil = JClass.ForName("com/alachisoft/ncache/utility/common/CacheItemPriorityUtil");
            _ctr = _cacheItemPriorityUtil.GetConstructor();
            // By JNI descriptor, the first method takes a CacheItemPriority object and returns an
            // int (I), and the second takes an int and returns a CacheItemPriority.
            _getCacheItemPriorityInfo = _cacheItemPriorityUtil.GetStaticMethod("getCacheItemPriorityInfo", "(Lcom/alachisoft/ncache/runtime/CacheItemPriority;)I");
            _getCacheItemPriority = _cacheItemPriorityUtil.GetStaticMethod("getCacheItemPriority", "(I)Lcom/alachisoft/ncache/runtime/CacheItemPriority;");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public JCacheItemPriorityUtil() : base(_ctr, new object[0]) 
        {
        }
   
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="other">Java instance of CacheItemPriorityUtil</param>
        public JCacheItemPriorityUtil(JObject other) : base(other) 
        {
        }

        /// <summary>
        /// Gets the actual priority value to be used inside cache from given cacheitempriority
        /// </summary>
        public static int GetCacheItemPriorityInfo(JObject priority)
        {
            // The target is null because the Java method is static.
            return _getCacheItemPriorityInfo.CallInt(null, priority);
        }
	
	    internal static JObject GetCacheItemPriority(Runtime.CacheItemPriority priority)
        {
		    // The .NET enum is passed as its int value, so the Java side must use the same
		    // numbering; a null Java result is returned as null.
		    JObject retVal = _getCacheItemPriority.CallObject(null, (int)priority);
		    if (retVal == null) return null;
		    return retVal;
	    }
    }
}
