/*
 * Wraps a Java Expiration object so .NET code can create one or read its fields over JNI. The Java
 * class, both constructors and both getters are looked up once in static fields and shared by all
 * instances. The expiration type crosses the bridge as a Java enum object, which JEnumUtil turns
 * into an int.
 */
using System;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Util;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    public class JExpiration : JObject
    {
        static readonly JClass _jExpiration = JClass.ForName("com/alachisoft/ncache/runtime/caching/expiration/Expiration");
        static readonly JConstructor _ctrDefault = _jExpiration.GetConstructor();
        static readonly JConstructor _ctrSecond = _jExpiration.GetConstructor("(Lcom/alachisoft/ncache/runtime/caching/expiration/ExpirationType;Lcom/alachisoft/ncache/runtime/util/TimeSpan;)V");
        static readonly JMethod _getExpireAfter = _jExpiration.GetMethod("getExpireAfter", "()Lcom/alachisoft/ncache/runtime/util/TimeSpan;");
        static readonly JMethod _getExpirationType = _jExpiration.GetMethod("getExpirationType", "()Lcom/alachisoft/ncache/runtime/caching/expiration/ExpirationType;");

        /// <summary>
        /// expirationType must be a Java ExpirationType enum object, such as one from
        /// JEnumUtil.GetExpirationType; the JNI signature takes it first and the TimeSpan second.
        /// </summary>
        public JExpiration(JObject expirationType, Alachisoft.NCache.JNIBridge.Net.JavaWrappers.JTimeSpan timeSpan)
            :base(_ctrSecond, new object[]{expirationType, timeSpan})
        {
        }
        public JExpiration()
            :base(_ctrDefault)
        {
        }
        public JExpiration(JObject other) : base(other)
        {

        }

        /// <summary>
        /// Returns the Java TimeSpan object without converting it, so the result may be null.
        /// </summary>
        public JObject GetExpireAfter()
        {
            return _getExpireAfter.CallObject(this);
        }

        /// <summary>
        /// A null Java type gives 0 instead of a JEnumUtil lookup.
        /// </summary>
        public int GetExpirationType()
        {
            JObject type = _getExpirationType.CallObject(this);
            if (type != null)
            {
                return JEnumUtil.GetExpirationTypeValue(type);
            }
            return 0;
        }
    }
}
