using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Spreads the buckets of a partitioned cache over its coordinators. A bucket is listed under
    /// the node that holds it (its temp address); while it waits for its data, its permanent
    /// address names the node the data comes from.
    /// </summary>
    public partial class DistributionManager : IDistributionManager
    {
        public const int DefaultTotalBuckets = 1000;

        protected ArrayList _installedHashMap;
        protected ArrayList _lastCreatedHashMap;
        protected Hashtable _bucketsOwnershipMap;
        protected Hashtable _POTeamBucketsOwnershipMap;
        protected Hashtable _bucketsStats = new Hashtable();
        protected ArrayList _existingMembers = new ArrayList();
        /// <summary>Buckets of a node that left for maintenance, by bucket id; they go back to it when it rejoins.</summary>
        protected Hashtable _orphanedBuckets;
        protected Address _leavingNode;
        protected int _autoBalancingThreshold;
        protected long _cacheSizePerNode;
        protected ILogger _ncacheLog;

        private readonly int _totalBuckets;
        private readonly ReaderWriterLock _sync = new ReaderWriterLock();
        private readonly ReaderWriterLockSlim _routingLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public DistributionManager(int autoBalancingThreshold, long cacheSizePerNode, int totalBuckets)
        {
            _autoBalancingThreshold = autoBalancingThreshold;
            _cacheSizePerNode = cacheSizePerNode;
            _totalBuckets = totalBuckets > 0 ? totalBuckets : DefaultTotalBuckets;
        }

        public DistributionManager(int autoBalancingThreshold, long cacheSizePerNode, DistributionMaps distributionMaps, ArrayList existingMembers,
            Hashtable bucketStats, ILogger logger, int totalBuckets = -1, bool isValidateBucket = true)
            : this(autoBalancingThreshold, cacheSizePerNode, totalBuckets)
        {
            _ncacheLog = logger;
            if (existingMembers != null) _existingMembers = existingMembers;
            if (bucketStats != null) _bucketsStats = bucketStats;
            if (distributionMaps != null && distributionMaps.Hashmap != null)
                _installedHashMap = distributionMaps.Hashmap.Clone() as ArrayList;
        }

        public ILogger NCacheLog
        {
            get { return _ncacheLog; }
            set { _ncacheLog = value; }
        }

        public int TotalBuckets => _totalBuckets;

        public Address LocalAddress { get; set; }

        public int MapVersion { get; set; }

        public ReaderWriterLock Sync => _sync;

        public ArrayList InstalledHashMap { get => _installedHashMap; set => _installedHashMap = value; }

        public Hashtable BucketsOwnershipMap { get => _bucketsOwnershipMap; set => _bucketsOwnershipMap = value; }

        public Hashtable BucketStats => _bucketsStats;

        protected void EnterRoutingWrite()
        {
            _routingLock.EnterWriteLock();
        }

        protected void ExitRoutingWrite()
        {
            _routingLock.ExitWriteLock();
        }

        /// <summary>The bucket of a key: a hash of its characters that every node computes alike.</summary>
        public int GetBucketId(string key)
        {
            uint hash = 2166136261;
            foreach (char c in key)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)(hash % (uint)_totalBuckets);
        }

        /// <summary>The node a key goes to: the holder of its bucket, or the node its data comes from while the bucket waits for it.</summary>
        public Address SelectNode(string key, string group)
        {
            _routingLock.EnterReadLock();
            try
            {
                if (_installedHashMap == null) return null;
                HashMapBucket bucket = _installedHashMap[GetBucketId(key)] as HashMapBucket;
                if (bucket == null) return null;
                return bucket.Status == BucketStatus.Functional ? bucket.TempAddress : bucket.PermanentAddress;
            }
            finally
            {
                _routingLock.ExitReadLock();
            }
        }

        /// <summary>Blocks while the key's bucket is neither functional nor waiting for its data.</summary>
        public virtual void Wait(object key, string group = null)
        {
            if (key != null && _installedHashMap != null)
            {
                HashMapBucket bucket = _installedHashMap[GetBucketId(key as string)] as HashMapBucket;
                bucket.StateTxfrLatch.WaitForAny(BucketStatus.Functional | BucketStatus.NeedTransfer);
            }
        }

        public virtual HashMapBucket GetBucketForWait(int bucket, Address owner)
        {
            Dictionary<int, HashMapBucket> buckets = _POTeamBucketsOwnershipMap?[owner] as Dictionary<int, HashMapBucket>;
            HashMapBucket b = null;
            buckets?.TryGetValue(bucket, out b);
            return b;
        }

        protected virtual Address GetReplica(PartNodeInfo node)
        {
            return null;
        }

        public virtual bool IsPreviousNode()
        {
            return false;
        }

        public virtual bool HasUndermaintenceReplica()
        {
            return false;
        }

        public virtual Address GetUndermaintenceReplica(Address server)
        {
            return null;
        }

        public virtual bool IsMyBackUpNodeUunderMaintaince(Address otherreplica)
        {
            return false;
        }

        /// <summary>The buckets a node holds or is to hold.</summary>
        public ArrayList GetBucketsList(Address ofNode)
        {
            return _bucketsOwnershipMap?[ofNode] as ArrayList;
        }

        public virtual bool VerifyTemporaryOwnership(int bucketId, Address temOwner)
        {
            HashMapBucket bucket = _installedHashMap?[bucketId] as HashMapBucket;
            return bucket != null && temOwner != null && temOwner.Equals(bucket.TempAddress);
        }

        public virtual bool VerifyPermanentOwnership(int bucketId, Address perOwner)
        {
            HashMapBucket bucket = _installedHashMap?[bucketId] as HashMapBucket;
            return bucket != null && perOwner != null && perOwner.Equals(bucket.PermanentAddress);
        }

        /// <summary>Whether the key's bucket, as the given node holds it, has its data.</summary>
        public bool IsBucketFunctional(Address owner, object key)
        {
            HashMapBucket bucket = GetBucketForWait(GetBucketId(key as string), owner);
            return bucket != null && bucket.Status == BucketStatus.Functional;
        }

        /// <summary>Ids of the buckets this node holds or is to hold.</summary>
        public List<int> GetBucketIdOwnedbyMe()
        {
            List<int> ids = new List<int>();
            ArrayList buckets = GetBucketsList(LocalAddress);
            if (buckets != null)
                foreach (HashMapBucket bucket in buckets) ids.Add(bucket.BucketId);
            return ids;
        }

        /// <summary>Ids of this node's buckets that have their data.</summary>
        public ArrayList GetMyFunctionalBucketIds()
        {
            ArrayList ids = new ArrayList();
            ArrayList buckets = GetBucketsList(LocalAddress);
            if (buckets != null)
                foreach (HashMapBucket bucket in buckets)
                    if (bucket.Status == BucketStatus.Functional) ids.Add(bucket.BucketId);
            return ids;
        }

        /// <summary>Whether any bucket of the installed map still waits for or receives its data.</summary>
        public bool InStateTransfer()
        {
            if (_installedHashMap == null) return false;
            foreach (HashMapBucket bucket in _installedHashMap)
                if (bucket.Status != BucketStatus.Functional) return true;
            return false;
        }

        /// <summary>
        /// On the coordinator: the buckets that still go to <paramref name="requestingNode"/> are put
        /// under transfer (LockAcquired); the others went to another node meanwhile (OwnerChanged).
        /// </summary>
        public Hashtable LockBuckets(ArrayList buckets, Address requestingNode)
        {
            ArrayList acquired = new ArrayList(), ownerChanged = new ArrayList();
            EnterRoutingWrite();
            try
            {
                foreach (int bucketId in buckets)
                {
                    HashMapBucket bucket = _installedHashMap?[bucketId] as HashMapBucket;
                    if (bucket != null && requestingNode.Equals(bucket.TempAddress))
                    {
                        SetBucketStatus(bucket, requestingNode, BucketStatus.UnderStateTxfr);
                        acquired.Add(bucketId);
                    }
                    else
                        ownerChanged.Add(bucketId);
                }
            }
            finally
            {
                ExitRoutingWrite();
            }
            Hashtable result = new Hashtable();
            result[BucketLockResult.LockAcquired] = acquired;
            result[BucketLockResult.OwnerChanged] = ownerChanged;
            return result;
        }

        /// <summary>The buckets move to <paramref name="owner"/> now: calls on their keys wait until they are released.</summary>
        public void ChangeBucketStatusToStateTransfer(ArrayList buckets, Address owner)
        {
            EnterRoutingWrite();
            try
            {
                foreach (int bucketId in buckets)
                {
                    HashMapBucket bucket = _installedHashMap?[bucketId] as HashMapBucket;
                    if (bucket != null && owner.Equals(bucket.TempAddress))
                        SetBucketStatus(bucket, owner, BucketStatus.UnderStateTxfr);
                }
            }
            finally
            {
                ExitRoutingWrite();
            }
        }

        /// <summary>The buckets' data is on <paramref name="owner"/> now: it holds them for good and serves them.</summary>
        public void ReleaseBuckets(ArrayList buckets, Address owner)
        {
            EnterRoutingWrite();
            try
            {
                foreach (int bucketId in buckets)
                {
                    HashMapBucket bucket = _installedHashMap?[bucketId] as HashMapBucket;
                    if (bucket == null || !owner.Equals(bucket.TempAddress)) continue;
                    bucket.PermanentAddress = owner;
                    SetBucketStatus(bucket, owner, BucketStatus.Functional);
                }
            }
            finally
            {
                ExitRoutingWrite();
            }
        }

        /// <summary>
        /// For clients: each bucket id mapped to the address clients reach the member that serves
        /// the bucket at (its renderer). Under maintenance a bucket of a member that is away is
        /// served by that member's replica.
        /// </summary>
        public Hashtable GetOwnerHashMapTable(Hashtable renderers, bool isMaintenance, out int bucketSize)
        {
            Hashtable table = new Hashtable();
            bucketSize = TotalBuckets;
            _routingLock.EnterReadLock();
            try
            {
                if (_installedHashMap == null) return table;
                foreach (HashMapBucket bucket in _installedHashMap)
                {
                    Address owner = bucket.Status == BucketStatus.Functional ? bucket.TempAddress : bucket.PermanentAddress;
                    if (isMaintenance) owner = GetUndermaintenceReplica(owner) ?? owner;
                    Address renderer = owner == null ? null : renderers?[owner] as Address;
                    if (renderer != null) table[bucket.BucketId] = renderer;
                }
            }
            finally
            {
                _routingLock.ExitReadLock();
            }
            return table;
        }

        public Hashtable GetOwnerHashMapTable(Hashtable renderers, bool isMaintenance)
        {
            int bucketSize;
            return GetOwnerHashMapTable(renderers, isMaintenance, out bucketSize);
        }

        /// <summary>The members that hold the data of some bucket now; with no map installed, <paramref name="nodes"/>.</summary>
        public ArrayList GetPermanentAddress(ArrayList nodes)
        {
            if (_installedHashMap == null) return nodes;
            ArrayList owners = new ArrayList();
            foreach (HashMapBucket bucket in _installedHashMap)
                if (bucket.PermanentAddress != null && !owners.Contains(bucket.PermanentAddress)) owners.Add(bucket.PermanentAddress);
            return owners;
        }

        /// <summary>Takes the item counts and sizes a member reports for its buckets (bucket id to BucketStatistics).</summary>
        public void UpdateBucketStats(Hashtable localBuckets, Address owner)
        {
            if (localBuckets == null) return;
            lock (_bucketsStats.SyncRoot)
            {
                foreach (DictionaryEntry bucket in localBuckets)
                    _bucketsStats[bucket.Key] = bucket.Value;
            }
        }

        /// <summary>A replica holds its copies of the buckets now: its own entries are permanent there and serve.</summary>
        public void ReleaseReplicaBuckets(ArrayList bucketIds, Address replica)
        {
            EnterRoutingWrite();
            try
            {
                ArrayList owned = _bucketsOwnershipMap?[replica] as ArrayList;
                if (owned == null) return;
                foreach (HashMapBucket bucket in owned)
                {
                    if (!bucketIds.Contains(bucket.BucketId)) continue;
                    bucket.PermanentAddress = replica;
                    bucket.Status = BucketStatus.Functional;
                }
            }
            finally
            {
                ExitRoutingWrite();
            }
        }

        /// <summary>Sets the status on the installed bucket and on the owner's own copy of it, whose latch callers wait on.</summary>
        private void SetBucketStatus(HashMapBucket bucket, Address owner, byte status)
        {
            bucket.Status = status;
            ArrayList owned = _bucketsOwnershipMap?[owner] as ArrayList;
            int index = owned == null ? -1 : owned.IndexOf(bucket);
            if (index == -1) return;
            HashMapBucket ownedBucket = (HashMapBucket)owned[index];
            if (status == BucketStatus.Functional) ownedBucket.PermanentAddress = owner;
            ownedBucket.Status = status;
        }

        /// <summary>Installs a distribution computed by the coordinator (each member drops a member that leaves as it leaves: one back on its address since is kept).</summary>
        public void InstallHashMap(DistributionMaps distributionMaps, ArrayList leftMbrs)
        {
            _routingLock.EnterWriteLock();
            try
            {
                if (distributionMaps == null || distributionMaps.Hashmap == null) return;
                _installedHashMap = distributionMaps.Hashmap.Clone() as ArrayList;
                _lastCreatedHashMap = _installedHashMap.Clone() as ArrayList;
                _bucketsOwnershipMap = distributionMaps.BucketsOwnershipMap;
                _POTeamBucketsOwnershipMap = POTeamConvertOwnershitMap(_bucketsOwnershipMap);
            }
            finally
            {
                _routingLock.ExitWriteLock();
            }
        }

        /// <summary>The first node gets every bucket; then a joining node takes its share and a leaving node's buckets are spread.</summary>
        public virtual DistributionMaps GetMaps(DistributionInfoData distInfoData)
        {
            EnterRoutingWrite();
            try
            {
                if (_installedHashMap == null)
                {
                    _lastCreatedHashMap = new ArrayList(TotalBuckets);
                    for (int i = 0; i < TotalBuckets; i++)
                        _lastCreatedHashMap.Add(new HashMapBucket(distInfoData.AffectedNode.NodeAddress, i, BucketStatus.Functional));
                    if (!_existingMembers.Contains(distInfoData.AffectedNode.NodeAddress)) _existingMembers.Add(distInfoData.AffectedNode.NodeAddress);
                    _bucketsOwnershipMap = GetBucketsOwnershipMap(_lastCreatedHashMap);
                    return new DistributionMaps(_lastCreatedHashMap, _bucketsOwnershipMap);
                }
                if (_lastCreatedHashMap == null) _lastCreatedHashMap = _installedHashMap.Clone() as ArrayList;
                switch (distInfoData.ClustActivity)
                {
                    case ClusterActivity.Start: return GetMapsOnNodeJoining(distInfoData);
                    case ClusterActivity.Stop:
                        _existingMembers.Remove(distInfoData.AffectedNode.NodeAddress);
                        return GetMapsOnNodeLeaving(distInfoData);
                }
                return null;
            }
            finally
            {
                ExitRoutingWrite();
            }
        }

        /// <summary>The joining node takes an even share, one bucket at a time from the node that holds the most.</summary>
        protected DistributionMaps GetMapsOnNodeJoining(DistributionInfoData distInfoData)
        {
            Address newMember = distInfoData.AffectedNode.NodeAddress;
            if (!_existingMembers.Contains(newMember)) _existingMembers.Add(newMember);

            ArrayList hashMap = CloneBuckets(_lastCreatedHashMap);
            Dictionary<Address, List<HashMapBucket>> held = GroupByHolder(hashMap);
            if (!held.ContainsKey(newMember)) held[newMember] = new List<HashMapBucket>();
            int share = TotalBuckets / _existingMembers.Count;

            while (held[newMember].Count < share)
            {
                List<HashMapBucket> donor = null;
                foreach (KeyValuePair<Address, List<HashMapBucket>> pair in held)
                {
                    if (!pair.Key.Equals(newMember) && (donor == null || pair.Value.Count > donor.Count)) donor = pair.Value;
                }
                if (donor == null || donor.Count <= share) break;

                HashMapBucket bucket = donor[donor.Count - 1];
                donor.RemoveAt(donor.Count - 1);
                if (bucket.Status == BucketStatus.Functional) bucket.PermanentAddress = bucket.TempAddress;
                bucket.TempAddress = newMember;
                bucket.Status = BucketStatus.NeedTransfer;
                held[newMember].Add(bucket);
            }

            _lastCreatedHashMap = hashMap;
            return new DistributionMaps(hashMap, GetBucketsOwnershipMap(hashMap));
        }

        /// <summary>A node back from maintenance gets back the buckets it held; without those it joins as any node does.</summary>
        protected DistributionMaps GetMapsOnNodeReJoining(DistributionInfoData distInfoData)
        {
            if (_orphanedBuckets == null || _orphanedBuckets.Count == 0) return GetMapsOnNodeJoining(distInfoData);

            Address member = distInfoData.AffectedNode.NodeAddress;
            if (!_existingMembers.Contains(member)) _existingMembers.Add(member);
            ArrayList hashMap = CloneBuckets(_lastCreatedHashMap);
            foreach (HashMapBucket bucket in hashMap)
            {
                if (_orphanedBuckets.ContainsKey(bucket.BucketId) && !member.Equals(bucket.TempAddress))
                {
                    if (bucket.Status == BucketStatus.Functional) bucket.PermanentAddress = bucket.TempAddress;
                    bucket.TempAddress = member;
                    bucket.Status = BucketStatus.NeedTransfer;
                }
            }
            _lastCreatedHashMap = hashMap;
            return new DistributionMaps(hashMap, GetBucketsOwnershipMap(hashMap));
        }

        /// <summary>
        /// The leaving node's buckets go, one at a time, to the remaining node that holds the
        /// fewest; a move whose source was the leaving node ends where it is. Null when no node remains.
        /// </summary>
        protected DistributionMaps GetMapsOnNodeLeaving(DistributionInfoData distInfoData)
        {
            Address leaving = distInfoData.AffectedNode.NodeAddress;
            if (_existingMembers.Count == 0) return null;

            ArrayList hashMap = CloneBuckets(_lastCreatedHashMap);
            Dictionary<Address, List<HashMapBucket>> held = GroupByHolder(hashMap);
            foreach (Address member in _existingMembers)
                if (!held.ContainsKey(member)) held[member] = new List<HashMapBucket>();

            if (distInfoData.IsUnderMaintenance)
            {
                _leavingNode = leaving;
                _orphanedBuckets = new Hashtable();
            }

            List<HashMapBucket> orphans = held.TryGetValue(leaving, out List<HashMapBucket> list) ? list : new List<HashMapBucket>();
            held.Remove(leaving);
            foreach (HashMapBucket bucket in orphans)
            {
                if (_orphanedBuckets != null && distInfoData.IsUnderMaintenance) _orphanedBuckets[bucket.BucketId] = bucket.Clone();
                List<HashMapBucket> receiver = null;
                foreach (List<HashMapBucket> candidate in held.Values)
                    if (receiver == null || candidate.Count < receiver.Count) receiver = candidate;
                Address newHolder = GetHolder(held, receiver);
                bucket.TempAddress = newHolder;
                bucket.PermanentAddress = newHolder;
                bucket.Status = BucketStatus.Functional;
                receiver.Add(bucket);
            }
            foreach (HashMapBucket bucket in hashMap)
            {
                if (leaving.Equals(bucket.PermanentAddress))
                {
                    bucket.PermanentAddress = bucket.TempAddress;
                    bucket.Status = BucketStatus.Functional;
                }
            }

            _lastCreatedHashMap = hashMap;
            return new DistributionMaps(hashMap, GetBucketsOwnershipMap(hashMap));
        }

        /// <summary>Each member's buckets, by the node that holds them; every member has a list.</summary>
        public virtual Hashtable GetBucketsOwnershipMap(ArrayList hashMap)
        {
            Hashtable map = new Hashtable();
            foreach (Address member in _existingMembers) map[member] = new ArrayList();
            if (hashMap == null) return map;
            foreach (HashMapBucket bucket in hashMap)
            {
                ArrayList buckets = map[bucket.TempAddress] as ArrayList;
                if (buckets == null) map[bucket.TempAddress] = buckets = new ArrayList();
                buckets.Add(bucket);
            }
            return map;
        }

        /// <summary>The ownership map indexed by bucket id, for the look-ups of waiters.</summary>
        protected Hashtable POTeamConvertOwnershitMap(Hashtable ownershipMap)
        {
            Hashtable map = new Hashtable();
            if (ownershipMap == null) return map;
            foreach (DictionaryEntry entry in ownershipMap)
            {
                Dictionary<int, HashMapBucket> buckets = new Dictionary<int, HashMapBucket>();
                foreach (HashMapBucket bucket in (ArrayList)entry.Value) buckets[bucket.BucketId] = bucket;
                map[entry.Key] = buckets;
            }
            return map;
        }

        internal virtual void OnMemberJoined(Address mbr, NodeIdentity identity)
        {
            if (!_existingMembers.Contains(mbr)) _existingMembers.Add(mbr);
        }

        internal virtual void OnMemberLeft(Address mbr, NodeIdentity identity)
        {
            _existingMembers.Remove(mbr);
        }

        internal virtual void ExitMaintenceMode()
        {
            _orphanedBuckets = null;
            _leavingNode = null;
        }

        public virtual DistributionInfo GetDistributionInfo()
        {
            return new DistributionInfo
            {
                DistributionMaps = new DistributionMaps(InstalledHashMap, BucketsOwnershipMap),
                BucketsStats = BucketStats,
                MapVersion = MapVersion,
                TotalBuckets = TotalBuckets
            };
        }

        private static ArrayList CloneBuckets(ArrayList hashMap)
        {
            ArrayList clone = new ArrayList(hashMap.Count);
            foreach (HashMapBucket bucket in hashMap) clone.Add(bucket.Clone());
            return clone;
        }

        private static Dictionary<Address, List<HashMapBucket>> GroupByHolder(ArrayList hashMap)
        {
            Dictionary<Address, List<HashMapBucket>> held = new Dictionary<Address, List<HashMapBucket>>();
            foreach (HashMapBucket bucket in hashMap)
            {
                if (!held.TryGetValue(bucket.TempAddress, out List<HashMapBucket> buckets)) held[bucket.TempAddress] = buckets = new List<HashMapBucket>();
                buckets.Add(bucket);
            }
            return held;
        }

        private static Address GetHolder(Dictionary<Address, List<HashMapBucket>> held, List<HashMapBucket> buckets)
        {
            foreach (KeyValuePair<Address, List<HashMapBucket>> pair in held)
                if (ReferenceEquals(pair.Value, buckets)) return pair.Key;
            return null;
        }
    }
}
