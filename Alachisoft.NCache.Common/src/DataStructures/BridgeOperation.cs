using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>Kind of a queued bridge operation.</summary>
    public enum BridgeOpCodes
    {
        Enqueue,
        Dequeue,
        // What a target cache replays.
        Insert,
        Remove,
        ClearOperation,
        // What a cache's bridge client sends besides: adds, and a data type's notification, creation and state.
        Add,
        AddDataTypeNotification,
        CreateCollection,
        UpdateCollection,
        // What a target cache's bridge handler (HybridBulkCommand) applies besides.
        AddOrInsert,
        CreateOperation,
        ListInsert,
        ListAddAt,
        ListRemoveAt,
        ListRangeRemove,
        ListInsertRange,
        CreateAndAddUpdateState,
        AddEvictionHint,
        AddDependency,
        Get,
        RegisterKeyNotificationCallback,
        UnregisterKeyNotificationCallback,
        SetVersion,
        GetVersion,
        ExecuteTask,
        CancelTask,
        OpenStream,
        CloseStream,
        WriteStream
    }

    /// <summary>An operation the optimized queues keep by key: what it carries and its size.</summary>
    public interface IOptimizedQueueOperation
    {
        object Data { get; }
        int Size { get; }
    }

    /// <summary>
    /// One operation queued on the bridge: its code, the cache key it is for and when it happened,
    /// with the data it carries and its size.
    /// </summary>
    public class BridgeOperation : ICompactSerializable, IOptimizedQueueOperation
    {
        private BridgeOpCodes _opCode;
        private string _key;
        private DateTime _bridgeOpTimeStamp;
        private object _data;
        private int _size;
        private bool _isStateTransferOperation;
        private bool _isCollectionOperation;

        public BridgeOperation()
        {
        }

        public BridgeOperation(BridgeOpCodes opCode, string key, DateTime bridgeOpTimeStamp)
        {
            _opCode = opCode;
            _key = key;
            _bridgeOpTimeStamp = bridgeOpTimeStamp;
        }

        public BridgeOperation(BridgeOpCodes opCode, string key, object data, int size, DateTime bridgeOpTimeStamp)
            : this(opCode, key, bridgeOpTimeStamp)
        {
            _data = data;
            _size = size;
        }

        /// <summary>An operation of a data type: the entry and the operation that creates the data type.</summary>
        public BridgeOperation(BridgeOpCodes opCode, string key, object data, Collections.Operations.CreateOrGetOperation collectionCreateOperation, DateTime bridgeOpTimeStamp)
            : this(opCode, key, data, 0, bridgeOpTimeStamp)
        {
            CollectionCreateOperation = collectionCreateOperation;
        }

        /// <summary>An operation whose data is a data type's state.</summary>
        public BridgeOperation(BridgeOpCodes opCode, string key, object data, DateTime bridgeOpTimeStamp)
            : this(opCode, key, data, 0, bridgeOpTimeStamp)
        {
        }

        public Collections.Operations.CreateOrGetOperation CollectionCreateOperation { get; private set; }

        public BridgeOpCodes OpCode { get { return _opCode; } }
        public string Key { get { return _key; } }
        public DateTime BridgeOpTimeStamp { get { return _bridgeOpTimeStamp; } }
        public object Data { get { return _data; } }
        public int Size { get { return _size; } }

        public bool IsStateTransferOperation
        {
            get { return _isStateTransferOperation; }
            set { _isStateTransferOperation = value; }
        }

        public bool IsCollectionOperation
        {
            get { return _isCollectionOperation; }
            set { _isCollectionOperation = value; }
        }

        /// <summary>Whether the target cache writes a remove behind to its data source.</summary>
        public bool DoWriteBehind { get; set; }

        /// <summary>The key the bridge's queue stores this operation under; not sent.</summary>
        public object QueueCacheKey { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write((int)_opCode);
            writer.Write(_key);
            writer.Write(_bridgeOpTimeStamp);
            writer.WriteObject(_data);
            writer.Write(_size);
            writer.Write(_isStateTransferOperation);
            writer.Write(_isCollectionOperation);
            writer.WriteObject(CollectionCreateOperation);
            writer.Write(DoWriteBehind);
        }

        public void Deserialize(CompactReader reader)
        {
            _opCode = (BridgeOpCodes)reader.ReadInt32();
            _key = reader.ReadString();
            _bridgeOpTimeStamp = reader.ReadDateTime();
            _data = reader.ReadObject();
            _size = reader.ReadInt32();
            _isStateTransferOperation = reader.ReadBoolean();
            _isCollectionOperation = reader.ReadBoolean();
            CollectionCreateOperation = reader.ReadObject() as Collections.Operations.CreateOrGetOperation;
            DoWriteBehind = reader.ReadBoolean();
        }
    }
}
