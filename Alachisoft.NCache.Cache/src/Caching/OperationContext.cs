using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Threading;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// The names under which an operation carries its extra values through the cache layers.
    /// </summary>
    public enum OperationContextFieldName
    {
        OperationType,
        AsyncOperation,
        ReadthruOptions,
        AddBulkOperation,
        RemoveBulkOperation,
        ShouldReleaseAfterOperation,
        NotifyMutated,
        LockId,
        LockAccessType,
        IgnoreCacheSizeLimits,
        BridgeOperationTime,
        BridgeOpSentTime,
        BridgeTargetTime,
        WriteBehindQueueLockHandle,
        WriteBehindAysncCallbackForOperation,
        KeyViolationResolver,
        IsBulkDataTransfer,
        IsAdd,
        FromClient,
        ValueDataSize,
        DataSize,
        UpdateIndex,
        StateTransfer,
        PersistenceContext,
        PersistenceInternal,
        IsPersistenceOperation,
        IsBulkPersistenceIgnored,
        ItemVersion,
        GroupInfo,
        ClientViewId,
        ClientLastViewId,
        IntendedRecipient,
        ClientID,
        CallbackEntry,
        UpdateCallbackForOperation,
        UpdateCallbackDataFilter,
        RemoveCallbackForOperation,
        RemoveCallbackDataFilter,
        InternalOperation
    }

    /// <summary>
    /// Who asked for an operation: a client, the cache itself, or a replication path.
    /// </summary>
    public enum OperationContextOperationType
    {
        CacheOperation,
        CacheInternal,
        CacheInvalidation,
        AsyncOperation,
        DistributedCacheOperation
    }

    /// <summary>
    /// The values an operation carries with it, keyed by <see cref="OperationContextFieldName"/>.
    /// When it travels to another member, the plain values (numbers, strings, enums and compact
    /// types) go with it; handles that only mean something on this member stay behind.
    /// </summary>
    [Serializable]
    public class OperationContext : ICompactSerializable
    {
        private Hashtable _fieldValueTable;

        public OperationContext()
        {
        }

        /// <summary>A new context of the pool (the pool hands out new objects) with one field set; <paramref name="id"/> names the caller.</summary>
        public static OperationContext CreateAndMarkInUse(Common.Pooling.PoolManager poolManager, int id, OperationContextFieldName fieldName, object fieldValue)
        {
            return new OperationContext(fieldName, fieldValue);
        }

        public OperationContext(OperationContextFieldName fieldName, object fieldValue)
        {
            Add(fieldName, fieldValue);
        }

        /// <summary>Whether entries of this operation may come from and go back to object pools.</summary>
        public bool UseObjectPool { get; set; }

        public CancellationToken CancellationToken { get; set; }

        [ThreadStatic]
        private static bool _isReplicationOperation;

        /// <summary>True on a replica's thread while it replays the operations the member holding the partition sent it.</summary>
        public static bool IsReplicationOperation
        {
            get { return _isReplicationOperation; }
            set { _isReplicationOperation = value; }
        }

        public void Add(OperationContextFieldName fieldName, object fieldValue)
        {
            lock (this)
            {
                if (_fieldValueTable == null)
                    _fieldValueTable = new Hashtable();
                _fieldValueTable[fieldName] = fieldValue;
            }
        }

        public object GetValueByField(OperationContextFieldName fieldName)
        {
            if (_fieldValueTable != null)
                return _fieldValueTable[fieldName];
            return null;
        }

        public bool Contains(OperationContextFieldName fieldName)
        {
            return _fieldValueTable != null && _fieldValueTable.ContainsKey(fieldName);
        }

        public void Deserialize(CompactReader reader)
        {
            UseObjectPool = reader.ReadBoolean();
            _fieldValueTable = reader.ReadObject() as Hashtable;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(UseObjectPool);
            Hashtable travelling = null;
            lock (this)
            {
                if (_fieldValueTable != null)
                {
                    travelling = new Hashtable();
                    foreach (DictionaryEntry field in _fieldValueTable)
                        if (field.Value == null || field.Value is string || field.Value is ICompactSerializable || field.Value.GetType().IsPrimitive || field.Value is System.Enum)
                            travelling[field.Key] = field.Value;
                }
            }
            writer.WriteObject(travelling);
        }

        public void RemoveValueByField(OperationContextFieldName fieldName)
        {
            lock (this)
            {
                if (_fieldValueTable != null)
                    _fieldValueTable.Remove(fieldName);
            }
        }
    }
}
