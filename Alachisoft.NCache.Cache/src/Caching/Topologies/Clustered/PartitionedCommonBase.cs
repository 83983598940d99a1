/*
 * Routes list, dictionary, queue, hash-set, counter and collection operations of a partitioned
 * cluster to the member that owns each structure's name, as picked by DistributionMgr. Each
 * operation runs in the local internal cache or is sent to the owner as a cluster Function. Every
 * routed call uses the same do-while loop: a bucket in state transfer is waited on and retried,
 * one timeout is retried, and suspected node failures are retried while maxTries lasts. Topic
 * calls are broadcast to all members, while message batches are stored on each id's owner in retry
 * passes. Persisted data is loaded bucket by bucket through a DataloadingJob, and query, group and
 * tag calls block on _waitingMutex until OnAllBucketsDataLoaded pulses it.
 */
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using System;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;
using System.Net;
using System.Threading;
using System.IO;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Caching.Queries;

using Alachisoft.NCache.Common.Threading;

using Alachisoft.NCache.Runtime.Caching;
using System.Linq;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Pooling;

using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Common.Configuration;

using Alachisoft.NCache.Serialization;

using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Caching.Collections.ClusterOperations;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.Config;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Util;

using Alachisoft.NCache.Runtime.Exceptions;

using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Serialization.Formatters;

using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Common.Logger;

using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.Events;

