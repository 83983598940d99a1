using System.Collections;
using System.Text;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal abstract partial class ClusterCacheBase
    {
        private readonly ContinuousQueryManager _cqManager = new ContinuousQueryManager();

        /// <summary>The members that announced they are shutting down; null until one does.</summary>
        protected ArrayList _shutdownServers;

        /// <summary>The continuous queries registered on this member, with the clients that watch them.</summary>
        internal ContinuousQueryManager CQManager => _cqManager;

        /// <summary>Whether the member announced it is shutting down.</summary>
        protected bool IsShutdownServer(Address server)
        {
            ArrayList shutdownServers = _shutdownServers;
            return shutdownServers != null && server != null && shutdownServers.Contains(server);
        }

        /// <summary>Refreshes the members' statistics this cache shows, as a timer asks.</summary>
        internal void UpdateStatistics()
        {
            UpdateCacheStatistics();
        }

        /// <summary>Registers a continuous query, and the client that watches it, on the given members.</summary>
        protected void Clustered_RegisterCQ(ArrayList dests, ContinuousQuery query, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, bool excludeSelf, OperationContext operationContext, QueryDataFilters datafilters)
        {
            Function func = new Function((byte)OpCodes.RegisterCQ, new object[] { query, clientId, clientUniqueId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters }, excludeSelf);
            ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false), null, Name, false);
        }

        protected void Clustered_UnRegisterCQ(ArrayList dests, string serverUniqueId, string clientUniqueId, string clientId, bool excludeSelf)
        {
            Function func = new Function((byte)OpCodes.UnRegisterCQ, new object[] { serverUniqueId, clientUniqueId, clientId }, excludeSelf);
            ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false), null, Name, false);
        }

        /// <summary>Makes the cache on the given members the active one of its bridge, or its passive target.</summary>
        protected void Clustered_MakeBridgeTargetCacheActive(ArrayList dests, bool makeActive)
        {
            Function func = new Function((byte)OpCodes.MakeBridgeTargetCacheActive, new object[] { makeActive }, false);
            ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false), null, Name, false);
        }

        /// <summary>Tells the given members whether replication to the bridge goes on.</summary>
        protected void Clustered_ContinueReplicationToBridge(ArrayList dests, bool continueReplication)
        {
            Function func = new Function((byte)OpCodes.ContinueReplication, new object[] { continueReplication }, false);
            ClusterHelper.ValidateResponses(Cluster.Multicast(dests, func, GroupRequest.GET_ALL, false), null, Name, false);
        }

        /// <summary>Tells the cache above that it is the active cache of its bridge now.</summary>
        protected void CacheBecomeActive()
        {
            _context.CacheRoot?.OnCacheBecomeActive();
        }

        /// <summary>Tells the cache above that a task called back for its listeners.</summary>
        protected void RaiseTaskCalbackNotifier(string taskId, IList listeners, EventContext eventContext)
        {
            _context.CacheRoot?.OnTaskCallback(taskId, listeners, eventContext);
        }

        /// <summary>Sends a call to all members without waiting for replies, as a poll of their clients' changes is.</summary>
        internal void RaiseGeneric(Function func)
        {
            Cluster.Broadcast(func, GroupRequest.GET_NONE, false, Priority.Normal);
        }

        /// <summary>A caching module's counter on this member; 0 when the cache keeps no module counters.</summary>
        internal double GetCachingModuleCounters(string counterName)
        {
            return _context.ModulePerfStatsColl == null ? 0 : _context.ModulePerfStatsColl.GetCounterValue(counterName);
        }

        /// <summary>Writes the bucket map and which member owns which buckets to the log, when info logging is on.</summary>
        internal void PrintHashMap(ArrayList hashMap, Hashtable bucketsOwnershipMap, string moduleName)
        {
            if (NCacheLog == null || !NCacheLog.IsInfoEnabled) return;
            StringBuilder text = new StringBuilder("Hashmap of " + Name + ": " + (hashMap == null ? "none" : hashMap.Count + " buckets"));
            if (bucketsOwnershipMap != null)
            {
                foreach (DictionaryEntry owner in bucketsOwnershipMap)
                    text.Append("; ").Append(owner.Key).Append(" owns ").Append(owner.Value is ICollection buckets ? buckets.Count : 0).Append(" buckets");
            }
            NCacheLog.Info(moduleName, text.ToString());
        }

        /// <summary>
        /// Answers the key notification, polling, stream and message receipt calls another member
        /// sends to this one as the owner of the keys; anything else gets no value.
        /// </summary>
        private object HandleNotificationMessage(Address src, Function func)
        {
            switch ((OpCodes)func.Opcode)
            {
                case OpCodes.RegisterEventsKey:
                    return handleRegisterKeyNotification(func.Operand);
                case OpCodes.UnRegisterEventsKey:
                    return handleUnregisterKeyNotification(func.Operand);
                case OpCodes.Poll:
                    return handlePoll(func.Operand);
                case OpCodes.AcknowledgeMessageReceipt:
                    AcknowledgeMessageOperation receipt = (AcknowledgeMessageOperation)func.Operand;
                    _internalCache.AcknowledgeMessageReceipt(receipt.ClientId, receipt.TopicWiseMessageIds, receipt.OperationContext);
                    return null;
                case OpCodes.OpenStream:
                    OpenStreamOperation open = (OpenStreamOperation)func.Operand;
                    return new OpenStreamResult { LockAcquired = _internalCache.OpenStream(open.Key, open.LockHandle, open.Mode, open.Group, open.SubGroup, open.ExpirationHint, open.EvictionHint, open.OperationContext) };
                case OpCodes.CloseStream:
                    CloseStreamOperation close = (CloseStreamOperation)func.Operand;
                    _internalCache.CloseStream(close.Key, close.LockHandle, close.OperationContext);
                    return null;
                case OpCodes.ReadFromStream:
                    ReadFromStreamOperation read = (ReadFromStreamOperation)func.Operand;
                    VirtualArray buffer = null;
                    int bytesRead = _internalCache.ReadFromStream(ref buffer, read.Key, read.LockHandle, read.Offset, read.Length, read.OperationContext);
                    return new ReadFromStreamResult { Buffer = buffer, BytesRead = bytesRead };
                case OpCodes.WriteToStream:
                    WriteToStreamOperation write = (WriteToStreamOperation)func.Operand;
                    _internalCache.WriteToStream(write.Key, write.LockHandle, write.Buffer, write.SrcOffset, write.DstOffset, write.Length, write.OperationContext);
                    return null;
                case OpCodes.GetStreamLength:
                    GetStreamLengthOperation length = (GetStreamLengthOperation)func.Operand;
                    return new GetStreamLengthResult { Length = _internalCache.GetStreamLength(length.Key, length.LockHandle, length.OperationContext) };
            }
            return null;
        }
    }
}
