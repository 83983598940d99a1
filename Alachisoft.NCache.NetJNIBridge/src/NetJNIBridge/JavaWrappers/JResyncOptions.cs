/*
 * Builds or wraps a Java ResyncOptions and reads its flag and provider name back. The Java string
 * is converted to .NET with JUTFString.
 */
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// Wraps the Java ResyncOptions: whether an expired item is reloaded, and by which provider.
    /// </summary>
    public class JResyncOptions : JObject
    {
        static readonly JClass _resyncOptions = JClass.ForName("com/alachisoft/ncache/runtime/caching/ResyncOptions");
        static readonly JConstructor _ctr = _resyncOptions.GetConstructor("(ZLjava/lang/String;)V");
        static readonly JMethod _isResyncOnExpiration = _resyncOptions.GetMethod("isResyncOnExpiration", "()Z");
        static readonly JMethod _getProviderName = _resyncOptions.GetMethod("getProviderName", "()Ljava/lang/String;");

        /// <summary>
        /// The bool goes to Java as a primitive, matching the Z in the constructor signature. The
        /// provider name is wrapped as a Java string, and a null name is passed as null.
        /// </summary>
        public JResyncOptions(bool resyncOnExpiration, string providerName)
            : base(_ctr, resyncOnExpiration, providerName == null ? null : new JUTFString(providerName))
        {
        }

        public JResyncOptions(JObject other) : base(other)
        {
        }

        public bool GetResyncOnExpiration()
        {
            return _isResyncOnExpiration.CallBoolean(this);
        }

        public string GetResyncProviderName()
        {
            JObject name = _getProviderName.CallObject(this);
            // A Java null name is returned as null instead of being converted.
            return name == null ? null : JUTFString.toString(name);
        }
    }
}
