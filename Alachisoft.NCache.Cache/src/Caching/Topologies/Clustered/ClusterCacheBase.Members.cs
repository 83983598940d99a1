using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Maintenance;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The write-behind changes a member copies to its replica, as the replica runs them.</summary>
    internal enum DelegateFunctions
    {
        WriteBehindEnqueue = ClusterCacheBase.OpCodes.WriteBehindEnqueue,
        WriteBehindDequeue = ClusterCacheBase.OpCodes.WriteBehindDequeue
    }

    /// <summary>The topology a replicated operation comes from.</summary>
    internal enum Topology
    {
        Replicated = 1
    }

    /// <summary>The renderer port a member announces when it runs in its client's process.</summary>
    internal static class RendererPortSpecialValue
    {
        public const int INPROC = -1;
    }

    /// <summary>
    /// What a clustered cache knows of its members beyond the group: their statistics and clients,
    /// the maintenance state, and the map of buckets it tells its clients about.
    /// </summary>
    internal abstract partial class ClusterCacheBase
    {
        /// <summary>Each member that serves clients: its address to { client port, clients connected }.</summary>
        private readonly Hashtable _serversInformation = Hashtable.Synchronized(new Hashtable());

        /// <summary>Raised with the map clients route by, each time it changes.</summary>
        public event Action<NewHashmap, bool> HashmapChanged;

        public ArrayList Servers => Cluster.Servers;

        /// <summary>The cache's name with this member's address, telling the members' traces apart.</summary>
        public string UniqueName => Name + "@" + LocalAddress;

        /// <summary>
        /// Installs the view the coordinator sent: { bucket maps, ids of the mirror ring, members
        /// that left }; then this member fetches the buckets the maps give it.
        /// </summary>
        protected virtual void HandleInstallView(object[] view)
        {
            List<CacheNode> ring = new List<CacheNode>();
            foreach (string nodeId in (string[])view[1]) ring.Add(new CacheNode(nodeId));
            InstallMirrorMap(ring.ToArray());
            InstallHashMap((DistributionMaps)view[0], (ArrayList)view[2]);
            OnViewInstalled();
        }

        /// <summary>The maps of a new view are installed: the member fetches the buckets they give it.</summary>
        protected virtual void OnViewInstalled()
        {
            StartStateTransfer(false);
        }

        /// <summary>The calls of other members, answered; then the changes they made here go on to the replica.</summary>
        object IClusterParticipant.HandleClusterMessage(Address src, Function func)
        {
            object result = HandleClusterMessage(src, func);
            OnClusterMessageHandled();
            return result;
        }

        /// <summary>A call of another member was answered; a topology with a replica copies the changes it made.</summary>
        protected virtual void OnClusterMessageHandled()
        {
        }

        /// <summary>Leaves the cluster, so the others take over this member's buckets, and disposes the store.</summary>
        public override void Dispose()
        {
            _cluster?.Leave();
            _internalCache?.Dispose();
            base.Dispose();
        }

        public bool IsClusterUnderMaintenance()
        {
            return _cluster != null && _cluster.IsClusterUnderMaintenance();
        }

        internal override void MarkForMaintenance(MaintenanceInfo info)
        {
            _cluster.MaintenanceInfo = info;
        }

        internal override void ExitMaintenance(bool notify)
        {
            _cluster.ExitMaintenance();
        }

        /// <summary>This member's state, as its status latch tells it.</summary>
        public CacheNodeStatus GetNodeStatus()
        {
            if (_statusLatch.IsAnyBitsSet(NodeStatus.Running)) return CacheNodeStatus.Running;
            if (_statusLatch.IsAnyBitsSet(NodeStatus.StateTxfr)) return CacheNodeStatus.StateTranfer;
            if (_statusLatch.IsAnyBitsSet(NodeStatus.Initializing | NodeStatus.Joining)) return CacheNodeStatus.Initializing;
            return CacheNodeStatus.NotRunning;
        }

        protected void AddServerInformation(Address address, int port, int clientsConnected)
        {
            _serversInformation[address] = new int[] { port, clientsConnected };
        }

        protected void RemoveServerInformation(Address address, int port)
        {
            _serversInformation.Remove(address);
        }

        protected void UpdateClientsCount(Address address, int clientsConnected)
        {
            if (_serversInformation[address] is int[] information) information[1] = clientsConnected;
        }

        /// <summary>Records a client of this member in the statistics the others receive.</summary>
        protected void UpdateClientStatus(string client, bool isConnected, ClientInfo clientInfo)
        {
            if (isConnected) _context.ConnectedClients?.ClientConnected(client, LocalAddress);
            NodeInfo local = _stats?.LocalNode;
            if (local == null) return;
            lock (local.ConnectedClients.SyncRoot)
            {
                if (isConnected && !local.ConnectedClients.Contains(client)) local.ConnectedClients.Add(client);
                else if (!isConnected) local.ConnectedClients.Remove(client);
            }
        }

        /// <summary>Sends this member's statistics to the others, which apply them in the order they were sent.</summary>
        protected void PublishStats(bool urgent)
        {
            NodeInfo local = _stats?.LocalNode;
            if (local == null || _cluster == null) return;
            local.Statistics = _internalCache?.Statistics;
            local.CacheNodeStatus = GetNodeStatus();
            local.Status = new Common.BitSet(_statusLatch.Status.Data);
            local.StatsReplicationCounter++;
            Function func = new Function((byte)OpCodes.Hashmap, local, true);
            _cluster.Broadcast(func, GroupRequest.GET_NONE, false, urgent ? Priority.High : Priority.Normal);
        }

        /// <summary>Sends this member's statistics to the others, as its announcer asks now and then.</summary>
        public void AnnouncePresence(bool urgent)
        {
            PublishStats(urgent);
        }

        /// <summary>This member's entry takes its store's statistics, and the cache's are the members' combined.</summary>
        protected override void UpdateCacheStatistics()
        {
            if (_stats?.LocalNode == null || _internalCache == null) return;
            _stats.LocalNode.Statistics = _internalCache.Statistics;
            CacheStatistics combined;
            lock (_stats.Nodes.SyncRoot) combined = CombineClusterStatistics(_stats);
            _stats.Count = combined.Count;
            _stats.HitCount = combined.HitCount;
            _stats.MissCount = combined.MissCount;
        }

        /// <summary>Statistics a member sent are newer than the ones held for it.</summary>
        protected bool IsReplicationSequenced(NodeInfo existing, NodeInfo received)
        {
            return existing == null || received == null || received.StatsReplicationCounter > existing.StatsReplicationCounter;
        }

        /// <summary>The addresses clients connect to for the given members.</summary>
        protected ArrayList GetClientMappedServers(ArrayList servers)
        {
            Hashtable renderers = Cluster.Renderers;
            ArrayList mapped = new ArrayList();
            foreach (Address server in servers)
                mapped.Add(renderers[server] ?? server);
            return mapped;
        }

        /// <summary>The given members that are still in the cluster.</summary>
        protected ArrayList GetActiveServers(ArrayList servers)
        {
            ArrayList members = Cluster.Members;
            ArrayList active = new ArrayList();
            foreach (Address server in servers)
                if (members.Contains(server)) active.Add(server);
            return active;
        }

        protected void NotifyHashmapChanged(long viewId, Hashtable map, ArrayList members, bool updateClientMap, bool notifyClients, bool forceNotify, ServerMapping serverMapping)
        {
            if (notifyClients || forceNotify)
                HashmapChanged?.Invoke(new NewHashmap(viewId, map, members, serverMapping), updateClientMap);
        }

        protected void DoWrite(string module, string message, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity(module, message);
        }

        protected long GetClientLastViewId(OperationContext operationContext)
        {
            object viewId = operationContext?.GetValueByField(OperationContextFieldName.ClientLastViewId);
            return viewId == null ? -1 : Convert.ToInt64(viewId);
        }

        protected string GetIntendedRecipient(OperationContext operationContext)
        {
            return operationContext?.GetValueByField(OperationContextFieldName.IntendedRecipient) as string;
        }

        #region /                 --- events of items, raised on every member ---           /

        protected EventContext CreateEventContextForGeneralDataEvent(EventType eventType, OperationContext operationContext, CacheEntry entry, CacheEntry oldEntry)
        {
            return new EventContext { Item = entry };
        }

        /// <summary>Tells the client that registered a remove callback with the item's change that it was removed.</summary>
        protected void RaiseCustomRemoveCalbackNotifier(object key, CacheEntry entry, ItemRemoveReason reason)
        {
            Notifications notifications = entry.Notifications;
            if (notifications != null && notifications.RemoveCallbackId != -1)
                Listener?.OnPollNotify(notifications.ClientId, (short)notifications.RemoveCallbackId, EventTypeInternal.ItemRemoved);
        }

        /// <summary>Raises the removal on this member and the others. Data: { key, event item, reason, context, entry }.</summary>
        protected void RaiseItemRemoveNotifier(object data)
        {
            handleNotifyRemoval(data);
            Function func = new Function((byte)OpCodes.NotifyRemove, data, true);
            _cluster.Broadcast(func, GroupRequest.GET_NONE, false, Priority.Normal);
        }

        protected object handleNotifyRemoval(object info)
        {
            object[] args = (object[])info;
            Listener?.OnItemRemoved(args[0], args[4], (ItemRemoveReason)args[2], (OperationContext)args[3], new EventContext { Item = args[1] });
            return null;
        }

        /// <summary>Operand: the data of each removal, as <see cref="handleNotifyRemoval"/> takes it.</summary>
        protected object handleNotifyBulkRemoval(object info)
        {
            foreach (object removal in (object[])info)
                handleNotifyRemoval(removal);
            return null;
        }

        /// <summary>Operand: { key, context }.</summary>
        protected object handleNotifyAdd(object info)
        {
            object[] args = (object[])info;
            Listener?.OnItemAdded(args[0], (OperationContext)args[1], new EventContext());
            return null;
        }

        protected object handleNotifyUpdate(object info)
        {
            object[] args = (object[])info;
            Listener?.OnItemUpdated(args[0], (OperationContext)args[1], new EventContext());
            return null;
        }

        protected object handleNotifyCacheCleared()
        {
            Listener?.OnCacheCleared(new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation), new EventContext());
            return null;
        }

        /// <summary>The calls members of an older version make for the same events.</summary>
        protected object handleOldNotifyAdd(object info) => handleNotifyAdd(info);

        protected object handleOldNotifyUpdate(object info) => handleNotifyUpdate(info);

        protected object handleOldNotifyRemoval(object info) => handleNotifyRemoval(info);

        #endregion
    }
}
