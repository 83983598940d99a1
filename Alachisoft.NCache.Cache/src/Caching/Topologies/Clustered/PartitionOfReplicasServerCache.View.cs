using System.Collections;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Common.Locking;
using System.Threading;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The views of the cluster: this member joins with itself as its first member; each time a
    /// member joins or leaves, the coordinator makes the bucket maps for the new view and every
    /// member installs them, points its replicator at its partition's replica and fetches the
    /// buckets the maps give it.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache
    {
        private readonly object _viewMutex = new object();

        /// <summary>The views the coordinator made and has not sent yet.</summary>
        private readonly System.Collections.Queue _views = new System.Collections.Queue();

        /// <summary>Views of leaves this member made while another coordinated, by the member that left, until a view of the leave is installed.</summary>
        private readonly System.Collections.Specialized.OrderedDictionary _uncoveredLeaves = new System.Collections.Specialized.OrderedDictionary();

        /// <summary>Set once this member counts itself, which the install of a view needs.</summary>
        private readonly ManualResetEventSlim _selfJoined = new ManualResetEventSlim();

        /// <summary>Members that joined and whose maps the coordinator has yet to make, in the order they joined.</summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<object[]> _joins = new System.Collections.Concurrent.ConcurrentQueue<object[]>();

        /// <summary>Set once this member has joined with its own maps: those of members that join while it joins follow.</summary>
        private readonly ManualResetEventSlim _joined = new ManualResetEventSlim();

        /// <summary>Set once a view that holds this member's partition and buckets is installed.</summary>
        private readonly ManualResetEventSlim _inView = new ManualResetEventSlim();

        /// <summary>Joins the cluster of the configured servers, then starts the replica this process keeps.</summary>
        internal void JoinCluster()
        {
            _cluster.ViewChanged += OnViewChanged;
            // Members met while joining are taken after this one counts itself (the first member's own maps excepted).
            Monitor.Enter(Cluster.MembershipMutex);
            _cluster.Join();
            // The first member makes the first maps before it counts itself, as the coordinator does for any other.
            bool first = Cluster.IsCoordinator;
            if (first)
            {
                Monitor.Exit(Cluster.MembershipMutex);
                _selfJoined.Set();
                InstallView(LocalAddress, _identity, true);
                _inView.Set();
            }
            lock (Cluster.MembershipMutex)
            {
                OnMemberJoined(LocalAddress, _identity);
                // Its own view came before it counted itself: it takes its buckets now (alone, it has nobody to wait for).
                if (first) lock (_releasedBuckets) OnViewInstalled();
            }
            if (!first) Monitor.Exit(Cluster.MembershipMutex);
            _selfJoined.Set();
            _joined.Set();
            if (_mirrorCache != null)
            {
                // The replica joins once the maps hold this member, whose partition it names (so too when the members start together).
                _inView.Wait((int)Cluster.Timeout);
                _mirrorCache.JoinCluster();
            }
            _mirrorCacheLatch.SetStatusBit((byte)StateTransferStatus.HASMAP_INSTALL_COMPLETE, 0);
            StartClusterSplitManager();
        }

        /// <summary>
        /// On the coordinator: the maps of a member that leaves are made at once, while the cache
        /// still knows the member; those of one that joins, after the cache has taken it. The maps
        /// go out in order, a join's off the thread that reports the member (replies arrive on it).
        /// </summary>
        private void OnViewChanged(Address address, NodeIdentity identity, bool joined)
        {
            // A replica heard after the view that names it was installed here: it is filed and replicated to now, as that install would have done (a partition kept replicating to the replica of another's).
            if (joined && identity.IsStartedAsMirror && !_isStartedAsMirror)
                lock (Cluster.MembershipMutex)
                    if (DistributionMgr.GetBucketsList(address) != null && CurrentSubCluster != null)
                    {
                        FileReplicasByRing();
                        UpdateReplica(CurrentSubCluster.IsCoordinator);
                        if (otherReplica != null) StartAsyncReplicator();
                    }
            if (!Cluster.IsCoordinator)
            {
                // The coordinator may leave before its view of this leave is installed: a member that may coordinate next (no replica does) makes the view while it still knows the one that left.
                try
                {
                    if (!joined && !_isStartedAsMirror) lock (Cluster.MembershipMutex) if (DistributionMgr.GetBucketsList(address)?.Count > 0) lock (_uncoveredLeaves) _uncoveredLeaves[address] = MakeView(address, identity, false);
                }
                catch (System.Exception e)
                {
                    Context.NCacheLog.Error("PoRServer.OnViewChanged", e.ToString());
                }
                return;
            }
            if (joined)
            {
                _joins.Enqueue(new object[] { address, identity });
                ThreadPool.QueueUserWorkItem(_ => InstallJoinViews());
                return;
            }
            try
            {
                // Made once the views before it are installed here, as the maps are made from those this member installed, so the views of members
                // that leave together do not undo each other (a leave is reported on the thread of the connection that closed, which no reply comes on).
                lock (_viewMutex)
                {
                    // Leaves no view covered yet, as when the former coordinator left with them, go first.
                    lock (_uncoveredLeaves)
                    {
                        foreach (object[] left in _uncoveredLeaves.Values) lock (_views) _views.Enqueue(left);
                        _uncoveredLeaves.Clear();
                    }
                    SendViews();
                    object[] view = MakeView(address, identity, false);
                    lock (_views) _views.Enqueue(view);
                }
                // Installed before the member can come back (its join waits for this leave): the member back on the address never installs it.
                SendViews();
            }
            catch (System.Exception e)
            {
                Context.NCacheLog.Error("PoRServer.OnViewChanged", e.ToString());
            }
        }

        private void InstallView(Address address, NodeIdentity identity, bool joined)
        {
            // As a leave's, the maps are made once the views before them (a leave's too) are installed here.
            lock (_viewMutex)
            {
                SendViews();
                AddView(address, identity, joined);
            }
            SendViews();
        }

        /// <summary>The maps of the members that joined, in the order they joined, after this member's own.</summary>
        private void InstallJoinViews()
        {
            _joined.Wait();
            // Each view is installed (here too) before the next is made from this member's maps, which the install resets.
            lock (_joins)
            {
                while (_joins.TryDequeue(out object[] join)) InstallView((Address)join[0], (NodeIdentity)join[1], true);
            }
        }

        private void AddView(Address address, NodeIdentity identity, bool joined)
        {
            try
            {
                object[] view = MakeView(address, identity, joined);
                lock (_views) _views.Enqueue(view);
            }
            catch (System.Exception e)
            {
                Context.NCacheLog.Error("PoRServer.InstallView", e.ToString());
            }
        }

        /// <summary>{ bucket maps, ids of the mirror ring, members that left } after the member joined or left.</summary>
        private object[] MakeView(Address address, NodeIdentity identity, bool joined)
        {
            lock (Cluster.MembershipMutex)
            {
                DistributionInfoData info = new DistributionInfoData(joined ? ClusterActivity.Start : ClusterActivity.Stop, new PartNodeInfo(address, identity.SubGroupName, !identity.IsStartedAsMirror));
                DistributionMaps maps = GetDistributionMaps(info);
                ArrayList ring = new ArrayList();
                foreach (CacheNode node in GetMirrorMap()) ring.Add(node.NodeId);
                object[] view = new object[] { maps, ring.ToArray(typeof(string)), joined ? new ArrayList() : new ArrayList { address } };
                // A copy: the next maps are made from the same buckets, and this member installs its own view without a copy.
                return (object[])CompactBinaryFormatter.FromByteBuffer(CompactBinaryFormatter.ToByteBuffer(view, null), null);
            }
        }

        /// <summary>Every member installs the views made so far, in the order they were made.</summary>
        private void SendViews()
        {
            lock (_viewMutex)
            {
                while (true)
                {
                    object[] view;
                    lock (_views)
                    {
                        if (_views.Count == 0) return;
                        view = (object[])_views.Dequeue();
                    }
                    try
                    {
                        Function func = new Function((byte)OpCodes.InstallView, view);
                        ClusterHelper.ValidateResponses(Cluster.Multicast(Cluster.Members, func, GroupRequest.GET_ALL, false), null, Name, false);
                    }
                    catch (System.Exception e)
                    {
                        Context.NCacheLog.Error("PoRServer.SendViews", e.ToString());
                    }
                }
            }
        }

        protected override void HandleInstallView(object[] view)
        {
            try
            {
                _selfJoined.Wait((int)Cluster.Timeout);
                lock (Cluster.MembershipMutex)
                lock (_releasedBuckets)
                {
                    lock (_uncoveredLeaves) foreach (Address left in (ArrayList)view[2]) _uncoveredLeaves.Remove(left);
                    KeepReleasedBuckets((DistributionMaps)view[0], (ArrayList)view[2]);
                    base.HandleInstallView(view);
                }
            }
            catch (System.Exception e)
            {
                Context.NCacheLog.Error("PoRServer.HandleInstallView", LocalAddress + ": " + e);
                throw;
            }
        }

        /// <summary>
        /// A view made before a bucket was released to its new holder can arrive after the release:
        /// the bucket stays with its data there instead of being fetched again. A release is
        /// forgotten once a view shows it, or gives the bucket to another member. A view that shows
        /// the bucket on its way to another from a member other than the one it was released to has it
        /// taken from that one, which has its data. Called under the lock of the releases, so none comes between this and the install.
        /// </summary>
        private void KeepReleasedBuckets(DistributionMaps maps, ArrayList left)
        {
            if (maps == null || maps.Hashmap == null) return;
            ArrayList buckets = new ArrayList(maps.Hashmap);
            if (maps.BucketsOwnershipMap != null)
                foreach (ArrayList owned in maps.BucketsOwnershipMap.Values) if (owned != null) buckets.AddRange(owned);
            // Made before the release (or where the release came after the bucket moved on), a view shows the bucket on its way from another member than the one it went to (unless that one has left since).
            bool MadeBefore(Address holder, HashMapBucket bucket) => !holder.Equals(bucket.PermanentAddress) && !Equals(bucket.TempAddress, bucket.PermanentAddress) && !left.Contains(holder);
            foreach (HashMapBucket bucket in maps.Hashmap)
            {
                Address holder = _releasedBuckets[bucket.BucketId] as Address;
                if (holder != null && !MadeBefore(holder, bucket) && (!holder.Equals(bucket.TempAddress) || holder.Equals(bucket.PermanentAddress) && bucket.Status == BucketStatus.Functional))
                    _releasedBuckets.Remove(bucket.BucketId);
            }
            foreach (HashMapBucket bucket in buckets)
            {
                Address holder = _releasedBuckets[bucket.BucketId] as Address;
                if (holder == null) continue;
                if (holder.Equals(bucket.TempAddress))
                {
                    bucket.PermanentAddress = holder;
                    bucket.Status = BucketStatus.Functional;
                }
                else if (MadeBefore(holder, bucket)) bucket.PermanentAddress = holder;
            }
            // So is a replica's copy: a view made before it would have the replica copy the bucket again and,
            // if the holder left meanwhile, have the bucket's new holder start it empty instead of taking the copy.
            foreach (int bucketId in new ArrayList(_copiedBuckets.Keys))
            {
                Address replica = (Address)_copiedBuckets[bucketId];
                ArrayList owned = maps.BucketsOwnershipMap?[replica] as ArrayList;
                int index = owned == null ? -1 : owned.IndexOf(new HashMapBucket(null, bucketId));
                HashMapBucket bucket = index == -1 ? null : (HashMapBucket)owned[index];
                if (bucket == null || !replica.Equals(bucket.TempAddress) || bucket.Status == BucketStatus.Functional)
                    _copiedBuckets.Remove(bucketId);
                else
                {
                    bucket.PermanentAddress = replica;
                    bucket.Status = BucketStatus.Functional;
                }
            }
        }

        /// <summary>
        /// This member's partition as the installed ring names it; the partition's coordinator
        /// replicates to the partition's other member; then the buckets are fetched.
        /// </summary>
        protected override void OnViewInstalled()
        {
            Common.Mirroring.GroupInfo gi = ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.GetGroupInfo(Cluster.localIp);
            if (gi != null)
                _subgroupid = _isStartedAsMirror ? gi.MirrorGroup : gi.NodeGroup;
            FileReplicasByRing();
            // A view made before this member joined has no partition or buckets for it yet; the view of its own join has.
            if (CurrentSubCluster == null || DistributionMgr.GetBucketsList(LocalAddress) == null) return;
            _inView.Set();
            _groupCoords = Cluster.SubCoordinators;
            bool isSubCoordinator = CurrentSubCluster.IsCoordinator;
            UpdateReplica(isSubCoordinator);
            // A replica named is always served by a replicator, which stops when the replica leaves.
            if (otherReplica != null) StartAsyncReplicator();
            UpdateLocalBuckets();
            base.OnViewInstalled();
        }

        /// <summary>
        /// Files each replica under the partition the installed ring gives it, as the maps do: after
        /// a leave, a replica keeps the partition of the server now before its own, not the one it joined for.
        /// </summary>
        private void FileReplicasByRing()
        {
            Mirroring.MirrorManager mirrors = ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr;
            lock (SubGroups.SyncRoot)
            {
                foreach (SubCluster group in new ArrayList(SubGroups.Values))
                {
                    foreach (Address member in group.Servers)
                    {
                        Common.Mirroring.GroupInfo ring = member.Equals(group.Coordinator) ? null : mirrors.GetGroupInfo(member.IpAddress.ToString());
                        // Alone in the ring, a server keeps no replica of its own partition.
                        if (ring == null || ring.MirrorGroup == group.Name || ring.MirrorGroup == ring.NodeGroup) continue;
                        if (group.OnMemberLeft(member)) SubGroups.Remove(group.Name);
                        SubCluster to = SubGroups[ring.MirrorGroup] as SubCluster;
                        if (to == null) SubGroups[ring.MirrorGroup] = to = new SubCluster(ring.MirrorGroup, Cluster.LocalAddress);
                        to.OnMemberJoined(member, true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the items this member's store changed to the partition's replica: an item still
        /// there goes as an insert, one gone as a remove, in the next batch of the replicator.
        /// </summary>
        protected override void Replicate()
        {
            HashedLocalCache store = _internalCache as HashedLocalCache;
            if (store == null) return;
            if (asyncReplicator == null || otherReplica == null)
            {
                // Changes made while the partition's replica joins wait for the replicator; alone, nothing is kept.
                if (CurrentSubCluster == null || CurrentSubCluster.Members.Count < 2) store.TakeChangedKeys();
                return;
            }
            object[] keys = store.TakeChangedKeys();
            foreach (object key in keys)
            {
                OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                // The replicator's read of a changed key is no client's fetch: neither hit nor miss.
                context.Add(OperationContextFieldName.InternalOperation, true);
                CacheEntry entry = store.Get(key, context);
                ReplicationOperation operation = entry != null
                    ? GetReplicationOperation((int)OpCodes.Insert, new object[] { key, entry, null, context }, 0, null, 0)
                    : GetReplicationOperation((int)OpCodes.Remove, new object[] { key, ItemRemoveReason.Removed, false, null, null, null, LockAccessType.IGNORE_LOCK, 0UL, null, context }, 0, null, 0);
                asyncReplicator.EnqueueOperation(key, operation);
            }
        }

        protected override void OnClusterMessageHandled()
        {
            Replicate();
        }

        /// <summary>The buckets this member takes stop coming: one its store no longer writes would be dropped at its holder.</summary>
        internal override void StopServices()
        {
            _stateTransferTask?.Stop();
            base.StopServices();
        }

        /// <summary>The replica this process keeps and the replicator stop with this member.</summary>
        public override void Dispose()
        {
            StopClusterSplitManager();
            // The members that take or copy buckets from this one have them before it leaves, as do those whose transfer has not begun yet; a bucket no member takes is not waited for.
            for (long waited = 0; waited < Cluster.Timeout && (_corresponders != null && _corresponders.Count > 0 || HasBucketsToHandOver()); waited += 100) Thread.Sleep(100);
            // What is queued for the replica goes before this member leaves.
            WindUpReplicatorTask();
            WaitForReplicatorTask(Cluster.Timeout);
            base.Dispose();
            _mirrorCache?.Dispose();
            lock (Cluster.MembershipMutex)
            {
                if (asyncReplicator != null) StopAsyncReplicator();
                otherReplica = null;
            }
        }

        /// <summary>Whether a member still here is yet to take a bucket of this one, or to copy it as the partition's replica.</summary>
        private bool HasBucketsToHandOver()
        {
            Hashtable owners = DistributionMgr?.BucketsOwnershipMap;
            if (owners == null) return false;
            ArrayList members = Cluster.Members;
            foreach (DictionaryEntry owned in owners)
            {
                if (LocalAddress.Equals(owned.Key) || !members.Contains(owned.Key) || !(owned.Value is ArrayList buckets)) continue;
                foreach (HashMapBucket bucket in buckets)
                    if (LocalAddress.Equals(bucket.PermanentAddress) && bucket.Status != BucketStatus.Functional) return true;
            }
            return false;
        }

        /// <summary>The buckets are here: the member serves them and the view is complete.</summary>
        internal override void EndStateTransfer(object result)
        {
            _statusLatch.SetStatusBit(NodeStatus.Running, NodeStatus.Initializing | NodeStatus.StateTxfr);
            Cluster.MarkClusterStateTransferCompleted();
            UpdateCacheStatistics();
        }
    }
}
