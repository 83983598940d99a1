using System.Collections;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The base of the clustered topologies: the cluster it is a member of and the calls other
    /// members make on it. Its members are added as the topologies that call them come into the build.
    /// </summary>
    internal abstract class ClusterCacheBase : CacheBase, IClusterParticipant
    {
        /// <summary>The operations members call on each other; the code travels as a byte.</summary>
        public enum OpCodes : byte
        {
            AckStateTxfr,
            AcknowledgeMessageReceipt,
            Add,
            AddDepKeyList,
            AddHint,
            AddSyncDependency,
            AnnounceStateTxfr,
            Clear,
            ClusterModuleStateTransfer,
            CollectionOperation,
            Contains,
            ContinueReplication,
            Count,
            CounterOperation,
            DeleteQuery,
            DictionaryOperation,
            EmptyBucket,
            ExpandCacheSize,
            Get,
            GetData,
            GetEntryAttributeValues,
            GetGroup,
            GetGroupInfo,
            GetKeys,
            GetKeysByTag,
            GetMessageCount,
            GetNextChunk,
            GetTag,
            HashSetOperation,
            Hashmap,
            InStateTransfer,
            InformBucketLoaded,
            Insert,
            IsBucketLoaded,
            IsLocked,
            KeyList,
            ListOperation,
            Lock,
            LockBuckets,
            LockModuleBuckets,
            LockUnlockMutipleForModule,
            MakeBridgeTargetCacheActive,
            NotifyAdd,
            NotifyBulkRemove,
            NotifyClear,
            NotifyRemove,
            NotifyUpdate,
            OldNotifyAdd,
            OldNotifyRemove,
            OldNotifyUpdate,
            OnBackEndBucketLoaded,
            Poll,
            PresenceAnnouncement,
            ProxyCommand,
            QueueOperation,
            RegisterCQ,
            RegisterCollectionEvents,
            RegisterEventsKey,
            ReleaseBuckets,
            Remove,
            RemoveByTag,
            RemoveDepKeyList,
            RemoveGroup,
            RemoveRange,
            ReplicateOperations,
            ReqStatus,
            ResetClusterAfterEnteringMaintenanceMode,
            ResetExpandedCacheSize,
            Search,
            SearchCQ,
            SearchEntries,
            SearchEntriesCQ,
            SignalModulesStateTxfrEnd,
            SignalStateTxfrEnd,
            StateTransferInDisabled,
            StopBucketLogging,
            Store,
            StoreMessage,
            TransferModuleBucket,
            TxfrBucket,
            UnLock,
            UnRegisterCQ,
            UnRegisterCollectionEvents,
            UnRegisterEventsKey,
            UpdateAsyncIndex,
            UpdateIndex,
            VerifyDataIntegrity
        }

        /// <summary>The states of this member, as bits of <see cref="_statusLatch"/> that calls wait on.</summary>
        public static class NodeStatus
        {
            public const byte Initializing = 1;
            public const byte Joining = 2;
            public const byte StateTxfr = 4;
            public const byte Running = 8;
        }

        protected ClusterService _cluster;

        /// <summary>Calls wait here until the member has joined and is running.</summary>
        protected Latch _statusLatch = new Latch(NodeStatus.Initializing);

        protected ClusterCacheBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(properties, listener, context)
        {
        }

        public ClusterService Cluster => _cluster;

        public Address LocalAddress => _cluster.LocalAddress;

        /// <summary>Answers what a derived topology leaves unhandled: nothing, so the caller gets no value.</summary>
        public virtual object HandleClusterMessage(Address src, Function func)
        {
            return null;
        }

        /// <summary>Whether a node that joins may take part; a derived topology accepts only its own identities.</summary>
        public virtual bool AuthenticateNode(Address address, NodeIdentity identity)
        {
            return true;
        }

        public virtual bool OnMemberJoined(Address address, NodeIdentity identity)
        {
            if (!AuthenticateNode(address, identity)) return false;
            if (NCacheLog != null) NCacheLog.CriticalInfo("ClusterCacheBase.OnMemberJoined()", address + " joined as " + identity);
            return true;
        }

        public virtual bool OnMemberLeft(Address address, NodeIdentity identity)
        {
            if (NCacheLog != null) NCacheLog.CriticalInfo("ClusterCacheBase.OnMemberLeft()", address + " left, it was " + identity);
            return true;
        }
    }
}
