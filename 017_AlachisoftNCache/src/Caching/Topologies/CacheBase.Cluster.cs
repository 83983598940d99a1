using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// Calls the clustered topologies spread over their members. A layer over another cache hands
    /// them to the cache beneath; the cache that keeps the items answers them itself.
    /// </summary>
    public abstract partial class CacheBase
    {
        /// <summary>
        /// Stores messages of a topic in this layer's topic store, as one message at a time is;
        /// returns, by message id, the ones that could not be stored.
        /// </summary>
        public virtual IDictionary StoreMessage(string topic, IDictionary messages, OperationContext context)
        {
            Dictionary<string, Exception> failed = new Dictionary<string, Exception>();
            foreach (DictionaryEntry message in messages)
            {
                try
                {
                    StoreMessage(topic, (Message)message.Value, context);
                }
                catch (Exception e)
                {
                    failed[(string)message.Key] = e;
                }
            }
            return failed;
        }

        /// <summary>
        /// Assigns messages that wait for a subscriber. The topic store assigns each message as it
        /// is stored, so none waits where no cache beneath does.
        /// </summary>
        public virtual bool AssignPendingEventMessages(int numberOfMessages)
        {
            return InternalCache != null && InternalCache.AssignPendingEventMessages(numberOfMessages);
        }

        /// <summary>Acknowledges messages for the clients they went to.</summary>
        public virtual void PerformAutoAckOfEventMessages(TopicWiseAutoAckMessages bulkAutoAckEventMessages)
        {
            foreach (KeyValuePair<string, IDictionary<string, IList<string>>> client in bulkAutoAckEventMessages)
                AcknowledgeMessageReceipt(client.Key, client.Value, new OperationContext());
        }

        /// <summary>Reads an item with no lock and any version.</summary>
        public virtual CacheEntry Get(object key, OperationContext operationContext)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.MinValue;
            return Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, operationContext);
        }

        /// <summary>Inserts an item; a layer that tells no user calls from its own ignores <paramref name="isUserOperation"/>.</summary>
        public virtual CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, bool isUserOperation, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Insert(key, cacheEntry, notify, lockId, version, accessType, operationContext);
        }

        /// <summary>Told of a client that connected to the cache; a layer over another tells the cache beneath.</summary>
        public virtual void ClientConnected(string client, bool isInproc, ClientInfo clientInfo)
        {
            InternalCache?.ClientConnected(client, isInproc, clientInfo);
        }

        public virtual void ClientDisconnected(string client, bool isInproc)
        {
            InternalCache?.ClientDisconnected(client, isInproc);
        }

        /// <summary>Stops the cache's background work before it is disposed.</summary>
        internal virtual void StopServices()
        {
            InternalCache?.StopServices();
        }

        internal virtual bool IsPersistenceEnabled
        {
            get { return _context.DataPersistenceStore != null && _context.DataPersistenceStore.IsPersistenceEnabled; }
        }

        /// <summary>Whether this node writes the cache's data to the persistence store; a cache on one node does.</summary>
        internal virtual bool IsResponsibleForDataPersistence
        {
            get { return IsPersistenceEnabled; }
        }

        public virtual void LoadDataFromPersistenceStore()
        {
            LoadPersistedBucketsData(GetFunctionalBuckets());
        }

        /// <summary>Told when the cache may hold more than before.</summary>
        internal virtual void OnCacheSizeIncreased()
        {
            InternalCache?.OnCacheSizeIncreased();
        }

        /// <summary>The classes and attributes the cache indexes for queries; null when it indexes none.</summary>
        public virtual TypeInfoMap TypeInfoMap
        {
            get { return InternalCache?.TypeInfoMap; }
        }

        /// <summary>Writes data type changes to the data source behind the cache.</summary>
        internal virtual void WriteBehindForDataTypes(DSWriteToDataTypeOperation[] dsOperations, OperationContext context)
        {
            IndexedCache.WriteBehindForDataTypes(dsOperations, context);
        }

        public virtual ClusteredList<ReaderResultSet> ExecuteReader(string query, IDictionary values, bool getData, int chunkSize, bool isInproc, OperationContext operationContext)
        {
            return IndexedCache.ExecuteReader(query, values, getData, chunkSize, isInproc, operationContext);
        }

        public virtual List<ReaderResultSet> ExecuteReaderCQ(string query, IDictionary values, bool getData, int chunkSize, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters, bool isInproc)
        {
            return IndexedCache.ExecuteReaderCQ(query, values, getData, chunkSize, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters, isInproc);
        }

        public virtual HashVector GetGroupData(string group, string subGroup, OperationContext operationContext)
        {
            return IndexedCache.GetGroupData(group, subGroup, operationContext);
        }

        public virtual ArrayList GetGroupKeys(string group, string subGroup, OperationContext operationContext)
        {
            return IndexedCache.GetGroupKeys(group, subGroup, operationContext);
        }

        internal virtual ICollection GetTagKeys(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            return IndexedCache.GetTagKeys(tags, comparisonType, operationContext);
        }

        public virtual HashVector GetTagData(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            return IndexedCache.GetTagData(tags, comparisonType, operationContext);
        }

        public virtual Hashtable Remove(string[] tags, TagComparisonType comparisonType, bool notify, OperationContext operationContext)
        {
            return IndexedCache.Remove(tags, comparisonType, notify, operationContext);
        }

        public virtual Hashtable Remove(string group, string subGroup, bool notify, OperationContext operationContext)
        {
            return IndexedCache.Remove(group, subGroup, notify, operationContext);
        }

        public virtual QueryResultSet Search(string query, IDictionary values, OperationContext operationContext)
        {
            return IndexedCache.Search(query, values, operationContext);
        }

        public virtual QueryResultSet SearchCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            return IndexedCache.SearchCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        public virtual DeleteQueryResultSet DeleteQuery(string query, IDictionary values, bool notify, bool isUserOperation, ItemRemoveReason ir, OperationContext operationContext)
        {
            return IndexedCache.DeleteQuery(query, values, notify, isUserOperation, ir, operationContext);
        }

        public virtual QueryResultSet SearchEntries(string query, IDictionary values, OperationContext operationContext)
        {
            return IndexedCache.SearchEntries(query, values, operationContext);
        }

        public virtual QueryResultSet SearchEntriesCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            return IndexedCache.SearchEntriesCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        /// <summary>
        /// The cache beneath, which answers queries, groups, tags and data-source writes. The store
        /// that keeps the items has no query, group or tag indexes and no data-source writer, so
        /// these calls fail there.
        /// </summary>
        private CacheBase IndexedCache
        {
            get
            {
                if (InternalCache == null)
                    throw new OperationFailedException("Cache '" + Name + "' keeps no query, group or tag indexes and writes to no data source.");
                return InternalCache;
            }
        }
    }
}
