using System;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Caching.Collections.ClusterOperations;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The base of the clustered topologies: the cluster it is a member of and the calls other
    /// members make on it. Its members are added as the topologies that call them come into the build.
    /// </summary>
    internal abstract partial class ClusterCacheBase : CacheBase, IClusterParticipant, IPresenceAnnouncement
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
            CloseStream,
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
            GetStreamLength,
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
            OpenStream,
            Poll,
            PresenceAnnouncement,
            ProxyCommand,
            QueueOperation,
            RegisterCQ,
            RegisterCollectionEvents,
            RegisterEventsKey,
            ReadFromStream,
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
            VerifyDataIntegrity,
            WriteToStream,
            Touch,
            BalanceDataLoad,
            WriteBehindEnqueue,
            WriteBehindDequeue,
            InstallView,
            ReplicaBucketsCopied,
            /// <summary>A caching module's call on another member (ClusterCacheBase.Modules).</summary>
            ModuleCall,
            /// <summary>A caching module's operation replicated to a replica.</summary>
            ModuleOperationReplication,
            /// <summary>A topic created, or a subscription added or removed, on every member.</summary>
            TopicOperation,
            /// <summary>The messages this member holds for a client.</summary>
            GetAssignedMessages
        }

        /// <summary>The states of this member, as bits of <see cref="_statusLatch"/> that calls wait on.</summary>
        public static class NodeStatus
        {
            public const byte Initializing = 1;
            public const byte Joining = 2;
            public const byte StateTxfr = 4;
            public const byte Running = 8;
        }

        /// <summary>Bits of the latch the caching modules wait on while the buckets are spread.</summary>
        public const byte NodeUndergoingModuleDistribution = 1;
        public const byte NodeNotUndergoingModuleDistribution = 2;
        public const byte NodeMapGenerated = 4;

        /// <summary>The most tries a call makes on the members when the one it went to left.</summary>
        protected const int DEFAULT_BUCKET_SIZE = 3;

        /// <summary>Replies wanted from a call to several members: the first.</summary>
        protected const byte GetFirstResponse = GroupRequest.GET_FIRST;

        protected ClusterService _cluster;

        /// <summary>The cache on this member that keeps the items.</summary>
        protected CacheBase _internalCache;

        protected internal ClusterCacheStatistics _stats;

        /// <summary>Milliseconds the cluster takes to settle after a member left, before a call is tried again.</summary>
        protected int _serverFailureWaitTime = 2000;

        private IClusterEventsListener _clusterListener;
        private long _sequence;

        /// <summary>Calls wait here until the member has joined and is running.</summary>
        protected Latch _statusLatch = new Latch(NodeStatus.Initializing);

        protected ClusterCacheBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(properties, listener, context)
        {
        }

        protected ClusterCacheBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, IClusterEventsListener clusterListener)
            : this(properties, listener, context)
        {
            _clusterListener = clusterListener;
        }

        public ClusterService Cluster => _cluster;

        public override bool IsCoordinator => _cluster != null && _cluster.IsCoordinator;

        public override int MaxBuckets => Local.HashedLocalCache.MaxBuckets;

        public override CacheBase InternalCache => _internalCache;

        public ClusterCacheStatistics Stats => _stats;

        /// <summary>Numbers that tell this member's write-behind tasks apart.</summary>
        protected long NextSequence()
        {
            return Interlocked.Increment(ref _sequence);
        }

        protected bool IsDataPresentInPersistenceStore => _context.DataPersistenceStore.DataExistsInPersistenceStore(Cluster.IsCoordinator);

        /// <summary>The partitions the caching modules see.</summary>
        protected abstract PartitioningStrategy CreatePartitioningStrategy();

        /// <summary>Runs a caching module's command on the given member and returns its reply.</summary>
        internal abstract List<byte[]> ExecuteProxyCommand(Address destination, string moduleName, string version, string clientID, List<byte[]> payload);

        /// <summary>Sets whether the caching modules' map is generated or the buckets are being spread.</summary>
        internal abstract void SetMapGenerationStatus(byte status);

        protected void PerformWriteBehindForDataTypes(DataTypesOperationBase operation, object result, OpCode opCode, OperationContext context)
        {
            EnsureNoWriteBehind(operation);
        }

        protected void PerformWriteBehindForDictionaryAdd(DataTypesOperationBase operation, object result, OperationContext context)
        {
            EnsureNoWriteBehind(operation);
        }

        protected void PerformWriteBehindForDictionaryRemove(DataTypesOperationBase operation, object result, OperationContext context)
        {
            EnsureNoWriteBehind(operation);
        }

        protected void PerformWriteBehindForCounters(DataTypesOperationBase operation, object result, OperationContext context)
        {
            EnsureNoWriteBehind(operation);
        }

        protected void AddWriteBehindTaskForDataTypes(Address source, DSWriteToDataTypeOperation[] operations, string taskId, WriteBehindAsyncProcessor.TaskState state, OperationContext context)
        {
            throw new OperationFailedException("Cache '" + Name + "' has no data source to write behind to.");
        }

        /// <summary>The cache has no data source writer: a change that asks to be written behind fails after it is made.</summary>
        private void EnsureNoWriteBehind(DataTypesOperationBase operation)
        {
            if (operation.WriteThruOptions.Mode == WriteMode.WriteBehind)
                throw new OperationFailedException("Cache '" + Name + "' has no data source to write behind to.");
        }

        public Address LocalAddress => _cluster.LocalAddress;

        /// <summary>
        /// Answers what a derived topology leaves unhandled: data type calls and messages run here
        /// as if made on this member; anything else gets no value.
        /// </summary>
        public virtual object HandleClusterMessage(Address src, Function func)
        {
            switch ((OpCodes)func.Opcode)
            {
                case OpCodes.ListOperation:
                    return HandleListOperation((ListClusterOperation)func.Operand);
                case OpCodes.DictionaryOperation:
                    return HandleDictionaryOperation((DictionaryClusterOperation)func.Operand);
                case OpCodes.QueueOperation:
                    return HandleQueueOperation((QueueClusterOperation)func.Operand);
                case OpCodes.HashSetOperation:
                    return HandleHashSetOperation((HashSetClusterOperation)func.Operand);
                case OpCodes.CollectionOperation:
                    return HandleCollectionOperation((CollectionClusterOperation)func.Operand);
                case OpCodes.CounterOperation:
                    return HandleCounterOperation((CounterClusterOperation)func.Operand);
                case OpCodes.Store:
                    return HandleStoreMessage((StoreMessageBulkOperation)func.Operand);
                case OpCodes.StoreMessage:
                    return HandleStoreMessage((StoreMessageOperation)func.Operand);
                case OpCodes.TopicOperation:
                    object[] topicArgs = (object[])func.Operand;
                    Caching.Messaging.TopicOperation topicOp = topicArgs[2] == null ? new Caching.Messaging.TopicOperation((string)topicArgs[0], (Caching.Messaging.TopicOperationType)topicArgs[1])
                        : new Caching.Messaging.SubscriptionOperation((string)topicArgs[0], (Caching.Messaging.TopicOperationType)topicArgs[1], new Caching.Messaging.SubscriptionInfo { ClientId = (string)topicArgs[2], SubscriptionId = (string)topicArgs[3], Type = (Caching.Messaging.SubscriptionType)topicArgs[4], SubPolicyType = (Caching.Messaging.SubscriptionPolicyType)topicArgs[5] }, false);
                    return _internalCache.TopicOperation(topicOp, (OperationContext)topicArgs[6]);
                case OpCodes.GetAssignedMessages:
                    return _internalCache.GetAssignedMessages(new Caching.Messaging.SubscriptionInfo { ClientId = (string)((object[])func.Operand)[0] }, (OperationContext)((object[])func.Operand)[1]).AssignedMessages;
                case OpCodes.Touch:
                    _internalCache.Touch((List<string>)((object[])func.Operand)[0], (OperationContext)((object[])func.Operand)[1]);
                    return null;
                case OpCodes.BalanceDataLoad:
                    StartStateTransfer(true);
                    return null;
                case OpCodes.PresenceAnnouncement:
                    return _stats?.LocalNode;
                case OpCodes.InstallView:
                    HandleInstallView((object[])func.Operand);
                    return null;
            }
            return HandleNotificationMessage(src, func);
        }

        /// <summary>The items on the given members, summed; a member that left or did not answer in time counts none.</summary>
        protected long Clustered_Count(ArrayList dests)
        {
            return SumOfReplies(Cluster.Multicast(dests, new Function((byte)OpCodes.Count, null, false), GroupRequest.GET_ALL, false));
        }

        /// <summary>The messages of a topic on the given members, summed like <see cref="Clustered_Count"/>.</summary>
        protected long Clustered_MessageCount(ArrayList dests, string topicName)
        {
            return SumOfReplies(Cluster.Multicast(dests, new Function((byte)OpCodes.GetMessageCount, new object[] { topicName }, false), GroupRequest.GET_ALL, false));
        }

        /// <summary>Adds up the numbers the members answered; a member's failure is thrown.</summary>
        private static long SumOfReplies(RspList replies)
        {
            long sum = 0;
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                if (!reply.Received) continue;
                if (reply.Value is Exception failure) throw new GeneralFailureException(failure.Message, failure);
                sum += Convert.ToInt64(reply.Value);
            }
            return sum;
        }

        /// <summary>Stores, in this member's own store, messages a member sent here as their owner; returns the ones that failed.</summary>
        protected IDictionary HandleStoreMessage(StoreMessageBulkOperation operation)
        {
            return _internalCache.StoreMessage(operation.Topic, operation.Messages, operation.Context);
        }

        /// <summary>Stores, in this member's own store, a message a member sent here as its owner.</summary>
        protected bool HandleStoreMessage(StoreMessageOperation operation)
        {
            return _internalCache.StoreMessage(operation.Topic, operation.Message, operation.Context);
        }

        private object HandleListOperation(ListClusterOperation operation)
        {
            OperationContext context = operation.Context;
            switch (operation.OpCode)
            {
                case ListOpCodes.AddWithoutIndex: return ListAddWithoutIndex((ListAddWithoutIndexOperation)operation.Operation, context);
                case ListOpCodes.AddWithPivot: return ListAddWithPivot((ListAddWithPivotOperation)operation.Operation, context);
                case ListOpCodes.InsertWithIndex: return ListInsertWithIndex((ListInsertWithIndexOperation)operation.Operation, context);
                case ListOpCodes.RemoveWithIndex: return ListRemoveWithIndex((ListRemoveWithIndexOperation)operation.Operation, context);
                case ListOpCodes.RemoveWithoutIndex: return ListRemoveWithoutIndex((ListRemoveWithoutIndexOperation)operation.Operation, context);
                case ListOpCodes.GetItem: return ListGetItem((ListGetItemOperation)operation.Operation, context);
                case ListOpCodes.GetBulk: return ListGetBulk((ListGetBulkOperation)operation.Operation, context);
                case ListOpCodes.Search: return ListSearch((ListSearchOperation)operation.Operation, context);
            }
            return null;
        }

        private object HandleDictionaryOperation(DictionaryClusterOperation operation)
        {
            OperationContext context = operation.Context;
            switch (operation.OpCode)
            {
                case DictionaryOpCodes.Add: return DictionaryAdd((DictionaryAddOperation)operation.Operation, context);
                case DictionaryOpCodes.Remove: return DictionaryRemove((DictionaryRemoveOperation)operation.Operation, context);
                case DictionaryOpCodes.Get: return DictionaryGet((DictionaryGetOperation)operation.Operation, context);
                case DictionaryOpCodes.Contains: return DictionaryContains((DictionaryContainsOperation)operation.Operation, context);
            }
            return null;
        }

        private object HandleQueueOperation(QueueClusterOperation operation)
        {
            OperationContext context = operation.Context;
            switch (operation.OpCode)
            {
                case QueueOpCodes.Enqueue: return QueueEnqueue((QueueEnqueueOperation)operation.Operation, context);
                case QueueOpCodes.Dequeue: return QueueDequeue((QueueDequeueOperation)operation.Operation, context);
                case QueueOpCodes.Peek: return QueuePeek((QueuePeekOperation)operation.Operation, context);
                case QueueOpCodes.Search: return QueueSearch((QueueSearchOperation)operation.Operation, context);
            }
            return null;
        }

        private object HandleHashSetOperation(HashSetClusterOperation operation)
        {
            OperationContext context = operation.Context;
            switch (operation.OpCode)
            {
                case HashSetOpCodes.Add: return HashSetAdd((HashSetAddOperation)operation.Operation, context);
                case HashSetOpCodes.Remove: return HashSetRemove((HashSetRemoveOperation)operation.Operation, context);
                case HashSetOpCodes.RemoveRandom: return HashSetRemoveRandom((HashSetRemoveRandomOperation)operation.Operation, context);
                case HashSetOpCodes.Get: return HashSetGet((HashSetGetRandomOperation)operation.Operation, context);
                case HashSetOpCodes.Contains: return HashSetContains((HashSetContainsOperation)operation.Operation, context);
            }
            return null;
        }

        private object HandleCollectionOperation(CollectionClusterOperation operation)
        {
            OperationContext context = operation.Context;
            switch (operation.OpCode)
            {
                case CollectionOpCodes.Clear: return ClearCollection((CollectionOperation)operation.Operation, context);
                case CollectionOpCodes.GetCount: return GetCollectionCount((CollectionOperation)operation.Operation, context);
                case CollectionOpCodes.GetChunk: return GetCollectionChunk((GetCollectionChunkOperation)operation.Operation, context);
            }
            return null;
        }

        private object HandleCounterOperation(CounterClusterOperation operation)
        {
            if (operation.OpCode == CounterOpCodes.Get)
                return CounterGetOperation((CounterGetOperation)operation.Operation, operation.Context);
            return CounterOperations((CounterOperation)operation.Operation, operation.Context);
        }

        /// <summary>Whether a node that joins may take part; a derived topology accepts only its own identities.</summary>
        public virtual bool AuthenticateNode(Address address, NodeIdentity identity)
        {
            return true;
        }

        /// <summary>Tells the members that replication to the bridge goes on after a clear; a topology that replicates to one overrides it.</summary>
        public virtual void ContinueReplcationToBridge(bool continueReplication)
        {
        }

        public virtual bool OnMemberJoined(Address address, NodeIdentity identity)
        {
            if (!AuthenticateNode(address, identity)) return false;
            _clusterListener?.OnMemberJoined(address, identity);
            if (NCacheLog != null) NCacheLog.CriticalInfo("ClusterCacheBase.OnMemberJoined()", address + " joined as " + identity);
            return true;
        }

        public virtual bool OnMemberLeft(Address address, NodeIdentity identity)
        {
            _clusterListener?.OnMemberLeft(address, identity);
            if (NCacheLog != null) NCacheLog.CriticalInfo("ClusterCacheBase.OnMemberLeft()", address + " left, it was " + identity);
            return true;
        }
    }
}
