namespace Alachisoft.NCache.Runtime.Bridge
{
    /// <summary>
    /// An item as the conflict resolver sees it: key, value, the operation that made it and which
    /// version it is.
    /// </summary>
    public class ProviderBridgeItem
    {
        public ProviderBridgeItem(string key, object value, BridgeItemOpCodes opCode, BridgeItemVersion version)
        {
            Key = key;
            Value = value;
            OpCode = opCode;
            BridgeItemVersion = version;
        }

        public string Key { get; }

        public object Value { get; }

        public BridgeItemOpCodes OpCode { get; }

        public BridgeItemVersion BridgeItemVersion { get; }
    }
}
