using System;
using System.Collections;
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
    /// </summary>
    [Serializable]
    public class OperationContext
    {
        private Hashtable _fieldValueTable;

        public OperationContext()
        {
        }

        public OperationContext(OperationContextFieldName fieldName, object fieldValue)
        {
            Add(fieldName, fieldValue);
        }

        /// <summary>Whether entries of this operation may come from and go back to object pools.</summary>
        public bool UseObjectPool { get; set; }

        public CancellationToken CancellationToken { get; set; }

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
