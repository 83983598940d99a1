using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>Kind of a queued bridge operation.</summary>
    public enum BridgeOpCodes
    {
        Enqueue,
        Dequeue
    }

    /// <summary>
    /// One operation queued on the bridge: its code, the cache key it is for and when it happened.
    /// </summary>
    public class BridgeOperation : ICompactSerializable
    {
        private BridgeOpCodes _opCode;
        private string _key;
        private DateTime _bridgeOpTimeStamp;

        public BridgeOperation()
        {
        }

        public BridgeOperation(BridgeOpCodes opCode, string key, DateTime bridgeOpTimeStamp)
        {
            _opCode = opCode;
            _key = key;
            _bridgeOpTimeStamp = bridgeOpTimeStamp;
        }

        public BridgeOpCodes OpCode { get { return _opCode; } }
        public string Key { get { return _key; } }
        public DateTime BridgeOpTimeStamp { get { return _bridgeOpTimeStamp; } }

        public void Serialize(CompactWriter writer)
        {
            writer.Write((int)_opCode);
            writer.Write(_key);
            writer.Write(_bridgeOpTimeStamp);
        }

        public void Deserialize(CompactReader reader)
        {
            _opCode = (BridgeOpCodes)reader.ReadInt32();
            _key = reader.ReadString();
            _bridgeOpTimeStamp = reader.ReadDateTime();
        }
    }
}
