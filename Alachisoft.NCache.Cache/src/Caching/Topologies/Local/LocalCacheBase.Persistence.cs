using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    public abstract partial class LocalCacheBase
    {
        public override CacheEntry GetCacheEntry(string key)
        {
            lock (_syncRoot)
            {
                return GetInternal(key, false, null, false, false);
            }
        }

        /// <summary>Puts an entry read from the store into the cache, unless a user changed its key meanwhile.</summary>
        public override CacheInsResultWithEntry OnCacheEntryLoaded(int bucketId, string key, CacheEntry entry)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.IsPersistenceOperation, true);
            CacheInsResultWithEntry result = new CacheInsResultWithEntry();
            lock (_syncRoot)
            {
                result.Result = InsertInternal(key, entry, false, null, operationContext, true);
            }
            return result;
        }

        /// <summary>Queues a change for the cache's persistence store; changes the store makes itself are not queued.</summary>
        private void Persist(AbstractPersistenceOperation operation, OperationContext operationContext)
        {
            if (_context.DataPersistenceStore == null || !PersistsChanges)
                return;
            if (operationContext != null && operationContext.Contains(OperationContextFieldName.IsPersistenceOperation))
                return;
            _context.DataPersistenceStore.AddOperation(operation);
        }

        private void PersistAdd(object key, CacheAddResult result, OperationContext operationContext)
        {
            if (result == CacheAddResult.Success || result == CacheAddResult.SuccessNearEviction)
                Persist(PersistenceOperationsUtil.CreateAddCacheEntryOperation(key as string), operationContext);
        }

        private void PersistInsert(object key, CacheInsResult result, OperationContext operationContext)
        {
            if (result == CacheInsResult.Success || result == CacheInsResult.SuccessOverwrite || result == CacheInsResult.SuccessNearEviction)
                Persist(PersistenceOperationsUtil.CreateInsertCacheEntryOperation(key as string, result), operationContext);
        }

        private void PersistRemove(object key, CacheEntry removed, OperationContext operationContext)
        {
            if (removed != null)
                Persist(PersistenceOperationsUtil.CreateRemoveOperation(key as string), operationContext);
            // A data structure's stored items go with it.
            if (removed is DataTypes.DataTypeEntry dataTypeEntry)
                Persist(PersistenceOperationsUtil.CreateDataTypeRemoveOperation(key as string, dataTypeEntry), operationContext);
        }

        /// <summary>Whether this store's changes go to the persistence store; a replica's copy is persisted by the member whose partition it is.</summary>
        protected virtual bool PersistsChanges
        {
            get { return true; }
        }

        private void PersistClear()
        {
            if (PersistsChanges)
                _context.DataPersistenceStore?.ClearData();
        }
    }
}