using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using TimeoutException = Alachisoft.NCache.Runtime.Exceptions.TimeoutException;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal abstract partial class PartitionedCommonBase : ClusterCacheBase
    {
        protected const string MCAST_DOMAIN = ".pr20";

        /// <summary>
        /// Lock and condition object shared by two methods: OnAllBucketsDataLoaded pulses it and
        /// WaitUntilBucketsCompletelyLoaded waits on it. Monitor.PulseAll and Monitor.Wait both
        /// require the caller to hold this lock.
        /// </summary>
        private object _waitingMutex = new object();

        /// <summary>
        /// Holds the module-distribution status bits. Both constructors seed it, and
        /// SetMapGenerationStatus later moves it between NodeMapGenerated and
        /// NodeUndergoingModuleDistribution.
        /// </summary>
        internal Latch _moduleDistributionStatusLatch = new Latch();

        /// <summary>
        /// Passes everything to ClusterCacheBase, then seeds the latch with
        /// NodeUndergoingModuleDistribution as the first SetStatusBit argument and
        /// NodeNotUndergoingModuleDistribution as the second, so every new instance starts from the
        /// same module-distribution status.
        /// </summary>
        public PartitionedCommonBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(properties, listener, context)
        {
            _moduleDistributionStatusLatch.SetStatusBit(NodeUndergoingModuleDistribution, NodeNotUndergoingModuleDistribution);
        }
        
        /// <summary>
        /// Same as the constructor above, with the cluster events listener also handed to the base;
        /// the latch is seeded identically.
        /// </summary>
        public PartitionedCommonBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, IClusterEventsListener clusterListener) : base(properties, listener, context, clusterListener)
        {
            _moduleDistributionStatusLatch.SetStatusBit(NodeUndergoingModuleDistribution, NodeNotUndergoingModuleDistribution);
        }

       /// <summary>
       /// Created at most once, by LoadDataFromPersistenceStore, on a node responsible for
       /// persistence, and null on any other node. StopServices and OnCacheSizeIncreased therefore
       /// reach it through ?.
       /// </summary>
       protected DataloadingJob _loadingJob;

        /// <summary>
        /// True only when both the context and its persistence store exist and the store reports a
        /// bucket requested for loading. The query, group and tag overrides near the end of the
        /// class use it to decide whether to block first.
        /// </summary>
        protected bool IsAnyBucketLoadingData
        {
            get
            {
                if (_context != null && _context.DataPersistenceStore != null)
                    return _context.DataPersistenceStore.IsAnyBucketRequestedForLoading;
                return false;
            }
        }

        /// <summary>
        /// Maps keys and structure names to owner nodes (through GetTargetNode) and blocks callers
        /// on buckets in state transfer (Wait). It is assigned outside this class and every routed
        /// method dereferences it, so it must be set before any of them runs.
        /// </summary>
        protected internal DistributionManager DistributionMgr
        {
            get;
            set;
        }

        #region /                --- ICacheEventsListener ---           /

        /// <summary>
        /// Empty here. StoreMessage calls it right after each batch stored on the local node, so an
        /// override runs once per local bulk store.
        /// </summary>
        protected virtual void Replicate()
        {
        }

        #endregion

        #region	/                 --- IClusterEventsListener ---           /

        /// <summary>
        /// Admits a joining node only when its identity is this class's nested Identity type or a
        /// subclass of it. A null identity or any other NodeIdentity type is logged as unrecognised
        /// and refused, and an exception during the check also yields false.
        /// </summary>
        public override bool AuthenticateNode(Address address, NodeIdentity identity)
        {
            try
            {
                if (identity == null || !(identity is PartitionedCommonBase.Identity))
                {
                    Context.NCacheLog.Warn(
                        "PartitionedCommonBase.AuthenticateNode()",
                        "A non-recognized node attempted to join cluster -> " + address);
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Topics and subscriptions are kept on every member, as a message is stored on the member
        /// that owns its id.
        /// </summary>
        public override bool TopicOperation(TopicOperation operation, OperationContext context)
        {
            // For non-subscription operations info is null, so the client id, subscription id,
            // type and policy carried in the broadcast are all null.
            SubscriptionInfo info = (operation as SubscriptionOperation)?.SubscriptionInfo;
            // The broadcast uses GET_ALL, but its replies are not read; the caller gets only the
            // result of the local TopicOperation that follows.
            Cluster.Broadcast(new Function((byte)OpCodes.TopicOperation, new object[] { operation.Topic, operation.TopicOperationType, info?.ClientId, info?.SubscriptionId, info?.Type, info?.SubPolicyType, context }), NGroups.Blocks.GroupRequest.GET_ALL, false, Common.Enum.Priority.Normal);
            return _internalCache.TopicOperation(operation, context);
        }

        /// <summary>The messages every member holds for the client, by topic.</summary>
        public override MessageResponse GetAssignedMessages(SubscriptionInfo subscriptionInfo, OperationContext context)
        {
            // The local node's assigned messages form the base of the response, and each reply to
            // the broadcast below is merged into it topic by topic.
            MessageResponse response = _internalCache.GetAssignedMessages(subscriptionInfo, context);
            NGroups.Util.RspList replies = Cluster.Broadcast(new Function((byte)OpCodes.GetAssignedMessages, new object[] { subscriptionInfo.ClientId, context }), NGroups.Blocks.GroupRequest.GET_ALL, false, Common.Enum.Priority.Normal);
            for (int i = 0; i < replies.size(); i++)
            {
                // A reply whose value is not a topic-to-messages dictionary, such as null or a
                // failure, is skipped instead of failing the whole call.
                if (!(((NGroups.Util.Rsp)replies.elementAt(i)).Value is IDictionary<string, IList<object>> assigned)) continue;
                foreach (KeyValuePair<string, IList<object>> topic in assigned)
                {
                    // An existing topic gets the reply's messages appended in reply order, while a
                    // new topic takes the reply's list object itself, so later replies append into
                    // that list. Example: local t1:[m1], reply A t1:[m2] and t2:[m3], reply B
                    // t2:[m4] give t1:[m1,m2] and t2:[m3,m4].
                    if (response.AssignedMessages.TryGetValue(topic.Key, out IList<object> messages)) foreach (object message in topic.Value) messages.Add(message);
                    else response.AssignedMessages[topic.Key] = topic.Value;
                }
            }
            return response;
        }

        /// <summary>
        /// Stores a bulk of messages keyed by string id on the owners of those ids, retrying failed
        /// keys in passes. Each pass regroups the remaining keys by owner, stores local batches in
        /// the internal cache and sends remote ones as StoreMessageBulkOperation. It then sorts
        /// every key's exception into a final failure or a retry. The return value maps failed keys
        /// to exceptions.
        /// </summary>
        public override IDictionary StoreMessage(string topic, IDictionary bulkMessages, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PrtCache.StoreMessage", "begins");
            // Unlike the data-type methods, which wait only for Running, message storage also
            // proceeds while the node is still Initializing.
            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            // Collects final per-key failures. It stays null when nothing fails, and that null is
            // what the caller receives.
            IDictionary recieved = null;

            // failedResult holds the key-to-message pairs to resend and becomes the next pass's
            // bulkMessages. toBeRetried holds the latest exception of each of those keys, used to
            // report keys still pending when retries run out.
            IDictionary failedResult = null;
            IDictionary toBeRetried = null;

            // The retry cap is DEFAULT_BUCKET_SIZE when there are more nodes than that, otherwise
            // one less than the node count. A single-node cluster gets 0, so exactly one pass runs
            // and any retryable failure is reported straight away.
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {

                // GetTargetNodes never returns null; it returns an empty map when no key has an
                // owner. In that case every remaining key fails with OperationFailedException and
                // the method returns at once, also keeping failures recorded in earlier passes.
                IDictionary nodeBasedData = GetTargetNodes(bulkMessages);
                bool needRetry = false;

                if (nodeBasedData != null && nodeBasedData.Count == 0)
                {
                    if (recieved == null)
                        recieved = new Dictionary<string, Exception>();

                    foreach (string id in bulkMessages.Keys)
                    {
                        recieved.Add(id, new OperationFailedException("No target node available to accommodate the data."));
                    }
                    return recieved;
                }

                // Dropped rather than cleared: bulkMessages now refers to this same dictionary,
                // and it is still read below to fetch each failed key's message.
                if (failedResult != null)
                {
                    failedResult = null;
                }
                // Reused and cleared each pass, so after the loop it holds only the exceptions
                // from the final pass.
                if (toBeRetried != null)
                {
                    toBeRetried.Clear();
                }

                #region Iterator

                // Batches are handled one node at a time, and a failure while talking to one node
                // affects only the keys in that node's batch.
                foreach (DictionaryEntry entry in nodeBasedData)
                {
                    IDictionary result = null;
                    Address nodeAddress = (Address)entry.Key;
                    IDictionary argumentList = (IDictionary)entry.Value;

                    try
                    {
                        if (nodeAddress.Equals(this.Cluster.LocalAddress))
                        {
                            // The local batch goes straight to the internal cache and Replicate
                            // runs afterwards. The returned dictionary is read below as failures
                            // only, so keys absent from it count as stored.
                            result = _internalCache.StoreMessage(topic, argumentList, context);
                            Replicate();
                        }
                        else
                        {
                            // A remote batch travels as one StoreMessageBulkOperation under
                            // OpCodes.Store. The first response is taken as that node's
                            // key-to-exception map.
                            StoreMessageBulkOperation operation = new StoreMessageBulkOperation(topic, argumentList, context);

                            Function func = new Function((int)OpCodes.Store, operation);

                            result = (IDictionary)this.Cluster.SendMessage(nodeAddress, func, GetFirstResponse, Common.Enum.Priority.Normal);
                        }
                    }
                    catch (SuspectedException e)
                    {
                        /* following call also takes into account the cluster settle time when a node leaves */
                        Thread.Sleep(_serverFailureWaitTime);
                        // The sleep above runs before any retry, giving the cluster time to settle
                        // after the node left.
                        if (Context.NCacheLog.IsInfoEnabled)
                        {

                            Context.NCacheLog.Info("PartitionedServerCache.StoreMessage", nodeAddress + " left while addition");
                        }
                        // Every key of the departed node's batch gets the same SuspectedException,
                        // which the sorting below turns into a retry.
                        result = new Dictionary<string, Exception> { };
                        foreach (string key in argumentList.Keys)
                        {
                            result.Add(key, e);
                        }
                    }
                    catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException te)
                    {
                        if (Context.NCacheLog.IsInfoEnabled)
                        {

                            Context.NCacheLog.Info("PartitionedServerCache.StoreMessage", nodeAddress + " operation timed out");
                        }

                        // Each key gets its own TimeoutException wrapping the original. Because
                        // TimeoutException is aliased to the runtime type at the top of the file,
                        // the sorting below recognises it as retryable.
                        result = new Dictionary<string, Exception> { };
                        foreach (string key in argumentList.Keys)
                        {
                            result.Add(key, new Alachisoft.NCache.Runtime.Exceptions.TimeoutException(te.Message, te));
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other error is wrapped per key in GeneralFailureException. That type
                        // is not retried, so it becomes a final failure for every key in the
                        // batch.
                        result = new Dictionary<string, Exception> { };
                        foreach (string key in argumentList.Keys)
                        {
                            result.Add(key, new GeneralFailureException(e.Message, e));
                        }
                    }

                    // A null or empty result means the node stored its whole batch.
                    if (result != null && result.Count > 0)
                    {
                        if (recieved == null)
                        {
                            recieved = new Dictionary<string, Exception>();
                        }

                        if (failedResult == null)
                        {
                            failedResult = new Dictionary<string, Message>();
                        }

                        if (toBeRetried == null)
                        {
                            toBeRetried = new Dictionary<string, Exception>();
                        }

                        // Each entry's value is read as that key's exception. State transfer
                        // retries without spending a try, timeout and suspected failures retry and
                        // mark the pass as spending one, and anything else is final.
                        foreach (DictionaryEntry resultEntry in result)
                        {
                            string clientKey = (string)resultEntry.Key;
                            Exception exception = (Exception)resultEntry.Value;
                            var stateTransferException = exception as StateTransferException;
                            var retryableOpsException = exception as TimeoutException;
                            var suspectedException = exception as SuspectedException;

                            //Will wait if the bucket id is under state transfer
                            if (stateTransferException != null)
                            {
                                // Blocks until the key's bucket leaves state transfer. needRetry
                                // stays unset here, so a pass that retries only state-transfer
                                // keys does not reduce maxTries.
                                DistributionMgr.Wait(clientKey);
                                failedResult[clientKey] = bulkMessages[clientKey];
                                toBeRetried[clientKey] = stateTransferException;
                            }
                            else if (retryableOpsException != null)
                            {
                                if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCache.StoreMessage()", retryableOpsException.ToString());
                                // The key's original message is taken from bulkMessages, so the
                                // next pass resends the same payload to whichever node then owns
                                // it.
                                failedResult[clientKey] = bulkMessages[clientKey];
                                toBeRetried[clientKey] = retryableOpsException;
                                needRetry = true;
                            }
                            else if (suspectedException != null)
                            {
                                if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCache.StoreMessage()", suspectedException.ToString());
                                failedResult[clientKey] = bulkMessages[clientKey];
                                toBeRetried[clientKey] = suspectedException;
                                needRetry = true;
                            }
                            else
                            {
                                // Final failure: the key is reported with this exception and not
                                // resent.
                                recieved.Add(clientKey, exception);
                            }
                        }
                    }
                }

                #endregion

                // The failed keys become the next pass's input; with no failures this is null and
                // the loop ends. maxTries drops at most once per pass, however many keys failed.
                // Example with 3 nodes, not above DEFAULT_BUCKET_SIZE: maxTries is 2; key b times
                // out, is resent with maxTries 1, times out again, maxTries becomes 0 and the loop
                // stops.
                bulkMessages = failedResult;
                if (needRetry)
                    maxTries--;
            }
            while (bulkMessages != null && bulkMessages.Count > 0 && maxTries > 0);

            // Keys still pending after the last allowed pass are reported with the exception from
            // that pass. recieved and toBeRetried are created together with failedResult, so a
            // pending set implies both exist.
            if (bulkMessages != null && recieved != null && toBeRetried != null)
            {
                foreach (DictionaryEntry entry in bulkMessages)
                    recieved.Add((string)entry.Key, (Exception)toBeRetried[entry.Key]);
            }
            return recieved;
        }

       

        #region Event Messages Processing Methods

        /// <summary>
        /// Waits until the node is Initializing or Running, then runs the assignment on the local
        /// internal cache only; no other member is contacted.
        /// </summary>
        public override bool AssignPendingEventMessages(int numberOfMessages)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("Partitioned.BulkAssignmentOperation", "Begin");

            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            return _internalCache.AssignPendingEventMessages(numberOfMessages);
        }

        /// <summary>
        /// Like AssignPendingEventMessages: a status wait, then the local internal cache alone
        /// applies the topic-wise auto-acknowledgements.
        /// </summary>
        public override void PerformAutoAckOfEventMessages(TopicWiseAutoAckMessages bulkAutoAckEventMessages)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("Partitioned.PerformAutoAckOfEventMessages", "Begin");

            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            _internalCache.PerformAutoAckOfEventMessages(bulkAutoAckEventMessages);
        }

        #endregion

        #region/    --- IDataStructureProvider ---/

        /// <summary>
        /// Routes the list add to the node owning the list name, with the same retry rules as the
        /// other data-type methods. In this method there is no settle-time sleep after a node
        /// drops.
        /// </summary>
        public override CollectionResponseBase ListAddWithoutIndex(ListAddWithoutIndexOperation operation, OperationContext context)
        {
            // Stays null until an attempt succeeds; the remote branch assigns the owner's reply
            // as-is.
            CollectionResponseBase result = null;
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListAddWithoutIndex", "begins");
            // Data-type operations wait for Running only, so they block while this node is still
            // Initializing.
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            // Allows exactly one timeout retry per call. A SuspectedException also clears it, so a
            // timeout that follows a node failure is rethrown at once.
            bool doRetry = true;
            // Same cap as StoreMessage, but here only suspected failures spend it; state-transfer
            // and timeout retries leave it unchanged.
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    // A plain Exception is thrown, and none of the catch blocks below handle that
                    // type, so a missing owner ends the call at once instead of retrying.
                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    // Owner is this node: the virtual hook performs the add, then write-behind is
                    // queued with OpCode.CollectionAdd. Write-behind is queued only on this
                    // branch; the remote branch just sends the operation.
                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        result = LocalListAddWithoutIndex(operation, context);

                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionAdd, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.AddWithoutIndex, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Remote owner: the add travels as a ListClusterOperation with
                        // ListOpCodes.AddWithoutIndex under OpCodes.ListOperation. The reply is
                        // cast directly, so a reply of another type raises InvalidCastException,
                        // which no catch here retries.
                        result = (CollectionResponseBase)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    // Inside a do-while, continue jumps to the while test, so this state-transfer
                    // retry happens only while maxTries > 0. It waits for the name's bucket first
                    // and does not reduce maxTries.
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListAddWithoutIndex()", exp.ToString());
                    // First timeout retries through the while test; a second one, or one after a
                    // suspected failure, is rethrown.
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListAddWithoutIndex()", exp.ToString());
                    // The try is spent before the check. With 3 nodes, 2 tries allow one retry
                    // and rethrow on the second suspected failure.
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries <= 0) throw;
                    continue;
                }

                // Success leaves the loop; every retry path uses continue instead of reaching
                // here.
                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual so a derived cache can change how this node executes the add. The routing loop
        /// calls it only when this node owns the list.
        /// </summary>
        protected virtual CollectionResponseBase LocalListAddWithoutIndex(ListAddWithoutIndexOperation operation, OperationContext context)
        {
            return _internalCache.ListAddWithoutIndex(operation, context);
        }

        /// <summary>
        /// Inserts an item relative to a pivot in the list named operation.Name on that list's
        /// owner. Unlike ListAddWithoutIndex, a SuspectedException sleeps for
        /// _serverFailureWaitTime before the next try, and the rethrow happens only when maxTries
        /// reaches exactly 0.
        /// </summary>
        public override CollectionResponse<bool> ListAddWithPivot(ListAddWithPivotOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListAddWithPivot", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            CollectionResponse<bool> result = null;
            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local path: the virtual hook, then write-behind with
                        // OpCode.CollectionAdd, the same code the plain add queues.
                        result = LocalListAddWithPivot(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionAdd, context);
                    }
                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.AddWithPivot, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Sent as ListOpCodes.AddWithPivot wrapped in a ListClusterOperation, with
                        // a NonBlocking response type.
                        result = (CollectionResponse<bool>)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);
                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListAddWithPivot()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListAddWithPivot()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    // Example with 3 nodes, not above DEFAULT_BUCKET_SIZE: maxTries starts at 2.
                    // The first suspected failure sleeps and leaves 1; the second sleeps, leaves 0
                    // and is rethrown.
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local pivot insert, called only when this node owns the list.
        /// </summary>
        protected virtual CollectionResponse<bool> LocalListAddWithPivot(ListAddWithPivotOperation operation, OperationContext context)
        {
            return _internalCache.ListAddWithPivot(operation, context);
        }

        /// <summary>
        /// Reads a range of list items from the owner of the list name. As a read, it uses the
        /// internal cache directly, with no overridable hook and no write-behind.
        /// </summary>
        public override CollectionGetResponse ListGetBulk(ListGetBulkOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListGetBulk", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            CollectionGetResponse result = null;
            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    // Local read: no hook and no write-behind, since nothing changes.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.ListGetBulk(operation, context);
                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.GetBulk, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Sent as ListOpCodes.GetBulk; the owner's reply is cast to
                        // CollectionGetResponse.
                        result = (CollectionGetResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);
                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListGetBulk()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListGetBulk()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Removes list items by value on the list's owner; the response type is
        /// CollectionResponse&lt;int&gt;. Retry rules match ListAddWithPivot, including the sleep
        /// after a suspected failure.
        /// </summary>
        public override CollectionResponse<int> ListRemoveWithoutIndex(ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListRemoveWithoutIndex", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            CollectionResponse<int> result = null;
            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local path: the virtual hook removes, then write-behind is queued with
                        // OpCode.CollectionRemove.
                        result = LocalListRemoveWithoutIndex(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionRemove, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.RemoveWithoutIndex, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Sent as ListOpCodes.RemoveWithoutIndex in a ListClusterOperation.
                        result = (CollectionResponse<int>)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListRemoveWithoutIndex()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListRemoveWithoutIndex()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local value-based remove.
        /// </summary>
        protected virtual CollectionResponse<int> LocalListRemoveWithoutIndex(ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            return _internalCache.ListRemoveWithoutIndex(operation, context);
        }

        /// <summary>
        /// Removes a list item by position on the list's owner. It uses the same loop and the same
        /// CollectionRemove write-behind code as the value-based remove, but travels as
        /// ListOpCodes.RemoveWithIndex.
        /// </summary>
        public override CollectionResponseBase ListRemoveWithIndex(ListRemoveWithIndexOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListRemoveWithIndex", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionResponseBase result = null;
            do
            {

                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local positional remove through its hook, followed by write-behind.
                        result = LocalListRemoveWithIndex(operation, context);

                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionRemove, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.RemoveWithIndex, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Remote positional remove; the reply is cast to CollectionResponseBase.
                        result = (CollectionResponseBase)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListRemoveWithIndex()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListRemoveWithIndex()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local positional remove.
        /// </summary>
        protected virtual CollectionResponseBase LocalListRemoveWithIndex(ListRemoveWithIndexOperation operation, OperationContext context)
        {
            return _internalCache.ListRemoveWithIndex(operation, context);
        }

        /// <summary>
        /// Inserts at a position in the list on its owner. Within this class, its local path is the
        /// only one that queues write-behind with OpCode.CollectionInsert.
        /// </summary>
        public override InsertCollectionResponse ListInsertWithIndex(ListInsertWithIndexOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListInsertWithIndex", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            InsertCollectionResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local insert through the hook, then write-behind with CollectionInsert.
                        result = LocalListInsertWithIndex(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionInsert, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.InsertWithIndex, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Sent as ListOpCodes.InsertWithIndex; the reply is cast to
                        // InsertCollectionResponse.
                        result = (InsertCollectionResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);
                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListInsertWithIndex()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListInsertWithIndex()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local positional insert.
        /// </summary>
        protected virtual InsertCollectionResponse LocalListInsertWithIndex(ListInsertWithIndexOperation operation, OperationContext context)
        {
            return _internalCache.ListInsertWithIndex(operation, context);
        }

        /// <summary>
        /// Searches the list on its owner and returns an int. result starts at 0 and is replaced by
        /// the local or remote answer.
        /// </summary>
        public override int ListSearch(ListSearchOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListSearch", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            int result = 0;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    // Local search reads the internal cache directly; nothing is written back.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.ListSearch(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.Search, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // (int) unboxes the reply: a null reply throws NullReferenceException and
                        // a reply of another type throws InvalidCastException. Neither is among
                        // the retried exceptions.
                        result = (int)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListSearch()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListSearch()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Fetches one list item from the owner of the list name. It is a read, so there is no hook
        /// and no write-behind; the retry rules are those of the other data-type methods.
        /// </summary>
        public override CollectionGetResponse ListGetItem(ListGetItemOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ListGetItem", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionGetResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    // Local item read straight from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.ListGetItem(operation, context);
                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.ListClusterOperation(Caching.DataTypes.Enums.ListOpCodes.GetItem, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.ListOperation, clusterOperation);
                        // Sent as ListOpCodes.GetItem; the reply is cast to CollectionGetResponse.
                        result = (CollectionGetResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListGetItem()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ListGetItem()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Adds entries to the dictionary named operation.Name on its owner. The local path queues
        /// write-behind through PerformWriteBehindForDictionaryAdd instead of the generic data-type
        /// method, since dictionaries have their own write-behind shape.
        /// </summary>
        public override InsertDictionaryResponse DictionaryAdd(DictionaryAddOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.DictionaryAdd", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            InsertDictionaryResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local add through the virtual hook, then the dictionary-specific
                        // write-behind.
                        result = LocalDictionaryAdd(operation, context);
                        PerformWriteBehindForDictionaryAdd(operation, result, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.DictionaryClusterOperation(Caching.DataTypes.Enums.DictionaryOpCodes.Add, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.DictionaryOperation, clusterOperation);
                        // Sent as a DictionaryClusterOperation with DictionaryOpCodes.Add under
                        // OpCodes.DictionaryOperation.
                        result = (InsertDictionaryResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryAdd()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryAdd()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local dictionary add.
        /// </summary>
        protected virtual InsertDictionaryResponse LocalDictionaryAdd(DictionaryAddOperation operation, OperationContext context)
        {
            return _internalCache.DictionaryAdd(operation, context);
        }

        /// <summary>
        /// Removes dictionary entries on the owner; the response is a
        /// DictionaryResponse&lt;int&gt;. The local path queues write-behind through
        /// PerformWriteBehindForDictionaryRemove.
        /// </summary>
        public override DictionaryResponse<int> DictionaryRemove(DictionaryRemoveOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.DictionaryRemove", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            DictionaryResponse<int> result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local remove through the hook, then the dictionary-specific
                        // write-behind.
                        result = LocalDictionaryRemove(operation, context);
                        PerformWriteBehindForDictionaryRemove(operation, result, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.DictionaryClusterOperation(Caching.DataTypes.Enums.DictionaryOpCodes.Remove, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.DictionaryOperation, clusterOperation);
                        // Sent as DictionaryOpCodes.Remove in a DictionaryClusterOperation.
                        result = (DictionaryResponse<int>)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryRemove()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryRemove()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local dictionary remove.
        /// </summary>
        protected virtual DictionaryResponse<int> LocalDictionaryRemove(DictionaryRemoveOperation operation, OperationContext context)
        {
            return _internalCache.DictionaryRemove(operation, context);
        }

        /// <summary>
        /// Reads dictionary entries from the owner. A missing owner throws with the shorter message
        /// that the read methods use, and like every such throw here it is not retried.
        /// </summary>
        public override CollectionGetResponse DictionaryGet(DictionaryGetOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.DictionaryGet", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionGetResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local read from the internal cache; nothing is queued for write-behind.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.DictionaryGet(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.DictionaryClusterOperation(Caching.DataTypes.Enums.DictionaryOpCodes.Get, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.DictionaryOperation, clusterOperation);
                        // Sent as DictionaryOpCodes.Get; the reply is cast to
                        // CollectionGetResponse.
                        result = (CollectionGetResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryGet()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryGet()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Checks for keys in the owner's dictionary and returns a bool, false until an attempt
        /// succeeds.
        /// </summary>
        public override bool DictionaryContains(DictionaryContainsOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.DictionaryContains", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            bool result = false;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local check reads the internal cache directly.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.DictionaryContains(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.DictionaryClusterOperation(Caching.DataTypes.Enums.DictionaryOpCodes.Contains, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.DictionaryOperation, clusterOperation);
                        // (bool) unboxes the reply, so a null or non-bool reply throws instead of
                        // being retried.
                        result = (bool)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryContains()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.DictionaryContains()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Appends to the queue named operation.Name on its owner. The local path queues
        /// write-behind with OpCode.CollectionAdd, the same code the list adds use.
        /// </summary>
        public override CollectionResponse<bool> QueueEnqueue(QueueEnqueueOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.QueueEnqueue", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionResponse<bool> result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local enqueue through the virtual hook, then write-behind.
                        result = LocalQueueEnqueue(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionAdd, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.QueueClusterOperation(Caching.DataTypes.Enums.QueueOpCodes.Enqueue, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.QueueOperation, clusterOperation);
                        // Sent as a QueueClusterOperation with QueueOpCodes.Enqueue under
                        // OpCodes.QueueOperation.
                        result = (CollectionResponse<bool>)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueEnqueue()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueEnqueue()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local enqueue.
        /// </summary>
        protected virtual CollectionResponse<bool> LocalQueueEnqueue(QueueEnqueueOperation operation, OperationContext context)
        {
            return _internalCache.QueueEnqueue(operation, context);
        }

        /// <summary>
        /// Queues the given data-type write-behind operations as one task owned by this node,
        /// created in the Execute state. The task id joins the local address text and
        /// NextSequence() with a colon; for example, an address text A and sequence 42 give "A:42".
        /// </summary>
        internal override void WriteBehindForDataTypes(DSWriteToDataTypeOperation[] dsOperations, OperationContext context)
        {
            string operationId = this.Cluster.LocalAddress.ToString() + ":" + this.NextSequence().ToString();
            AddWriteBehindTaskForDataTypes(this.Cluster.LocalAddress, dsOperations, operationId, DatasourceProviders.WriteBehindAsyncProcessor.TaskState.Execute, context);
        }

        /// <summary>
        /// Dequeue changes the queue, so unlike the peek and search reads it goes through a virtual
        /// hook and queues write-behind with OpCode.CollectionRemove.
        /// </summary>
        public override CollectionResponseBase QueueDequeue(QueueDequeueOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.QueueDequeue", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionResponseBase result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local dequeue through the hook, followed by write-behind.
                        result = LocalQueueDequeue(operation, context);

                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionRemove, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.QueueClusterOperation(Caching.DataTypes.Enums.QueueOpCodes.Dequeue, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.QueueOperation, clusterOperation);
                        // Sent as QueueOpCodes.Dequeue; the reply is cast to
                        // CollectionResponseBase.
                        result = (CollectionResponseBase)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueDequeue()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueDequeue()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);

                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local dequeue.
        /// </summary>
        protected virtual CollectionResponseBase LocalQueueDequeue(QueueDequeueOperation operation, OperationContext context)
        {
            return _internalCache.QueueDequeue(operation, context);
        }

        /// <summary>
        /// Reads the head of the queue on its owner without removing it, so there is no hook and no
        /// write-behind.
        /// </summary>
        public override CollectionGetResponse QueuePeek(QueuePeekOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.QueuePeek", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionGetResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local peek from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.QueuePeek(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.QueueClusterOperation(Caching.DataTypes.Enums.QueueOpCodes.Peek, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.QueueOperation, clusterOperation);
                        // Sent as QueueOpCodes.Peek; the reply is cast to CollectionGetResponse.
                        result = (CollectionGetResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueuePeek()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueuePeek()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Searches the queue on its owner and returns a bool, false until an attempt succeeds.
        /// </summary>
        public override bool QueueSearch(QueueSearchOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.QueueSearch", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            bool result = false;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local search from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.QueueSearch(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.QueueClusterOperation(Caching.DataTypes.Enums.QueueOpCodes.Search, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.QueueOperation, clusterOperation);
                        // Sent as QueueOpCodes.Search; the bool reply is unboxed directly.
                        result = (bool)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueSearch()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.QueueSearch()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Adds to the hash set named operation.Name on its owner. The local path queues
        /// write-behind with OpCode.CollectionAdd.
        /// </summary>
        public override InsertCollectionResponse HashSetAdd(HashSetAddOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.HashSetAdd", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            InsertCollectionResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local add through the virtual hook, then write-behind.
                        result = LocalHashSetAdd(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionAdd, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.HashSetClusterOperation(Caching.DataTypes.Enums.HashSetOpCodes.Add, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.HashSetOperation, clusterOperation);
                        // Sent as a HashSetClusterOperation with HashSetOpCodes.Add under
                        // OpCodes.HashSetOperation.
                        result = (InsertCollectionResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetAdd()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetAdd()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local hash-set add.
        /// </summary>
        protected virtual InsertCollectionResponse LocalHashSetAdd(HashSetAddOperation operation, OperationContext context)
        {
            return _internalCache.HashSetAdd(operation, context);
        }

        /// <summary>
        /// Removes random members from the hash set on its owner. Its response type,
        /// InsertCollectionResponse, is the same as the add's, and the local path queues
        /// CollectionRemove write-behind.
        /// </summary>
        public override InsertCollectionResponse HashSetRemoveRandom(HashSetRemoveRandomOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.HashSetRemoveRandom", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            InsertCollectionResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local random remove through LocalHashSetRemoveRandom, then write-behind.
                        result = LocalHashSetRemoveRandom(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionRemove, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.HashSetClusterOperation(Caching.DataTypes.Enums.HashSetOpCodes.RemoveRandom, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.HashSetOperation, clusterOperation);
                        // Sent as HashSetOpCodes.RemoveRandom.
                        result = (InsertCollectionResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetRemoveRandom()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetRemoveRandom()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Removes given members from the hash set on its owner; the response is a
        /// CollectionResponse&lt;int&gt;.
        /// </summary>
        public override CollectionResponse<int> HashSetRemove(HashSetRemoveOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.HashSetRemove", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionResponse<int> result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local remove through the hook, then write-behind with CollectionRemove.
                        result = LocalHashSetRemove(operation, context);
                        PerformWriteBehindForDataTypes(operation, result, OpCode.CollectionRemove, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.HashSetClusterOperation(Caching.DataTypes.Enums.HashSetOpCodes.Remove, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.HashSetOperation, clusterOperation);
                        // Sent as HashSetOpCodes.Remove.
                        result = (CollectionResponse<int>)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetRemove()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetRemove()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local hash-set remove.
        /// </summary>
        protected virtual CollectionResponse<int> LocalHashSetRemove(HashSetRemoveOperation operation, OperationContext context)
        {
            return _internalCache.HashSetRemove(operation, context);
        }

        /// <summary>
        /// Virtual hook for the local random remove.
        /// </summary>
        protected virtual InsertCollectionResponse LocalHashSetRemoveRandom(HashSetRemoveRandomOperation operation, OperationContext context)
        {
            return _internalCache.HashSetRemoveRandom(operation, context);
        }

        /// <summary>
        /// Reads members of the hash set from its owner. It takes a HashSetGetRandomOperation,
        /// which travels as HashSetOpCodes.Get, and queues no write-behind.
        /// </summary>
        public override CollectionGetResponse HashSetGet(HashSetGetRandomOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.HashSetGet", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionGetResponse result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local read from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.HashSetGet(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.HashSetClusterOperation(Caching.DataTypes.Enums.HashSetOpCodes.Get, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.HashSetOperation, clusterOperation);
                        // The reply is cast to CollectionGetResponse.
                        result = (CollectionGetResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetGet()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetGet()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Checks hash-set membership on the owner and returns a bool, false until an attempt
        /// succeeds.
        /// </summary>
        public override bool HashSetContains(HashSetContainsOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.HashSetContains", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            bool result = false;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local check from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.HashSetContains(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.HashSetClusterOperation(Caching.DataTypes.Enums.HashSetOpCodes.Contains, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.HashSetOperation, clusterOperation);
                        // Sent as HashSetOpCodes.Contains; the reply is unboxed as bool.
                        result = (bool)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetContains()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.HashSetContains()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Clears any collection type through a CollectionClusterOperation rather than a
        /// type-specific one. The local path uses the LocalClearCollection hook but queues no
        /// write-behind in this method.
        /// </summary>
        public override CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.ClearCollection", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;
            CollectionResponseBase result = null;
            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local clear through the overridable hook.
                        result = LocalClearCollection(operation, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting

                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CollectionClusterOperation(Caching.DataTypes.Enums.CollectionOpCodes.Clear, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.CollectionOperation, clusterOperation);
                        // Sent as CollectionOpCodes.Clear under OpCodes.CollectionOperation.
                        result = (CollectionResponseBase)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ClearCollection()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.ClearCollection()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Virtual hook for the local clear.
        /// </summary>
        protected virtual CollectionResponseBase LocalClearCollection(CollectionOperation operation, OperationContext context)
        {
            return _internalCache.ClearCollection(operation, context);
        }

        /// <summary>
        /// Returns the element count of any collection type from its owner; result starts at 0.
        /// </summary>
        public override int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.GetCollectionCount", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            int result = 0;
            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local count from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.GetCollectionCount(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CollectionClusterOperation(Caching.DataTypes.Enums.CollectionOpCodes.GetCount, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.CollectionOperation, clusterOperation);
                        // Sent as CollectionOpCodes.GetCount; the reply is unboxed as int.
                        result = (int)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.GetCollectionCount()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.GetCollectionCount()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Fetches one chunk of a collection's contents from its owner; it is a read, so there is
        /// no hook and no write-behind.
        /// </summary>
        public override GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.GetCollectionChunk", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            GetCollectionChunkResponseBase result = null;
            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");
                    if (node == null)
                        throw new Exception("No target node available.");

                    #region node is local node

                    // Local chunk from the internal cache.
                    if (node.CompareTo(LocalAddress) == 0)
                        result = _internalCache.GetCollectionChunk(operation, context);

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CollectionClusterOperation(Caching.DataTypes.Enums.CollectionOpCodes.GetChunk, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.CollectionOperation, clusterOperation);
                        // Sent as CollectionOpCodes.GetChunk; the reply is cast to
                        // GetCollectionChunkResponseBase.
                        result = (GetCollectionChunkResponseBase)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.GetCollectionChunkResponse()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.GetCollectionChunkResponse()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }


        /// <summary>
        /// Virtual hook for local counter changes, called by CounterOperations only when this node
        /// owns the counter.
        /// </summary>
        protected virtual CounterResponse LocalCounterOperations(CounterOperation operation, OperationContext context)
        {
            return _internalCache.CounterOperations(operation, context);
        }

        /// <summary>
        /// Virtual hook for local counter reads, called by CounterGetOperation only when this node
        /// owns the counter.
        /// </summary>
        protected virtual CounterResponse LocalCounterGetOperation(CounterGetOperation operation, OperationContext context)
        {
            return _internalCache.CounterGetOperation(operation, context);
        }


        /// <summary>
        /// Creates, deletes or increments the counter named operation.Name on its owner. The local
        /// path queues write-behind through PerformWriteBehindForCounters, and the retry rules are
        /// those of the other data-type methods.
        /// </summary>
        public override CounterResponse CounterOperations(CounterOperation operation, OperationContext context)
        {
            CounterResponse result = null;

            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.CounterOperations", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local change through the hook, then counter write-behind with the
                        // response it produced.
                        result = LocalCounterOperations(operation, context);

                        PerformWriteBehindForCounters(operation, result, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = null;
                        // Only Create, Delete and Increment map to a CounterOpCodes value here;
                        // for any other OpType clusterOperation stays null when the Function is
                        // built.
                        switch (operation.OperationType)
                        {

                            case CounterOperation.OpType.Create:
                                clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CounterClusterOperation(Caching.DataTypes.Enums.CounterOpCodes.Create, operation, context);
                                break;
                            case CounterOperation.OpType.Delete:
                                clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CounterClusterOperation(Caching.DataTypes.Enums.CounterOpCodes.Delete, operation, context);
                                break;
                            case CounterOperation.OpType.Increment:
                                clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CounterClusterOperation(Caching.DataTypes.Enums.CounterOpCodes.Increment, operation, context);
                                break;
                        }                        
                        // Call cache impl

                        Function func = new Function((int)OpCodes.CounterOperation, clusterOperation);
                        // Sent under OpCodes.CounterOperation; the reply is cast to
                        // CounterResponse.
                        result = (CounterResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.CounterOperations()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.CounterOperations()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        /// <summary>
        /// Reads a counter from its owner. The local path goes through the LocalCounterGetOperation
        /// hook, queues no write-behind, and the remote path sends CounterOpCodes.Get.
        /// </summary>
        public override CounterResponse CounterGetOperation(CounterGetOperation operation, OperationContext context)
        {
            CounterResponse result = null;

            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PartitionedCommonBase.CounterGetOperation", "begins");
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            bool doRetry = true;
            int maxTries = (Stats.Nodes.Count > DEFAULT_BUCKET_SIZE) ? DEFAULT_BUCKET_SIZE : Stats.Nodes.Count - 1;

            do
            {
                try
                {
                    // Get the node from where data is to be fetched
                    Address node = GetTargetNode(operation.Name, "");

                    if (node == null)
                        throw new Exception("No target node available to accommodate the data.");

                    #region node is local node

                    if (node.CompareTo(LocalAddress) == 0)
                    {
                        // Local read through the overridable hook.
                        result = LocalCounterGetOperation(operation, context);
                    }

                    #endregion node is local node
                    else
                    {
                        #region node is remote

                        //params setting
                        Caching.DataTypes.Operations.ClusterDataTypesOperationBase clusterOperation = new Alachisoft.NCache.Caching.Collections.ClusterOperations.CounterClusterOperation(Caching.DataTypes.Enums.CounterOpCodes.Get, operation, context);

                        // Call cache impl
                        Function func = new Function((int)OpCodes.CounterOperation, clusterOperation);
                        // The reply is cast to CounterResponse.
                        result = (CounterResponse)this.Cluster.SendMessage(node, func, (byte)ResponseType.NonBlocking, Alachisoft.NCache.Common.Enum.Priority.Normal);

                        #endregion node is remote
                    }
                }
                catch (StateTransferException exc)
                {
                    DistributionMgr.Wait(operation.Name);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException exp)
                {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.CounterGetOperation()", exp.ToString());
                    if (doRetry)
                    {
                        doRetry = false;
                        continue;
                    }
                    else
                        throw;
                }
                catch (SuspectedException exp)
                {
                    doRetry = false; //to stop wasting time in doing a retry if we know that the node has failed.

                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedCommonBase.CounterGetOperation()", exp.ToString());
                    /* following call also takes into account the cluster settle time 
                     * when a node leaves */
                    Thread.Sleep(_serverFailureWaitTime);
                    maxTries -= 1; //Attempted, reducing counter.
                    if (maxTries == 0) throw;
                    continue;
                }

                break;
            }
            while (maxTries > 0);

            return result;
        }

        #endregion

        /// <summary>
        /// Adds nothing to the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Base services stop first. Then, only when persistence is enabled, the loading job is
        /// stopped; ?. covers a node that never created one.
        /// </summary>
        internal override void StopServices()
        {
            base.StopServices();

            if (IsPersistenceEnabled)
            {               
                _loadingJob?.Stop();
            }                         
        }

        #region    //    Utility Functions

        /// <summary>
        /// Selects a node based on the specified key
        /// </summary>
        /// <param name="key">key that will be used for distribution /allocation of nodes</param>
        /// <param name="group">Group associated with the key</param>
        /// <returns>Member addres sthe key was mapped to.</returns>
        protected Address GetTargetNode(string key, string group)
        {
            // Every routed operation resolves its owner here. The data-type methods pass an empty
            // group, so only the key or name decides the node, and a null result makes those
            // callers fail at once.
            return DistributionMgr.SelectNode(key, group);
        }

        /// <summary>
        /// Groups a bulk dictionary by owner: the result maps each Address to a Hashtable of that
        /// node's key-value pairs. Keys whose owner is null are left out, and a non-string key is
        /// passed on as null. Example: keys a, b, c with a and c on node1 and b on node2 give
        /// {node1:{a,c}, node2:{b}}. A null bulk gives an empty map.
        /// </summary>
        protected IDictionary GetTargetNodes(IDictionary bulk)
        {
            Hashtable recipientMap = new Hashtable();
            Address recipient = null;

            if (bulk != null)
            {
                foreach (object key in bulk.Keys)
                {
                    recipient = GetTargetNode(key as string, "");

                    if (recipient != null)
                    {
                        // The first key for a node creates that node's inner table; later keys for
                        // the same node join it.
                        if (!recipientMap.Contains(recipient))
                        {
                            recipientMap.Add(recipient, new Hashtable());
                        }
                        Hashtable data = (Hashtable)recipientMap[recipient];
                        if (!data.Contains(key))
                            data.Add(key, bulk[key]);
                    }
                }
            }
            return recipientMap;
        }

        #endregion

        #region Proxy Functions

        /// <summary>
        /// Sends a proxy command to one member and waits for its reply with ResponseType.Get. The
        /// reply is returned as a list of byte arrays; it is null if the reply has another type or
        /// the destination was suspected. Timeouts and other errors propagate to the caller.
        /// </summary>
        internal override List<byte[]> ExecuteProxyCommand(Address destination, string moduleName, string version, string clientID, List<byte[]> payload)
        {
            List<byte[]> response = null;
            try
            {
                int opcode = (int)OpCodes.ProxyCommand;
                // The arguments are positional: module name, version, client id, then payload, so
                // reordering them changes what each index carries.
                object[] args = new object[4];
                args[0] = moduleName;
                args[1] = version;
                args[2] = clientID;
                args[3] = payload;
                Function func = new Function(opcode, args);
                response = this.Cluster.SendMessage(destination, func, (byte)ResponseType.Get, Alachisoft.NCache.Common.Enum.Priority.Normal) as List<byte[]>;
            }
            catch (SuspectedException suspectedException)
            {
                // A departed destination, under either SuspectedException type, is only logged,
                // and the caller receives null.
                if (Context.NCacheLog.IsErrorEnabled) Context.NCacheLog.Error("PartitionedCommonBase.ExecuteProxyCommand", $"{destination} left while Registering notification, Error {suspectedException}");
            }
            catch(Alachisoft.NGroups.SuspectedException suspectedException)
            {
                if (Context.NCacheLog.IsErrorEnabled) Context.NCacheLog.Error("PartitionedCommonBase.ExecuteProxyCommand", $"{destination} left while Registering notification, Error {suspectedException}");

            } 
            catch (Common.Exceptions.TimeoutException tex)
            {
                // Timeouts are logged and then rethrown to the caller.
                if (Context.NCacheLog.IsErrorEnabled) Context.NCacheLog.Error("PartitionedCommonBase.ExecuteProxyCommand", destination + " operation timed out");
                throw tex;
            }
            catch (Exception ex)
            {
                // Any other failure goes to the caller unchanged.
                throw ex; //to the layer above
            }

            return response;
        }

        #endregion

        /// <summary>
        /// Identity a member presents when joining a partitioned cluster; AuthenticateNode admits
        /// only nodes presenting this type. Serialization is forwarded to the Serialize and
        /// Deserialize it inherits, so it adds no fields of its own.
        /// </summary>
        internal class Identity : NodeIdentity, ICompactSerializable
        {
            public Identity(bool hasStorage, int renderPort, IPAddress renderAddress, string mapping = null)
                : base(hasStorage, renderPort, renderAddress, mapping)
            { }

            /// <summary>
            /// Same, with isStartedAsMirror also passed to the base identity.
            /// </summary>
            public Identity(bool hasStorage, int renderPort, IPAddress renderAddress, bool isStartedAsMirror, string mapping = null)
                : base(hasStorage, renderPort, renderAddress, isStartedAsMirror, mapping)
            { }

            #region ICompactSerializable Members

            void ICompactSerializable.Deserialize(CompactReader reader)
            {
                this.Deserialize(reader);
            }

            void ICompactSerializable.Serialize(CompactWriter writer)
            {
                this.Serialize(writer);
            }

            #endregion
        }

        /// <summary>
        /// Partitioned caches use a hash-map based partitioning strategy bound to this instance.
        /// </summary>
        protected override PartitioningStrategy CreatePartitioningStrategy()
        {
            return new HashmapBasedPartitioningStrategy(this);
        }

        /// <summary>
        /// Base value is 0 for any counter name; it is virtual so derived caches can supply their
        /// own.
        /// </summary>
        public virtual Double GetLuceneReplicaCounters(string counterName)
        {
            return 0;
        }

        /// <summary>
        /// Does nothing at this level; virtual for derived caches.
        /// </summary>
        internal virtual void InstallDistributionMap(DistributionInfo distributionInfo)
        { }

        /// <summary>
        /// False when no persistence store is configured; otherwise the store's own setting
        /// decides.
        /// </summary>
        internal override bool IsPersistenceEnabled
        {
            get
            {
                if (_context.DataPersistenceStore != null)
                    return _context.DataPersistenceStore.IsPersistenceEnabled;
                return false;
            }
        }

        #region override IPersistenceDataLoader
        /// <summary>
        /// The buckets the distribution manager says this node is responsible for;
        /// LoadDataFromPersistenceStore uses them as the set to mark and load.
        /// </summary>
        public override System.Collections.ICollection GetFunctionalBuckets()
        {
            return this.DistributionMgr.GetMyFunctionalBucketIds();
        }
        /// <summary>
        /// Asks the store to load each given bucket when this node handles persistence; a null
        /// collection or a non-responsible node does nothing. Buckets the store accepts are
        /// gathered only for logging. Any failure is logged and swallowed, so buckets requested
        /// before it stay requested.
        /// </summary>
        public override void LoadPersistedBucketsData(System.Collections.ICollection bucketIds)
        {
            try
            {
                if (this.IsResponsibleForDataPersistence && bucketIds != null)
                {
                    HashSet<int> filterSet = new HashSet<int>();
                    foreach (int bucketId in bucketIds)
                    {
                        if (_context.DataPersistenceStore.LoadBucketData(bucketId))
                            filterSet.Add(bucketId);
                    }
                    // The accepted list is logged only when more than one bucket was accepted.
                    if (_context.NCacheLog.IsInfoEnabled && filterSet.Count > 1)
                        _context.NCacheLog.Info("LoadPersistedBucketsData", "Loading initiated for buckets: " + string.Join(",", filterSet.ToArray()));
                }
            }
            catch (Exception e)
            {
                NCacheLog.Error("Failed to load data from persistence store due to: " + e.Message);
            }
        }
     
        /// <summary>
        /// Starts the loading job once on any node responsible for persistence. After that, only
        /// the coordinator marks bucket states and triggers loading.
        /// </summary>
        public override void LoadDataFromPersistenceStore()
        {
            if (IsResponsibleForDataPersistence && _loadingJob == null)
            {
                _loadingJob = new DataloadingJob(_context, _context.DataPersistenceStore);
                _loadingJob.Start();
            }

            // Both this test and the one above require IsResponsibleForDataPersistence, so the job
            // created above exists when LoadData is called below.
            if (this.Cluster.IsCoordinator && IsResponsibleForDataPersistence)
            {
                try
                {
                    ICollection bucketIds = GetFunctionalBuckets();

                    if (IsDataPresentInPersistenceStore)
                    {
                        // Until a bucket is loaded, the writes to it are logged, so its load keeps them.
                        foreach (int bucketId in bucketIds)
                            this.InternalCache.SetBucketLoadStatus(bucketId, Alachisoft.NCache.DataPersistence.StorageUnit.Common.DataLoadState.RequiresLoading);
                        _loadingJob.LoadData();
                    }
                    else
                    {
                        // With nothing persisted, every functional bucket is marked Loaded at
                        // once, so no operation waits on them.
                        foreach (int bucketId in bucketIds)
                        {
                            this.InternalCache.SetBucketLoadStatus(bucketId, Alachisoft.NCache.DataPersistence.StorageUnit.Common.DataLoadState.Loaded);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Errors are logged but not rethrown; the loading job already started stays
                    // running.
                    if (NCacheLog.IsErrorEnabled) NCacheLog.Error("LoadDataFromPersistenceStore", e.ToString());
                }
            }
        }

        /// <summary>
        /// Called for each entry read back from the store. It builds an internal persistence
        /// context, indexes the entry for queries when type info exists, and inserts it locally
        /// with its stored version. It returns the insert result, or null when the entry is null or
        /// anything fails; failures are logged.
        /// </summary>
        public override CacheInsResultWithEntry OnCacheEntryLoaded(int bucketId, string key, CacheEntry cacheEntry)
        {
            try
            {
                OperationContext operationContext = new OperationContext();
                operationContext.Add(OperationContextFieldName.PersistenceInternal, true);
                // The store's own write: the store is not asked for the entry again, nor given it back.
                operationContext.Add(OperationContextFieldName.IsPersistenceOperation, true);
                
                if (cacheEntry != null)
                {
                    try
                    {
                        // An indexing failure is logged, but the entry is still inserted
                        // afterwards.
                        if (TypeInfoMap != null)
                        {
                            _context.DataPersistenceStore.PersistedDataIndicesGenerator.PopulateQueryInfo(TypeInfoMap, key, cacheEntry);
                        }
                    }
                    catch(Exception e)
                    {
                        NCacheLog?.Error($"Unable to generate query indices for {key} into cache for bucket: {bucketId}, due to: {e.Message}");
                    }

                    // PRESERVE_VERSION with cacheEntry.Version keeps the version the entry had
                    // when it was persisted.
                    return _internalCache.Insert(key, cacheEntry, false, false, null, cacheEntry.Version, LockAccessType.PRESERVE_VERSION, operationContext);
                }
            }
            catch (Exception e)
            {
                NCacheLog?.Error($"Unable to load bucket data into cache for bucket: {bucketId}, due to: {e.Message}");
            }
            return null;
        }
        /// <summary>
        /// Marks one bucket Loaded. An error is logged and leaves the bucket's status as it was.
        /// </summary>
        public override void OnBucketCompletelyLoaded(int bucketId)
        {
            try
            {
                _internalCache.SetBucketLoadStatus(bucketId, Alachisoft.NCache.DataPersistence.StorageUnit.Common.DataLoadState.Loaded);
            }
            catch (Exception e)
            {
                NCacheLog?.Error($"Unable to load bucket data into cache for bucket: {bucketId}, due to: {e.Message}");
            }
        }

        /// <summary>
        /// Wakes every thread blocked in WaitUntilBucketsCompletelyLoaded; PulseAll is only legal
        /// while holding _waitingMutex, hence the lock.
        /// </summary>
        public override void OnAllBucketsDataLoaded()
        {
            lock (_waitingMutex)
            {
                Monitor.PulseAll(_waitingMutex);
            }

            NCacheLog?.CriticalInfo("Data loaded from persistence store of all the requested buckets.");

            // The per-bucket status dump runs only at info level.
            if (NCacheLog.IsInfoEnabled) 
                InternalCache?.LogLoadingStatusOfBuckets();
            
            try
            {
                if (TypeInfoMap != null)
                {
                    // Summarises query-index errors from persisted data, and only when type info
                    // exists.
                    int error = _context.DataPersistenceStore.PersistedDataIndicesGenerator.GetIndicesErrorCount();
                    if (error > 0)
                        NCacheLog?.Error($"{error} error(s) occurred while generating query indices of persisted data.");
                    else
                        NCacheLog?.CriticalInfo($"Query indices for all persisted data generated successfully.");
                }
            }
            catch (Exception e)
            {
                NCacheLog?.Error("Unable to Log persisted data indices error info, due to: " + e.Message);
            }
        }

        /// <summary>
        /// Reads an entry from the local internal cache as an internal cache operation. An entry
        /// with an external dependency is reported as absent, null, the same as a missing key.
        /// </summary>
        public override CacheEntry GetCacheEntry(string key)
        {
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            context.Add(OperationContextFieldName.InternalOperation, true);
            CacheEntry entry = InternalCache.Get(key, context);
            if (entry != null && entry.HasExternalDependency)
                return null;
            return entry;
        }

        /// <summary>
        /// Delegates to the internal cache's per-bucket load status.
        /// </summary>
        public override bool IsBucketLoaded(int bucketId)
        {
            return InternalCache.IsBucketLoaded(bucketId);
        }

        /// <summary>
        /// When cache capacity grows and some bucket earlier failed to load because the cache was
        /// full, loading is triggered again.
        /// </summary>
        internal override void OnCacheSizeIncreased()
        {
            if (IsResponsibleForDataPersistence && _context.DataPersistenceStore.IsAnyBucketFailedDuetoCacheFull)
            {
                _loadingJob?.LoadData();
            }
        }

        /// <summary>
        /// Blocks the caller until OnAllBucketsDataLoaded pulses _waitingMutex, or throws
        /// OperationFailedException. With no context or no store it returns at once.
        /// </summary>
        protected void WaitUntilBucketsCompletelyLoaded()
        {
            lock (_waitingMutex)
            {
                if (_context != null && _context.DataPersistenceStore != null)
                {
                    // A bucket that failed because the cache was full cannot finish, so the call
                    // fails at once instead of waiting.
                    if (_context.DataPersistenceStore.IsAnyBucketFailedDuetoCacheFull)
                    {
                        throw new OperationFailedException(ErrorCodes.Persistence.FAILED_TO_LOAD_FROM_PERSISTENCERESOURCE_CACHE_FULL,
                            ErrorMessages.GetErrorMessage(ErrorCodes.Persistence.FAILED_TO_LOAD_FROM_PERSISTENCERESOURCE_CACHE_FULL));                        
                    }
                    // Monitor.Wait releases the lock while it waits, which lets
                    // OnAllBucketsDataLoaded enter and pulse. The limit is
                    // BucketsLoadWaitTimeoutInterval seconds; for example, 30 waits up to 30
                    // seconds and then throws LOADING_FROM_PERSISTENCE_RESOURCE_TIMED_OUT.
                    if (!Monitor.Wait(_waitingMutex, TimeSpan.FromSeconds(_context.DataPersistenceStore.BucketsLoadWaitTimeoutInterval)))
                    {
                        throw new OperationFailedException(ErrorCodes.Persistence.LOADING_FROM_PERSISTENCE_RESOURCE_TIMED_OUT,
                            ErrorMessages.GetErrorMessage(ErrorCodes.Persistence.LOADING_FROM_PERSISTENCE_RESOURCE_TIMED_OUT));                        
                    }
                }
            }
        }

        #endregion override IPersistenceDataLoader

        #region IQueryableStorage

        /// <summary>
        /// While this node handles persistence and any bucket is still loading, the reader blocks
        /// in WaitUntilBucketsCompletelyLoaded so the query runs over all persisted data. Otherwise
        /// it goes straight to the base implementation.
        /// </summary>
        public override Alachisoft.NCache.Common.DataStructures.Clustered.ClusteredList<ReaderResultSet> ExecuteReader(string query, IDictionary values, bool getData, int chunkSize, bool isInproc, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.ExecuteReader(query, values, getData, chunkSize, isInproc, operationContext);
        }

        /// <summary>
        /// Same loading gate as ExecuteReader before the continuous-query reader is registered and
        /// run by the base.
        /// </summary>
        public override List<ReaderResultSet> ExecuteReaderCQ(string query, IDictionary values, bool getData, int chunkSize, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters, bool isInproc)
        {

            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.ExecuteReaderCQ(query, values, getData, chunkSize, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters, isInproc);
        }
        #endregion

        #region IIndexableStorage
        /// <summary>
        /// Group data also waits for loading first, so entries still being loaded are not missed.
        /// </summary>
        public override HashVector GetGroupData(string group, string subGroup, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.GetGroupData(group, subGroup, operationContext);
        }

        /// <summary>
        /// Same loading gate before group keys are collected.
        /// </summary>
        public override ArrayList GetGroupKeys(string group, string subGroup, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.GetGroupKeys(group, subGroup, operationContext);
        }

        /// <summary>
        /// Tag lookups wait for loading too, since tagged entries may still be in the store.
        /// </summary>
        internal override System.Collections.ICollection GetTagKeys(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.GetTagKeys(tags, comparisonType, operationContext);
        }

        /// <summary>
        /// Same loading gate before tag data is collected.
        /// </summary>
        public override HashVector GetTagData(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.GetTagData(tags, comparisonType, operationContext);
        }

        /// <summary>
        /// Removal by tags waits for loading, so entries still in the store are not left out of the
        /// removal.
        /// </summary>
        public override Hashtable Remove(string[] tags, TagComparisonType comparisonType, bool notify, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.Remove(tags, comparisonType, notify, operationContext);
        }

        /// <summary>
        /// Same loading gate before removal by group and subgroup.
        /// </summary>
        public override Hashtable Remove(string group, string subGroup, bool notify, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.Remove(group, subGroup, notify, operationContext);
        }

        /// <summary>
        /// Same loading gate before the query search.
        /// </summary>
        public override QueryResultSet Search(string query, IDictionary values, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.Search(query, values, operationContext);
        }

        /// <summary>
        /// Same loading gate before the continuous-query search.
        /// </summary>
        public override QueryResultSet SearchCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.SearchCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }

        /// <summary>
        /// Same loading gate before the entry-returning search.
        /// </summary>
        public override QueryResultSet SearchEntries(string query, IDictionary values, OperationContext operationContext)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.SearchEntries(query, values, operationContext);
        }

        /// <summary>
        /// Same loading gate before the continuous-query entry search.
        /// </summary>
        public override QueryResultSet SearchEntriesCQ(string query, IDictionary values, string clientUniqueId, string clientId, bool notifyAdd, bool notifyUpdate, bool notifyRemove, OperationContext operationContext, QueryDataFilters datafilters)
        {
            if (_context.CacheImpl.IsResponsibleForDataPersistence && this.IsAnyBucketLoadingData)
            {
                WaitUntilBucketsCompletelyLoaded();
            }
            return base.SearchEntriesCQ(query, values, clientUniqueId, clientId, notifyAdd, notifyUpdate, notifyRemove, operationContext, datafilters);
        }
        #endregion

        /// <summary>
        /// Moves the module-distribution latch between its two states, passing the new status first
        /// and the other second to SetStatusBit. Any other status byte is ignored.
        /// </summary>
        internal override void SetMapGenerationStatus(byte status)
        {
            switch (status)
            {
                case NodeMapGenerated:
                    _moduleDistributionStatusLatch.SetStatusBit(NodeMapGenerated, NodeUndergoingModuleDistribution);
                    break;

                case NodeUndergoingModuleDistribution:
                    _moduleDistributionStatusLatch.SetStatusBit(NodeUndergoingModuleDistribution, NodeMapGenerated);
                    break;
            }
        }
    }
}
