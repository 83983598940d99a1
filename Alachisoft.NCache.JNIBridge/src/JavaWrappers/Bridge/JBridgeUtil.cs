/*
 * Binds the Java BridgeUtil class once, in the static constructor. Its getBridgeProviderItem turns
 * a .NET ProviderBridgeItem into a Java one, passing the key as a Java string and the value
 * unchanged. The op code and the version are passed as plain ints.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Bridge;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge
{
    internal class JBridgeUtil : JObject
    {
        private static readonly JClass _bridgeUtil;
        private static readonly JMethod _getBridgeProviderItem;
        private static readonly JConstructor _ctr;

        static JBridgeUtil()
        {
            _bridgeUtil = JClass.ForName("com/alachisoft/ncache/utility/bridge/BridgeUtil");
            _ctr = _bridgeUtil.GetConstructor();

            // A static method taking String, Object, int, int and returning a Java
            // ProviderBridgeItem.
            _getBridgeProviderItem = _bridgeUtil.GetStaticMethod("getBridgeProviderItem", "(Ljava/lang/String;Ljava/lang/Object;II)Lcom/alachisoft/ncache/runtime/bridge/ProviderBridgeItem;");

        }

        public JBridgeUtil() : base(_ctr) { }
        public JBridgeUtil(JObject other)
            : base(other)
        {
        }

        public static JObject getBridgeProviderItem(ProviderBridgeItem bridgeItem)
        {
            return _getBridgeProviderItem.CallObject(null, new JUTFString(bridgeItem.Key), bridgeItem.Value, (int)bridgeItem.OpCode, (int)bridgeItem.BridgeItemVersion);
        }
    }
}
