using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Bridge;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge
{
    /// <summary>
    /// Holds a Java ProviderBridgeItem; only the getKey and getValue handles are set up.
    /// </summary>
    public class JProviderBridgeItem : JObject
    {
        static readonly private JClass clazz;
        static readonly private JConstructor _ctr;

        static readonly private JMethod _getKey;
        static readonly private JMethod _getValue;

        private JObject _jProviderBridgeItem;

        static JProviderBridgeItem()
        {
            clazz = JClass.ForName("com/alachisoft/ncache/runtime/bridge/ProviderBridgeItem");
            // This constructor takes the opcode and version as Java enum objects, while
            // BridgeUtil's factory takes ints.
            _ctr = clazz.GetConstructor("(Ljava/lang/String;Ljava/lang/Object;Lcom/alachisoft/ncache/runtime/bridge/BridgeItemOpCodes;Lcom/alachisoft/ncache/runtime/bridge/BridgeItemVersion;)V");

            _getKey = clazz.GetMethod("getKey", "()Ljava/lang/Object;");
            _getValue = clazz.GetMethod("getValue", "()Ljava/lang/Object;");
        }

        //Default Constructor
        public JProviderBridgeItem() : base(_ctr) { }

        /// <summary>
        /// Wraps a Java ProviderBridgeItem that already exists rather than constructing a new one;
        /// the given object is also kept in its own field.
        /// </summary>
        public JProviderBridgeItem(JObject providerBridgeItem) : base(providerBridgeItem)
        {
            this._jProviderBridgeItem = providerBridgeItem;
        }
    }
}
