/*
 * Routes key, collection and polling notification registrations in a partitioned cluster where
 * each partition has a replica. The single-key and collection methods find the node that owns the
 * key's bucket. On the local node they apply the request through the matching handle method and
 * then call Replicate; otherwise they send a Function with the matching opcode to the owner, whose
 * handler applies it to the internal cache. Single-key and collection calls loop until they
 * succeed: they retry after a suspected failure or a state transfer and rethrow timeouts. Bulk
 * calls group keys by owner and send one request per node without retrying, and the remaining
 * members read, install and print the hash, bucket-ownership and mirror maps held by the
 * distribution manager.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common.Mirroring;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Internal cache implementation supporting 
    /// notification and collectable object
    /// </summary>
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener,
        Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler
    {
        /// <summary>
        /// ReplicaHandler
        /// </summary>
        private EnumerationDataChunk handleGetNextChunk(Address src, object info)
        {
            // The info argument is expected to be an object array holding the enumeration pointer
            // at index 0 and the operation context at index 1. UseObjectPool is switched off on
            // that context before the internal cache reads the next chunk for the pointer.
            Object[] parameters = info as Object[];
            EnumerationPointer pointer = parameters[0] as EnumerationPointer;
            OperationContext operationContext = parameters[1] as OperationContext;
            operationContext.UseObjectPool = false;
            return this.InternalCache.GetNextChunk(pointer, operationContext);
        }

        /// <summary>
        /// ReplicaHandler
        /// </summary>
        private object handleKeyList()
        {
            // Returns the local key set, allowing the cluster timeout (converted to int) for the
            // call. On failure the exception is rethrown only when _clusteredExceptions is set;
            // otherwise the method falls through and returns null.
            try
            {
                return MiscUtil.GetKeyset(_internalCache, Convert.ToInt32(this.Cluster.Timeout));
            }
            catch (Exception e)
            {
                if (_clusteredExceptions) throw;
            }
            return null;
        }

        /// <summary>
        /// Applies a key notification registration to the local internal cache, whether it arrived
        /// as RegisterEventsKey from another node or came from this class's local path. The operand
        /// layout is [key or key array, update callback, remove callback, operation context]. The
        /// method does nothing when the operand is not an object array or there is no internal
        /// cache, and it always returns null.
        /// </summary>
        public override object handleRegisterKeyNotification(object operand)
        {
            object[] parameters = operand as object[];

            if (parameters != null)
            {
                object key = parameters[0];
                CallbackInfo ecallback = parameters[1] as CallbackInfo;
                CallbackInfo rcallback = parameters[2] as CallbackInfo;
                OperationContext operationContext = parameters[3] as OperationContext;
                if (_internalCache != null)
                {
                    // Bulk callers send a string[]. Array covariance makes "is object[]" true for
                    // a string[], so the cast succeeds and the bulk overload of
                    // RegisterKeyNotification is chosen. A single string takes the other branch.
                    if (key is object[])
                        _internalCache.RegisterKeyNotification((string[])key, ecallback, rcallback, operationContext);

                    else
                        _internalCache.RegisterKeyNotification((string)key, ecallback, rcallback, operationContext);
                }
            }
            return null;
        }

        /// <summary>
        /// Handles a poll request whose operand is [operation context]. A null or non-array
        /// operand, or a missing internal cache, yields null. If the context slot is not an
        /// OperationContext, null is passed to Poll unchanged.
        /// </summary>
        public override Alachisoft.NCache.Common.Events.PollingResult handlePoll(object operand)
        {

            object[] parameters = operand as object[];
            if (parameters != null)
            {
                OperationContext operationContext = parameters[0] as OperationContext;
                if (operationContext != null)
                    operationContext.UseObjectPool = false;

                if (_internalCache != null)
                    return _internalCache.Poll(operationContext);
            }
            return null;
        }

        /// <summary>
        /// Registers a polling callback id on the internal cache from an operand of [callback id,
        /// operation context]. The unboxing cast needs the boxed id to be exactly a short; any
        /// other boxed numeric type throws InvalidCastException.
        /// </summary>
        public override object handleRegisterPollingNotification(object operand)
        {
            object[] parameters = operand as object[];
            if (parameters != null)
            {
                short callbackId = (short)parameters[0];
                OperationContext operationContext = parameters[1] as OperationContext;
                if (_internalCache != null)
                {
                    _internalCache.RegisterPollingNotification(callbackId, operationContext);
                }
            }
            return null;
        }

        /// <summary>
        /// Receiving side of UnRegisterEventsKey and of the local unregister path. It uses the same
        /// operand layout as handleRegisterKeyNotification, and key arrays pick the bulk overload
        /// the same way. It does nothing without an object-array operand or an internal cache, and
        /// it always returns null.
        /// </summary>
        public override object handleUnregisterKeyNotification(object operand)
        {
            object[] parameters = operand as object[];
            OperationContext operationContext = null;
            if (parameters != null)
            {
                object key = parameters[0];
                CallbackInfo ecallback = parameters[1] as CallbackInfo;
                CallbackInfo rcallback = parameters[2] as CallbackInfo;
                if (parameters.Length > 2)
                    operationContext = parameters[3] as OperationContext;

                if (_internalCache != null)
                {
                    if (key is object[])
                        _internalCache.UnregisterKeyNotification((string[])key, ecallback, rcallback, operationContext);
                    else
                        _internalCache.UnregisterKeyNotification((string)key, ecallback, rcallback, operationContext);
                }
            }
            return null;
        }

        /// <summary>
        /// Registers update and remove callbacks for a single key with whichever node currently
        /// owns the key's bucket. The loop repeats until one attempt completes.
        /// </summary>
        public override void RegisterKeyNotification(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            object[] parameters = new object[] { key, updateCallback, removeCallback, operationContext };
            Address targetNode = null;
            while (true)
            {
                try
                {
                    // The owner is looked up again on every pass. A retry after a suspected node
                    // or a state transfer therefore goes to the bucket's new owner, not to the
                    // node that failed.
                    targetNode = GetTargetNode(key, null);

                    if (targetNode.Equals(this.Cluster.LocalAddress) == true)
                    {
                        // When this node owns the key, the handler applies the registration
                        // directly and Replicate is then called. A remote owner receives
                        // RegisterEventsKey at critical priority, and the call waits for the first
                        // response.
                        handleRegisterKeyNotification(parameters);
                        Replicate();
                    }
                    else
                    {
                        Function function = new Function((byte)OpCodes.RegisterEventsKey, parameters, false);
                        this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);
                    }
                }
                catch (Runtime.Exceptions.SuspectedException)
                {
                    // The target left or is suspected. After sleeping for _serverFailureWaitTime
                    // and logging at info level, the loop tries again with a fresh owner lookup.
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.RegisterKeyNotification", targetNode + " left while Registering notification");
                    continue;
                }
                catch (NGroups.SuspectedException)
                {
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.RegisterKeyNotification", targetNode + " left while Registering notification");
                    continue;
                }
                catch (Common.Exceptions.TimeoutException e)
                {
                    // A timeout is not retried. It is logged and rethrown to the caller, which
                    // ends the loop.
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.RegisterKeyNotification", targetNode + " operation timed out");
                    throw e;
                }
                catch (StateTransferException)
                {
                    // The key's bucket is being moved. The call waits on the distribution manager
                    // for that key and then retries against the owner that results.
                    DistributionMgr.Wait(key);
                    continue;
                }

                // Reached only after a local or remote attempt completes without an exception.
                break;
            }
        }

        /// <summary>
        /// Registers callbacks for many keys by splitting them per owning node and sending each
        /// owner one request that carries only its own keys.
        /// </summary>
        public override void RegisterKeyNotification(string[] keys, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            object[] parameters = null;
            Hashtable nodes = null;
            Hashtable outNodes = new Hashtable();
            ClusteredArrayList lstKeys = new ClusteredArrayList(keys);
            Address targetNode = null;
            string[] reqNodeKeys = null;

            // GetTargetNodes returns a table that maps each owner address to a hashtable whose
            // keys are the cache keys that node owns. An empty or null result means nothing is
            // sent.
            nodes = GetTargetNodes(lstKeys);
            if (nodes != null && nodes.Count != 0)
            {
                IDictionaryEnumerator ide = nodes.GetEnumerator();
                Hashtable hashTable = null;
                while (ide.MoveNext())
                {
                    targetNode = ide.Key as Address;
                    hashTable = (Hashtable)ide.Value;
                    if (targetNode != null && hashTable != null)
                    {
                        reqNodeKeys = new string[hashTable.Count];
                        int ctr = 0;
                        IEnumerator enumerator = hashTable.Keys.GetEnumerator();

                        while (enumerator.MoveNext())
                        {
                            object index = enumerator.Current;
                            // Each owned key is matched back to the caller's list. For example,
                            // with keys {a, b, c} where node X owns a and c, the array sent to X
                            // is [a, c].
                            int i = lstKeys.IndexOf(index);
                            if (i != -1)
                            {
                                reqNodeKeys[ctr] = (string)lstKeys[i];
                                ctr++;
                            }
                        }
                        try
                        {
                            // One request per node. The local owner is handled in place and
                            // followed by Replicate, while remote owners get a cancellable
                            // RegisterEventsKey message.
                            parameters = new object[] { reqNodeKeys, updateCallback, removeCallback, operationContext };
                            if (targetNode.Equals(this.Cluster.LocalAddress) == true)
                            {
                                handleRegisterKeyNotification(parameters);
                                Replicate();
                            }
                            else
                            {
                                Function function = new Function((byte)OpCodes.RegisterEventsKey, parameters, false);
                                function.Cancellable = true;
                                this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);
                            }
                        }
                        catch (NGroups.SuspectedException e)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.RegisterKeyNotification", targetNode + " left while Registering notification");
                            throw e;
                        }
                        catch (Common.Exceptions.TimeoutException e)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.RegisterKeyNotification", targetNode + " operation timed out");
                            throw e;
                        }
                        catch (StateTransferException e)
                        {
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a single key's callbacks from the node that owns its bucket. The retry loop
        /// matches RegisterKeyNotification, but the message uses UnRegisterEventsKey.
        /// </summary>
        public override void UnregisterKeyNotification(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            object[] parameters = new object[] { key, updateCallback, removeCallback, operationContext };
            Address targetNode = null;
            while (true)
            {
                try
                {
                    targetNode = GetTargetNode(key, null);

                    if (targetNode.Equals(this.Cluster.LocalAddress) == true)
                    {
                        handleUnregisterKeyNotification(parameters);
                        Replicate();
                    }
                    else
                    {
                        Function function = new Function((byte)OpCodes.UnRegisterEventsKey, parameters, false);
                        this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);
                    }
                }
                catch (Runtime.Exceptions.SuspectedException)
                {
                    // This suspect exception retries after the wait without logging. The NGroups
                    // variant below logs before it waits.
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (NGroups.SuspectedException)
                {
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.UnRegisterKeyNotification", targetNode + " left while Registering notification");
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (Common.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.UnRegisterKeyNotification", targetNode + " operation timed out");
                    throw e;
                }
                catch (StateTransferException)
                {
                    // The same state-transfer rule as registration applies: wait on the
                    // distribution manager for the key, then look up the owner again.
                    DistributionMgr.Wait(key);
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Removes callbacks for many keys, grouped per owner exactly as the bulk
        /// RegisterKeyNotification groups them. Each node gets one cancellable UnRegisterEventsKey
        /// request, and failures are rethrown without retry.
        /// </summary>
        public override void UnregisterKeyNotification(string[] keys, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            object[] parameters = null;
            Hashtable nodes = null;
            Hashtable outNodes = new Hashtable();
            ClusteredArrayList lstKeys = new ClusteredArrayList(keys);
            Address targetNode = null;
            string[] reqNodeKeys = null;

            nodes = GetTargetNodes(lstKeys);
            if (nodes != null && nodes.Count != 0)
            {
                IDictionaryEnumerator ide = nodes.GetEnumerator();
                Hashtable hashTable = null;
                while (ide.MoveNext())
                {
                    targetNode = ide.Key as Address;
                    hashTable = (Hashtable)ide.Value;
                    if (targetNode != null && hashTable != null)
                    {
                        reqNodeKeys = new string[hashTable.Count];
                        int ctr = 0;
                        IEnumerator enumerator = hashTable.Keys.GetEnumerator();

                        while (enumerator.MoveNext())
                        {
                            object index = enumerator.Current;
                            // Matches each owned key to the caller's list so that a node receives
                            // only the keys it owns.
                            int i = lstKeys.IndexOf(index);
                            if (i != -1)
                            {
                                reqNodeKeys[ctr] = (string)lstKeys[i];
                                ctr++;
                            }
                        }
                        try
                        {
                            parameters = new object[] { reqNodeKeys, updateCallback, removeCallback, operationContext };
                            if (targetNode.Equals(this.Cluster.LocalAddress) == true)
                            {
                                handleUnregisterKeyNotification(parameters);
                                Replicate();
                            }
                            else
                            {
                                Function function = new Function((byte)OpCodes.UnRegisterEventsKey, parameters, false);
                                function.Cancellable = true;
                                this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);
                            }
                        }
                        catch (NGroups.SuspectedException e)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.UnRegisterKeyNotification", targetNode + " left while Registering notification");
                            throw e;
                        }
                        catch (Common.Exceptions.TimeoutException e)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.UnRegisterKeyNotification", targetNode + " operation timed out");
                            throw e;
                        }
                        catch (StateTransferException e)
                        {
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies both collection registration and removal, with RegType choosing between them. A
        /// null operand or a missing internal cache makes this a no-op, and RegType values other
        /// than Register and Unregister are ignored.
        /// </summary>
        public override void handleCollectionNotificationRegistration(CollectionNotificationRegistrationOperation operand)
        {
            if (operand == null) return;
            if (_internalCache == null)
                return;
            switch (operand.RegType)
            {
                case CollectionNotificationRegistrationOperation.RegistrationType.Register:
                    _internalCache.RegisterCollectionNotification(operand.CollectionName, operand.AddCallback, operand.UpdateCallback, operand.RemoveCallback, operand.OperationContext);
                    break;
                case CollectionNotificationRegistrationOperation.RegistrationType.Unregister:
                    _internalCache.UnregisterCollectionNotification(operand.CollectionName, operand.AddCallback, operand.UpdateCallback, operand.RemoveCallback, operand.OperationContext);
                    break;
            }
        }

        /// <summary>
        /// Registers add, update and remove callbacks for a named collection. The collection name
        /// is used as the routing key, so every registration for one collection goes to the owner
        /// of that name's bucket.
        /// </summary>
        public override void RegisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            Address targetNode = null;

            CollectionNotificationRegistrationOperation operand = new CollectionNotificationRegistrationOperation
            {
                AddCallback = addCallback,
                UpdateCallback = updateCallback,
                RemoveCallback = removeCallback,
                CollectionName = collectionName,
                OperationContext = operationContext,
                RegType = CollectionNotificationRegistrationOperation.RegistrationType.Register
            };

            while (true)
            {
                try
                {
                    // The owner is recomputed on every retry, so the loop follows the bucket if it
                    // moves.
                    targetNode = GetTargetNode(collectionName, null);

                    if (targetNode.Equals(this.Cluster.LocalAddress))
                    {
                        handleCollectionNotificationRegistration(operand);
                        Replicate();
                    }
                    else
                    {
                        // The whole operation object is the message payload, unlike key
                        // registration, which sends an object array. The receiving node passes it
                        // to handleCollectionNotificationRegistration.
                        Function function = new Function((byte)OpCodes.RegisterCollectionEvents, operand, false);
                        this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);

                    }
                }
                catch (Runtime.Exceptions.SuspectedException)
                {
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.RegisterCollectionNotification", targetNode + " left while Registering notification");
                    continue;
                }
                catch (NGroups.SuspectedException)
                {
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.RegisterCollectionNotification", targetNode + " left while Registering notification");
                    continue;
                }
                catch (Common.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.RegisterCollectionNotification", targetNode + " operation timed out");
                    throw e;
                }
                catch (StateTransferException)
                {
                    // During state transfer the call waits on the collection name, the same key
                    // used for routing, and then retries.
                    DistributionMgr.Wait(collectionName);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Removes collection callbacks from the owner of the collection name's bucket. The
        /// operation object carries RegType Unregister, so the shared handler takes its removal
        /// branch.
        /// </summary>
        public override void UnregisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            Address targetNode = null;

            CollectionNotificationRegistrationOperation operand = new CollectionNotificationRegistrationOperation
            {
                AddCallback = addCallback,
                UpdateCallback = updateCallback,
                RemoveCallback = removeCallback,
                CollectionName = collectionName,
                OperationContext = operationContext,
                RegType = CollectionNotificationRegistrationOperation.RegistrationType.Unregister
            };

            while (true)
            {
                try
                {
                    targetNode = GetTargetNode(collectionName, null);

                    if (targetNode.Equals(this.Cluster.LocalAddress))
                    {
                        handleCollectionNotificationRegistration(operand);
                        Replicate();
                    }
                    else
                    {
                        Function function = new Function((byte)OpCodes.UnRegisterCollectionEvents, operand, false);
                        this.Cluster.SendMessage(targetNode, function, GetFirstResponse, false, Priority.Critical);

                    }
                }
                catch (Runtime.Exceptions.SuspectedException)
                {
                    // This suspect exception retries after the wait without logging, while the
                    // NGroups case logs first.
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (NGroups.SuspectedException)
                {
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.UnregisterCollectionNotification", targetNode + " left while Unregistering notification");
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (Common.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) 
                        Context.NCacheLog.Info("PoRServerCache.UnregisterCollectionNotification", targetNode + " operation timed out");
                    throw e;
                }
                catch (StateTransferException)
                {
                    DistributionMgr.Wait(collectionName);
                    continue;
                }
                break;
            }
        }

        public override CacheNode[] GetMirrorMap()
        {
            // The "as" cast yields null unless DistributionMgr is a
            // PartitionedReplicaDistributionManager, and reading MirrorMgr would then throw
            // NullReferenceException.
            return (DistributionMgr as PartitionedReplicaDistributionManager).MirrorMgr.CacheNodes;
        }

        /// <summary>
        /// Builds the maps from the distribution manager for the given distribution info. When info
        /// logging is on, it prints their hash map and bucket ownership under the
        /// "GetDistributionMap" label before returning them.
        /// </summary>
        public override DistributionMaps GetDistributionMaps(DistributionInfoData distInfo)
        {
            DistributionMaps maps = DistributionMgr.GetMaps(distInfo);

            if (Context.NCacheLog.IsInfoEnabled)
                this.PrintHashMap(maps.Hashmap, maps.BucketsOwnershipMap, "GetDistributionMap");

            return maps;
        }

        /// <summary>
        /// Prints the maps currently installed in the distribution manager, labelled with the given
        /// module name.
        /// </summary>
        public void PrintHashMap(string ModuleName)
        {
            this.PrintHashMap(DistributionMgr.InstalledHashMap, DistributionMgr.BucketsOwnershipMap, ModuleName);
        }

        #region    / --- IReplicationHandler Specialized Daignostics Implementation ---  /

        /// <summary>
        /// Reads or replaces the hash map installed in the distribution manager. No copy is made
        /// here, so the manager holds the value that was set.
        /// </summary>
        public override ArrayList HashMap
        {
            get{ return DistributionMgr.InstalledHashMap; }

            set{ DistributionMgr.InstalledHashMap = value; }
        }

        /// <summary>
        /// Passes the bucket-ownership table through to the distribution manager in both
        /// directions.
        /// </summary>
        public override Hashtable BucketsOwnershipMap
        {
            get{ return DistributionMgr.BucketsOwnershipMap;}

            set{ DistributionMgr.BucketsOwnershipMap = value; }
        }

        #endregion

        /// <summary>
        /// Multicasts an EmptyBucket function carrying the bucket id to every server of the current
        /// sub-cluster. Both catch blocks rethrow the exception unchanged.
        /// </summary>
        public override void EmptyBucket(int bucketId)
        {
            try
            {
                Function func = new Function((byte)OpCodes.EmptyBucket, bucketId);
                this.Cluster.Multicast(this.CurrentSubCluster.Servers, func, 4, false);
            }
            catch (Runtime.Exceptions.CacheException)
            {
                throw;
            }
            catch (Exception)
            {
                throw ;
            }
        }

        internal override bool IsBucketFunctionalOnReplica(string key)
        {
            // Only the coordinator of the current sub-cluster gives a real answer. It returns
            // false when there is no other replica, and otherwise asks the distribution manager
            // whether the key's bucket is functional on that replica. Non-coordinators, a null
            // sub-cluster and any exception all produce false.
            try
            {
                if (this.CurrentSubCluster != null && this.CurrentSubCluster.IsCoordinator)
                {
                    if (otherReplica == null)
                    {
                        return false;
                    }
                    return this.DistributionMgr.IsBucketFunctional(otherReplica, key);
                }
            }
            catch
            {
            }
            return false;
        }

        private void handleEmptyBucket(object info)
        {
            // Receiving side of EmptyBucket. The info argument must be a boxed int. Every
            // receiving node empties the bucket in its internal cache, and only the sub-cluster
            // coordinator then releases it through ReleaseBuckets with a one-element list.
            int bucketId = (int)info;
            InternalCache.EmptyBucket(bucketId);
            if (this.CurrentSubCluster.IsCoordinator)
            {
                ArrayList bucketsToBeReleased = new ArrayList(1);
                bucketsToBeReleased.Add(bucketId);
                ReleaseBuckets(bucketsToBeReleased);
            }
        }

        public override NewHashmap GetOwnerHashMapTable(out int bucketSize)
        {
            // ArrayList.Clone gives a shallow copy, so GetClientMappedServers works on its own
            // list and does not change _groupCoords.
            ArrayList mappedServers = GetClientMappedServers(this._groupCoords.Clone() as ArrayList);
            // The result combines the last view id, the owner table from the distribution manager
            // (which also sets bucketSize), the client-mapped servers and the cluster's server
            // mapping. The manager receives the renderers and a flag telling whether
            // MaintenanceInfo is set.
            return new NewHashmap(this.Cluster.LastViewID,
                this.DistributionMgr.GetOwnerHashMapTable(this.Cluster.Renderers, this.Cluster.MaintenanceInfo != null, out bucketSize),
                mappedServers, this.Cluster.ServerMapping);
        }

        public override void InstallHashMap(DistributionMaps distributionMaps, ArrayList leftMbrs)
        {
            // When the cluster is under maintenance and no member has left, maintenance is ended
            // before the new map is installed. The leftMbrs list must not be null, because its
            // Count is read here.
            if (IsClusterUnderMaintenance() && leftMbrs.Count <= 0)
            {
                ExitMaintenance(false);
            }

            DistributionMgr.InstallHashMap(distributionMaps, leftMbrs);

            // After installation, a node started as a mirror starts its active-related tasks, but
            // only if the cluster is under maintenance, the manager reports a replica under
            // maintenance, and at least one member has left.
            if (this.IsStartedAsMirror && this.IsClusterUnderMaintenance() && (this.DistributionMgr as PartitionedReplicaDistributionManager).HasUndermaintenceReplica() && leftMbrs.Count > 0)
                this.StartActiveRelatedTasks();

            // The installed maps are written to the log between banner lines only when info
            // logging is enabled.
            if (Context.NCacheLog.IsInfoEnabled)
            {
                Context.NCacheLog.Info("Install Hashmap", "~~~~~~~~~~~~~~~~ Begin Installing HashMap ~~~~~~~~~~~~~~~~~~~~~~");
                PrintHashMap(distributionMaps.Hashmap, distributionMaps.BucketsOwnershipMap, "PartitionReplica.InstallHashMap");
                Context.NCacheLog.Info("Install Hashmap", "~~~~~~~~~~~~~~~~~ End Installing HashMap ~~~~~~~~~~~~~~~~~~~~~~");
            }
        }

        public override void InstallMirrorMap(CacheNode[] nodes)
        {
            // Locking on this instance makes concurrent mirror-map installs run one at a time.
            // Under maintenance the mirror manager's old state is kept; otherwise it is reset. The
            // new nodes are applied in both cases.
            lock (this)
            {
                if (this.IsClusterUnderMaintenance())
                    (this.DistributionMgr as PartitionedReplicaDistributionManager).MirrorMgr.PreserveOldState();
                else
                    (this.DistributionMgr as PartitionedReplicaDistributionManager).MirrorMgr.ResetOldState();

                (this.DistributionMgr as PartitionedReplicaDistributionManager).MirrorMgr.Update(nodes);
            }
        }

        protected override DistributionMaps GetMaps(DistributionInfoData info)
        {
            // Returns the distribution manager's maps directly, without the logging that
            // GetDistributionMaps adds.
            return this.DistributionMgr.GetMaps(info);
        }
    }
}
