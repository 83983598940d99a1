using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Maintenance;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Net;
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

        /// <summary>The group's items in this member's own store.</summary>
        protected virtual Hashtable Local_RemoveGroup(string group, string subGroup, bool notify, OperationContext operationContext)
        {
            return IndexedCache.Remove(group, subGroup, notify, operationContext);
        }

        protected virtual Hashtable Local_RemoveTag(string[] tags, TagComparisonType tagComparisonType, bool notify, OperationContext operationContext)
        {
            return IndexedCache.Remove(tags, tagComparisonType, notify, operationContext);
        }

        protected virtual ArrayList Local_GetGroupKeys(string group, string subGroup, OperationContext operationContext)
        {
            return IndexedCache.GetGroupKeys(group, subGroup, operationContext);
        }

        protected virtual HashVector Local_GetGroupData(string group, string subGroup, OperationContext operationContext)
        {
            return IndexedCache.GetGroupData(group, subGroup, operationContext);
        }

        protected virtual ICollection Local_GetTagKeys(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            return IndexedCache.GetTagKeys(tags, comparisonType, operationContext);
        }

        protected virtual QueryResultSet Local_SearchCQ(string cmdText, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            return IndexedCache.SearchCQ(cmdText, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        protected virtual QueryResultSet Local_SearchEntriesCQ(string cmdText, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            return IndexedCache.SearchEntriesCQ(cmdText, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        /// <summary>Whether the key is in the cache; the group decides where a key lives only where items are spread over members.</summary>
        public virtual bool Contains(object key, string group, OperationContext operationContext)
        {
            return Contains(key, operationContext);
        }

        /// <summary>Adds an expiration hint to the key, in the group's partition where items are spread over members.</summary>
        public virtual bool Add(object key, string group, ExpirationHint eh, OperationContext operationContext)
        {
            return Add(key, eh, operationContext);
        }

        /// <summary>Whether the members move buckets among them now; a cache kept by one member moves none.</summary>
        public virtual bool IsInStateTransfer()
        {
            return false;
        }

        public virtual bool IsClusterInStateTransfer()
        {
            return IsInStateTransfer();
        }

        internal virtual bool IsClusterUnderStateTransfer()
        {
            return IsClusterInStateTransfer();
        }

        /// <summary>Starts moving buckets to or from this member; a cache kept by one member has none to move.</summary>
        protected virtual void StartStateTransfer(bool isBalanceDataLoad)
        {
        }

        /// <summary>Spreads the items evenly over the members; a cache kept by one member is even already.</summary>
        public virtual void BalanceDataLoad()
        {
        }

        /// <summary>Asks the other members for their status, as a member that joins does; a cache kept by one member has none to ask.</summary>
        internal virtual bool DetermineClusterStatus()
        {
            return false;
        }

        /// <summary>Refreshes the members' statistics this cache shows; a cache kept by one member reads its own as it goes.</summary>
        protected virtual void UpdateCacheStatistics()
        {
        }

        /// <summary>Folds the members' statistics into the cache's; a cache kept by one member has only its own.</summary>
        public virtual CacheStatistics CombineClusterStatistics(ClusterCacheStatistics s)
        {
            return s;
        }

        /// <summary>Whether a client that saw the members' view <paramref name="clientLastViewId"/> sees the current one; one member has a single view.</summary>
        protected virtual bool VerifyClientViewId(long clientLastViewId)
        {
            return true;
        }

        /// <summary>Whether the other members can be reached; a cache with no other members reaches all.</summary>
        public virtual bool VerifyClusterConnectivity(IList otherMembers)
        {
            return otherMembers == null || otherMembers.Count == 0;
        }

        /// <summary>Whether an operation may run while members are in maintenance; no member of a one-member cache is.</summary>
        public virtual bool IsOperationAllowed(object key, AllowedOperationType opType)
        {
            return true;
        }

        public virtual bool IsOperationAllowed(IList keys, AllowedOperationType opType, OperationContext operationContext)
        {
            return true;
        }

        public virtual bool IsOperationAllowed(AllowedOperationType opType, OperationContext operationContext)
        {
            return true;
        }

        /// <summary>Stops the replicator that copies this member's changes to its replica; a cache with no replica has none.</summary>
        public virtual void WindUpReplicatorTask()
        {
        }

        /// <summary>Waits, at most <paramref name="interval"/> ms, for the replicator to empty its queue; a cache with no replica has none.</summary>
        public virtual void WaitForReplicatorTask(long interval)
        {
        }

        /// <summary>The size the cache was configured with.</summary>
        internal virtual long ConfiguredCacheSize
        {
            get { return InternalCache != null ? InternalCache.ConfiguredCacheSize : MaxSize; }
        }

        /// <summary>Told that the member at <paramref name="address"/> left maintenance.</summary>
        public virtual void OnExitMaintenanceMode(Address address)
        {
        }

        /// <summary>The members that take part in a running state transfer; none do where no buckets move.</summary>
        protected virtual ArrayList GetDestInStateTransfer()
        {
            return new ArrayList();
        }

        /// <summary>Starts logging the changes made to buckets while they move; a cache kept by one member moves none.</summary>
        internal virtual void StartLogging(ArrayList bucketIds)
        {
        }

        /// <summary>
        /// Starts logging the changes made to a bucket of the store while it moves. The store keeps
        /// no log: the corresponder that sends the bucket finds the keys changed since they went out.
        /// </summary>
        internal virtual void StartLogging(int bucketId)
        {
        }

        /// <summary>Drops the log of a moved bucket; see <see cref="StartLogging(int)"/>.</summary>
        internal virtual void RemoveFromLogTbl(int bucketId)
        {
        }

        /// <summary>While set, the store takes items beyond its size (state is being brought over).</summary>
        public bool VirtualUnlimitedSpace { get; set; }

        /// <summary>Removes the items of every bucket not in <paramref name="myOwnedBuckets"/>; a cache not kept by buckets has none.</summary>
        public virtual void RemoveExtraBuckets(List<int> myOwnedBuckets)
        {
        }

        /// <summary>The entries of the keys, by key, as a read of each key in the group is (see <see cref="GetGroup(object, string, string, ref ulong, ref object, ref DateTime, LockExpiration, LockAccessType, OperationContext)"/>).</summary>
        public virtual Hashtable GetGroup(object[] keys, string group, string subGroup, OperationContext operationContext)
        {
            IDictionary entries = Get(keys, operationContext);
            return entries == null ? null : new Hashtable(entries);
        }

        /// <summary>The values of the named properties of the key's entry; null when the key is absent.</summary>
        public virtual Hashtable GetEntryAttributeValues(object key, List<string> attributeNames, OperationContext operationContext)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.Now;
            CacheEntry entry = Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, operationContext);
            if (entry == null) return null;
            Hashtable values = new Hashtable();
            foreach (string name in attributeNames)
                values[name] = typeof(CacheEntry).GetProperty(name)?.GetValue(entry);
            return values;
        }

        /// <summary>Resumes replication once the members have left maintenance; a cache with no replica has none to resume.</summary>
        internal virtual void StartReplicationAfterMaintenance()
        {
        }

        /// <summary>Takes this member out of maintenance; a cache kept by one member is never in it.</summary>
        internal virtual void ExitMaintenance(bool notify)
        {
        }

        /// <summary>Frees what a member in maintenance holds when its process is killed.</summary>
        public virtual void RealeaseMaitnainceResourcesOnKill()
        {
        }

        /// <summary>Copies the refresh of an item's expiration indices to the replica; a cache with no replica has none to copy to.</summary>
        protected virtual void UpdateIndices(object key, bool async, OperationContext operationContext)
        {
        }

        /// <summary>Refreshes the expiration indices of the item (or items, given an array) after a read.</summary>
        public virtual void UpdateIndices(object key, OperationContext operationContext)
        {
            InternalCache?.UpdateIndices(key, operationContext);
        }

        /// <summary>Copies the removal of write-behind tasks to the replica; a cache with no replica has none to copy to.</summary>
        protected virtual void DequeueWriteBehindTask(string[] taskId, string providerName, OperationContext operationContext)
        {
        }

        protected virtual void EnqueueWriteBehindOperation(ArrayList operations)
        {
        }

        /// <summary>Removes the keys at once, as a dependency on another cache asks.</summary>
        public virtual object RemoveSync(object[] keys, ItemRemoveReason reason, bool notify, OperationContext operationContext)
        {
            return Remove(keys, reason, notify, operationContext);
        }

        /// <summary>The members and their replicas as clients see them; a cache not spread over members has none.</summary>
        public virtual CacheNode[] GetMirrorMap()
        {
            return null;
        }

        public virtual void InstallMirrorMap(CacheNode[] nodes)
        {
        }

        /// <summary>The maps of buckets to members; a cache not spread over members has none.</summary>
        public virtual DistributionMaps GetDistributionMaps(DistributionInfoData distInfo)
        {
            return null;
        }

        protected virtual DistributionMaps GetMaps(DistributionInfoData info)
        {
            return GetDistributionMaps(info);
        }

        public virtual void InstallHashMap(DistributionMaps distributionMaps, ArrayList leftMbrs)
        {
        }

        public virtual NewHashmap GetOwnerHashMapTable(out int bucketSize)
        {
            bucketSize = 0;
            return null;
        }

        /// <summary>The bucket map installed on this member.</summary>
        public virtual ArrayList HashMap { get; set; }

        /// <summary>The buckets each member owns.</summary>
        public virtual Hashtable BucketsOwnershipMap { get; set; }

        /// <summary>Removes a bucket's items from the members that keep it.</summary>
        public virtual void EmptyBucket(int bucketId)
        {
            InternalCache?.EmptyBucket(bucketId);
        }

        /// <summary>Whether the replica serves the key's bucket; a cache with no replica has none that does.</summary>
        internal virtual bool IsBucketFunctionalOnReplica(string key)
        {
            return false;
        }

        /// <summary>Takes a member out of service for maintenance; a cache kept by one member has no other to serve meanwhile.</summary>
        internal virtual void MarkForMaintenance(MaintenanceInfo info)
        {
        }

        /// <summary>Registers or unregisters, on this cache, a client's callbacks of a data type that another member sent here.</summary>
        public virtual void handleCollectionNotificationRegistration(CollectionNotificationRegistrationOperation operand)
        {
            if (operand.RegType == CollectionNotificationRegistrationOperation.RegistrationType.Register)
                RegisterCollectionNotification(operand.CollectionName, operand.AddCallback, operand.UpdateCallback, operand.RemoveCallback, operand.OperationContext);
            else
                UnregisterCollectionNotification(operand.CollectionName, operand.AddCallback, operand.UpdateCallback, operand.RemoveCallback, operand.OperationContext);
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
