/*
 * Removes cache entries from a partitioned, replicated cluster by single key, key list, group or
 * tag, and serves the handlers that carry out removals sent by peer nodes. Key-based removes find
 * the owning node for each key, then either run Local_Remove and Replicate on this node or forward
 * the call through Clustered_Remove, retrying when nodes are suspected, calls time out, buckets
 * move or state transfer is in progress. Local_Remove queues a write-behind task whenever a task
 * id is present, marked primary on the sub-cluster coordinator and replica elsewhere. After a
 * removal, each key the removed entries depend on is mapped to the removed keys and passed to
 * RemoveDepKeyList. The handle methods unpack positional object arrays from peers, and the
 * enumeration methods combine local and remote keysets or fetch chunks from a named node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.DataStructures.Clustered;

using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Exceptions;

using Alachisoft.NGroups;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies;
using HashVector = Alachisoft.NCache.Common.DataStructures.Clustered.HashVector;
using SuspectedException = Alachisoft.NCache.Runtime.Exceptions.SuspectedException;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Util;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// A Partitioned replica cache. The data of cache is partitioned across the 
    /// server nodes and is also replicated. e.g. for servers A, B on replicate on C,
    /// replicate on A and C on B.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, IReplicationHandler
    {
        #region	/                 --- Remove ---           /
        #region Key Based
        //{ Abstract
        public override CacheEntry Remove(object key, string group, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Remove", "");

            // Blocks until the node status is Initializing or Running before the internal store is
            // touched.
            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            CacheEntry e = null;
            bool retryOperation = true;
            Address targetNode = null;
            object kk = key;

            DataSourceUpdateOptions updateOption = DataSourceUpdateOptions.None;
            Notifications notification = null;
            string providerName = null;
            // The retry budget is the node count capped at three: five nodes give 3 and two nodes
            // give 2. With zero nodes the do-while body still runs once, because the condition is
            // checked only after the first pass.
            int retryCount = _stats.Nodes.Count > 3 ? 3 : _stats.Nodes.Count;

            // A packed key is an array: [0] is the real key, [1] the DataSourceUpdateOptions, [2]
            // the Notifications and an optional [3] the provider name. From here on, kk holds the
            // unpacked key used for routing, removal and dependency cleanup.
            if (key is object[])
            {
                object[] args = key as object[];
                kk = args[0];
                updateOption = (DataSourceUpdateOptions)args[1];
                notification = args[2] as Notifications;

                if (args.Length > 3)
                    providerName = args[3] as string;
            }
            string taskId = null;

            // Only write-behind removals get a task id, built from the local address string, a
            // colon and the next sequence number. Local_Remove queues a write-behind task only
            // when this id is not null.
            if (updateOption == DataSourceUpdateOptions.WriteBehind)
            {
                taskId = Cluster.LocalAddress.ToString() + ":" + NextSequence();
            }

            do
            {
                try
                {
                    {
                        // If GetTargetNode returns null, neither branch runs, e stays null and the
                        // loop breaks with nothing removed.
                        targetNode = GetTargetNode(kk as string, group);

                        if (targetNode != null)
                        {
                            if (targetNode.Equals(Cluster.LocalAddress))
                            {
                                // The owner is this node, so the entry is removed from the local
                                // store, and Replicate runs only on this path.
                                e = Local_Remove(kk, ir, Cluster.LocalAddress, notification,
                                    taskId, providerName, notify, lockId, version, accessType, operationContext);

                                Replicate();
                            }
                            else
                                e = Clustered_Remove(targetNode, kk, ir, notification,
                                        taskId, providerName, notify,
                                        lockId, version, accessType, operationContext);
                        }

                    }

                }
                catch (SuspectedException)
                {
                    // A suspected target node uses up one retry and the thread sleeps
                    // _serverFailureWaitTime before the owner is looked up again. When the count
                    // reaches zero the exception is rethrown. Setting retryOperation back to true
                    // lets a later timeout be retried once more.
                    retryOperation = true;

                    if (Context.GardaRiaLog.IsInfoEnabled)
                        Context.GardaRiaLog.Info("PORServerCache.Remove", targetNode + " left while addition");

                    retryCount -= 1;
                    if (retryCount == 0)
                        throw;

                    Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException te)
                {
                    // Timeouts do not use up retryCount. The first one clears retryOperation and
                    // tries again, and a second one, with no suspected node in between, is wrapped
                    // in a GeneralFailureException.
                    if (Context.GardaRiaLog.IsInfoEnabled)
                        Context.GardaRiaLog.Info("PORServerCache.Remove", targetNode + " operation timed out");

                    if (retryOperation)
                    {
                        retryOperation = false;
                        continue;
                    }
                    else
                    {
                        throw new Alachisoft.NCache.Runtime.Exceptions.GeneralFailureException(te.Message, te);
                    }
                }

                catch (BucketTransferredException bte)
                {
                    // A moved bucket uses up one retry and waits one second, so that the next
                    // GetTargetNode call can see the new owner. At zero retries the exception is
                    // rethrown.
                    retryCount -= 1;
                    Thread.Sleep(1000);

                    if (retryCount == 0)
                        throw bte;
                    continue;
                }
                catch (StateTransferException)
                {
                    // State transfer does not use up retries. DistributionMgr.Wait blocks for this
                    // key and group, and the loop then routes the key again.
                    DistributionMgr.Wait(kk, group);
                    continue;
                }
                // Reached after a successful call or a null target, which ends the loop however
                // many retries are left.
                break;

            } while (retryCount > 0);

            // Builds a map from each key the removed entry depended on to the removed keys. For
            // example, removed key a depending on x and y gives {x:[a], y:[a]}. A key listed twice
            // adds kk twice to the same list.
            if (e != null)
            {
                object[] list = e.KeysIAmDependingOn;
                if (list != null)
                {
                    Hashtable table = new Hashtable();

                    for (int i = 0; i < list.Length; i++)
                    {
                        if (!table.Contains(list[i]))
                            table[list[i]] = new ArrayList();

                        ((ArrayList)table[list[i]]).Add(kk);
                    }

                    RemoveDepKeyList(table, operationContext);
                }
            }

            return e;
        }

        #region <------------- Optimized methods -------------->

        /// <summary>
        /// Removes every key from the local store first, without routing, then raises notifications
        /// and cleans up dependencies for the entries removed. Keys the local store answered with a
        /// StateTransferException are sent again through ClusteredRemove.
        /// </summary>
        private Hashtable OptimizedRemove(object[] keys, string group, ItemRemoveReason ir, string taskId, string providerName, Notifications notification, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.RemoveBlk", "");

            Hashtable removedEntries = new Hashtable();

            Hashtable depKeysList = new Hashtable();
            ArrayList stAffectedKeys = new ArrayList();
            // The empty table made above is replaced by the result of Local_Remove, which holds a
            // CacheEntry or an exception object for each key.
            removedEntries = Local_Remove(keys, ir, Cluster.LocalAddress, notification, taskId, providerName, notify, operationContext);

            Replicate();

            if (removedEntries != null)
            {
                IDictionaryEnumerator en = removedEntries.GetEnumerator();
                while (en.MoveNext())
                {
                    // A StateTransferException value marks a key the local store could not remove
                    // while its bucket was moving. Such keys are collected for the routed pass
                    // further below.
                    if (en.Value is StateTransferException)
                    {
                        stAffectedKeys.Add(en.Key);
                    }
                }
            }

            if (removedEntries.Count > 0)
            {
                IDictionaryEnumerator ide = removedEntries.GetEnumerator();
                while (ide.MoveNext())
                {
                    object key = ide.Key;
                    CacheEntry e = ide.Value as CacheEntry;

                    if (e != null)
                    {
                        // With notify set, the custom remove callback fires only for entries that
                        // carry Notifications, while the general ItemRemoved event fires for every
                        // removed entry. The event data array is laid out as key, event item,
                        // reason, operation context and entry.
                        if (notify)
                        {
                            if (e.Notifications != null)
                            {
                                RaiseCustomRemoveCalbackNotifier(key, e, ir);
                            }

                            EventContext eventContext = CreateEventContextForGeneralDataEvent(EventType.ItemRemoved, operationContext, e, null);
                            object data = new object[5] { key, eventContext.Item, ir, operationContext, e };
                            this.RaiseItemRemoveNotifier(data);
                        }

                        // The dependency map is built over all removed entries, so
                        // RemoveDepKeyList is called once for the whole batch.
                        object[] depList = e.KeysIAmDependingOn;

                        if (depList != null)
                        {
                            for (int i = 0; i < depList.Length; i++)
                            {
                                if (!depKeysList.Contains(depList[i]))
                                    depKeysList.Add(depList[i], new ArrayList());

                                ((ArrayList)depKeysList[depList[i]]).Add(key);
                            }
                        }
                    }
                }

                RemoveDepKeyList(depKeysList, operationContext);
            }

            if (stAffectedKeys.Count > 0)
            {
                // Results of the routed retry overwrite the StateTransferException values stored
                // for those keys, so the caller sees the final outcome.
                foreach (DictionaryEntry removedEntry in ClusteredRemove(stAffectedKeys.ToArray(), group, ir, taskId, providerName, notification, notify, operationContext))
                {
                    removedEntries[removedEntry.Key] = removedEntry.Value;
                }
            }

            return removedEntries;
        }
        #endregion

        /// <summary>
        /// Groups the keys by owning node with GetTargetNodes, removes each group locally or on its
        /// owner, and repeats until a pass leaves no keys pending. identityTable is used as a set
        /// of keys to retry, with null values. valueTable collects the final result or exception
        /// for each key across all passes.
        /// </summary>
        private Hashtable ClusteredRemove(ICollection keys, string group, ItemRemoveReason ir, string taskId, string providerName, Notifications notification, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.RemoveBlk", "");

            Hashtable nodes = null;
            Hashtable valueTable = new Hashtable();
            Hashtable subValueTable = null;
            ClusteredArrayList keyList = new ClusteredArrayList(keys);
            Hashtable identityTable = new Hashtable();
            bool retryOperation = true;
            Address targetNode = null;

            do
            {
                nodes = (Hashtable)GetTargetNodes(keyList, group);
                // An empty routing table fails every remaining key with an
                // OperationFailedException and returns at once. Results from earlier passes stay
                // in valueTable.
                if (nodes != null && nodes.Count == 0)
                {
                    foreach (object key in keyList)
                    {
                        valueTable[key] = new OperationFailedException("No target node available to accommodate the data.");
                    }
                    return valueTable;
                }

                IDictionaryEnumerator ide = nodes.GetEnumerator();
                subValueTable = null;
                while (ide.MoveNext())
                {
                    // Cancellation is checked before each node group, so groups already handled
                    // stay removed when the OperationCanceledException is thrown.
                    if (operationContext.CancellationToken.IsCancellationRequested)
                        throw new OperationCanceledException(Alachisoft.NCache.Common.Resources.ExceptionsResource.OperationFailed);
                    targetNode = ide.Key as Address;
                    subValueTable = (Hashtable)ide.Value;

                    if (targetNode != null && subValueTable != null)
                    {
                        // toggleKeys is a snapshot of this node's keys. It is used both for the
                        // call and to requeue the keys if the call fails.
                        object[] toggleKeys = MiscUtil.GetArrayFromCollection(subValueTable.Keys);
                        try
                        {
                            if (targetNode.Equals(Cluster.LocalAddress))
                            {
                                subValueTable = Local_Remove(toggleKeys, ir, Cluster.LocalAddress, notification
                                    , taskId, providerName, notify, operationContext);

                                Replicate();
                            }
                            else
                                subValueTable = Clustered_Remove(targetNode, toggleKeys, ir, notification
                                    , taskId, providerName, notify, operationContext);
                        }

                        catch (SuspectedException)
                        {
                            // All keys sent to the suspected node are requeued for the next pass,
                            // which routes them again. No retry count limits these passes.
                            retryOperation = true;

                            if (Context.GardaRiaLog.IsInfoEnabled)
                                Context.GardaRiaLog.Info("PartitionedServerCache.Remove()", targetNode + " left while addition");

                            for (int i = 0; i < toggleKeys.Length; i++)
                                identityTable[toggleKeys[i]] = null;

                            continue;
                        }
                        catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException te)
                        {
                            if (Context.GardaRiaLog.IsInfoEnabled)
                                Context.GardaRiaLog.Info("PartitionedServerCache.Remove()", targetNode + " operation timed out");

                            // Only one timeout retry is allowed for the whole call, shared by all
                            // node groups. A second timeout throws a GeneralFailureException, and
                            // the results gathered so far are not returned.
                            if (retryOperation)
                            {
                                retryOperation = false;

                                for (int i = 0; i < toggleKeys.Length; i++)
                                    identityTable[toggleKeys[i]] = null;

                                continue;
                            }
                            else
                            {
                                throw new Alachisoft.NCache.Runtime.Exceptions.GeneralFailureException(te.Message, te);
                            }
                        }
                        catch (BucketTransferredException)
                        {
                            // Keys of a moved bucket are requeued without waiting. The next pass
                            // calls GetTargetNodes again to find their new owner.
                            for (int i = 0; i < toggleKeys.Length; i++)
                                identityTable[toggleKeys[i]] = null;
                            continue;
                        }

                        if (subValueTable != null)
                        {
                            IDictionaryEnumerator enumerator = subValueTable.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                // Keys that failed with a StateTransferException are retried. Any
                                // other value, whether an entry or a different exception, is final
                                // and stored for the caller.
                                if (enumerator.Value is StateTransferException)
                                {
                                    identityTable[enumerator.Key] = null;
                                }
                                else
                                {
                                    valueTable[enumerator.Key] = enumerator.Value;
                                }
                            }
                        }
                    }
                }

                // Pending keys become the next pass's list, and the set is cleared so that it
                // collects only that pass's failures. For example, if 3 of 10 keys fail on one
                // node, the next pass routes only those 3.
                keyList = new ClusteredArrayList(identityTable.Keys);
                identityTable.Clear();

            } while (keyList.Count > 0);

            return valueTable;
        }

        //} !Abstract

        //{ Overload(s)
        /// <summary>
        /// Overload of <c>Remove</c> which accepts a keys list. It is a single roundtrip message
        /// and better performing then invoking Remove(key) in loop.
        /// </summary>
        /// <param name="keys">List of keys.</param>
        /// <returns>List containing key, node address and cache entry.</returns>
        public override Hashtable Remove(IList keys, string group, ItemRemoveReason ir, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Remove", "");

            if (_internalCache == null) throw new InvalidOperationException();
            Hashtable valueTable = new Hashtable();

            DataSourceUpdateOptions updateOption = DataSourceUpdateOptions.None;
            Notifications notification = null;
            string providerName = null;

            // A null or empty key list returns an empty table without any cluster call.
            if (keys != null && keys.Count > 0)
            {
                string taskId = null;

                // Only the first element is checked for a packed options array, laid out like the
                // single-key Remove. Its real key is written back into keys[0], which changes the
                // caller's list.
                if (keys[0] is object[])
                {
                    object[] queryParameter = keys[0] as object[];

                    updateOption = (DataSourceUpdateOptions)queryParameter[1];
                    notification = queryParameter[2] as Notifications;

                    if (queryParameter.Length > 3)
                        providerName = queryParameter[3] as string;


                    keys[0] = queryParameter[0];
                }

                if (_internalCache == null) throw new InvalidOperationException();

                if (updateOption == DataSourceUpdateOptions.WriteBehind)
                {
                    taskId = Cluster.LocalAddress.ToString() + ":" + NextSequence();
                }

                // Bulk removes are routed per owner through ClusteredRemove, not through
                // OptimizedRemove.
                valueTable = ClusteredRemove(keys, group, ir, taskId, providerName, notification, notify, operationContext);
            }

            return valueTable;
        }
        //} !Overload
        #endregion

        #region Group Based

        //{ Abstract
        private CacheEntry Local_RemoveRange(object key, ItemRemoveReason ir, bool notify, OperationContext operationContext)
        {
            // Removes one key while ignoring locks (null lock id, version 0, IGNORE_LOCK). Any
            // error is logged through DoWrite and swallowed, so the caller gets null.
            CacheEntry e = null;
            if (_internalCache != null)
                try
                {
                    e = _internalCache.Remove(key, ir, notify, false, null, 0, LockAccessType.IGNORE_LOCK, operationContext);
                }
                catch (Exception err)
                {
                    DoWrite("PartitionOfReplicasCache.Local_RemoveRange", err.ToString(), operationContext);
                }
            return e;
        }

        private CacheEntry Local_Remove(object key, ItemRemoveReason ir, Address src,
            Notifications notification, string taskId, string providerName,
           bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            // Removes the key from the internal store with the caller's lock id, version and
            // access type. When a task id is present and an entry was removed, a write-behind task
            // is queued for it.
            CacheEntry entry = null;
            CacheEntry writeBehindEntry = null;
            if (_internalCache != null)
            {
                entry = _internalCache.Remove(key, ir, notify, taskId, lockId, version, accessType, operationContext);

                if (taskId != null && entry != null)
                {
                    // Called before the write-behind task is built for the removed key.
                    DequeueIndexUpdateOperation(key);
                    try
                    {
                        // The write-behind task gets the result of DeepClone, which carries the
                        // provider name and callback, instead of the entry returned to the caller.
                        writeBehindEntry = entry.DeepClone(Context.TransactionalPoolManager, false);

                        writeBehindEntry.ProviderName = providerName;


                        // If the entry already has Notifications, only its write-behind completion
                        // callback is replaced. Otherwise the whole incoming Notifications object
                        // is attached.
                        if (notification != null)
                        {
                            if (writeBehindEntry.Notifications != null)
                            {
                                writeBehindEntry.Notifications.WriteBehindOperationCompletedCallback = notification.WriteBehindOperationCompletedCallback;
                            }
                            else
                                writeBehindEntry.Notifications = notification;


                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while cloning or setting up the callback is logged, and the
                        // task is still queued below.
                        DoWrite("PartitionOfReplicasCache.Local_Remove", e.ToString(), operationContext);
                    }
                    // The task is marked primary when this node is coordinator of its sub-cluster,
                    // and replica otherwise.
                    WriteBehindAsyncProcessor.TaskState taskState = WriteBehindAsyncProcessor.TaskState.ReplicaTask;
                    if (CurrentSubCluster.IsCoordinator)
                        taskState = WriteBehindAsyncProcessor.TaskState.PrimaryTask;
                    AddWriteBehindTask(src, key as string, writeBehindEntry, taskId, OpCode.Remove, taskState, operationContext);
                }
            }
            return entry;
        }

        private Hashtable Local_Remove(object[] keys, ItemRemoveReason ir, Address src, Notifications notification, string taskId, string providerName,
            bool notify, OperationContext operationContext)
        {
            Hashtable table = null;

            if (_internalCache != null)
            {
                // Write-behind tasks are built only when a task id is present and the store
                // removed at least one key.
                table = _internalCache.Remove(keys, ir, notify, taskId, operationContext);

                if (taskId != null && table != null && table.Count > 0)
                {
                    Hashtable writeBehindEntries = new Hashtable();

                    for (int i = 0; i < keys.Length; i++)
                    {
                        // Only keys whose value is a CacheEntry go into the task, so keys that
                        // failed are skipped. ProviderName is set on the returned entry itself
                        // before it is cloned.
                        CacheEntry e = table[keys[i]] as CacheEntry;

                        if (e != null)
                        {
                            e.ProviderName = providerName;
                            writeBehindEntries.Add(keys[i], e.DeepClone(Context.TransactionalPoolManager, false));
                        }
                    }

                    if (writeBehindEntries.Count > 0)
                    {
                        WriteBehindAsyncProcessor.TaskState taskState = WriteBehindAsyncProcessor.TaskState.ReplicaTask;
                        if (CurrentSubCluster.IsCoordinator)
                            taskState = WriteBehindAsyncProcessor.TaskState.PrimaryTask;
                        // All cloned entries go into one task, and the notification is passed as a
                        // separate argument instead of being attached to each entry.
                        AddWriteBehindTask(src, writeBehindEntries, notification, taskId, OpCode.Remove, taskState);
                    }
                }
            }
            return table;
        }

        protected override Hashtable Local_RemoveGroup(string group, string subGroup, bool notify, OperationContext operationContext)
        {
            // Looks up the group and subgroup keys in the local store and removes them through
            // Remove. It returns null when none are found.
            ArrayList list = Local_GetGroupKeys(group, subGroup, operationContext);
            if (list != null && list.Count > 0)
            {
                object[] keys = MiscUtil.GetArrayFromCollection(list);
                return Remove(keys, ItemRemoveReason.Removed, notify, operationContext);
            }
            return null;
        }

        protected override Hashtable Local_RemoveTag(string[] tags, TagComparisonType tagComparisonType, bool notify, OperationContext operationContext)
        {
            if (_internalCache == null) throw new InvalidOperationException();
            // Same flow as group removal, but the keys come from matching the tags with the given
            // comparison type. A missing internal store throws first.
            ICollection list = Local_GetTagKeys(tags, tagComparisonType, operationContext);
            if (list != null && list.Count > 0)
            {
                object[] keys = MiscUtil.GetArrayFromCollection(list);
                return Remove(keys, ItemRemoveReason.Removed, notify, operationContext);
            }
            return null;
        }

        private Hashtable Local_Remove(String group, String subGroup, bool notify, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.Remove(group, subGroup, notify, operationContext);
            return null;
        }
        #endregion
        //} !Abstract
        #endregion

        protected object handleRemoveRange(object info)
        {
            // Collects the keys that depend on each removed entry. They are returned only when
            // this node is the coordinator; other nodes return null.
            ArrayList ss = new ArrayList();

            try
            {
                // Expected layout is [0] key array, [1] removal reason, [2] lock id and [3]
                // operation context. With only three elements the context is read from [2]. A
                // non-array [0] removes nothing.
                object[] args = (object[])info;

                if (args[0] is object[])
                {
                    object[] keys = (object[])args[0];
                    ItemRemoveReason ir = (ItemRemoveReason)args[1];
                    object lockId = args[2];

                    OperationContext operationContext = null;
                    if (args.Length > 3)
                        operationContext = args[3] as OperationContext;
                    else
                        operationContext = args[2] as OperationContext;

                    Hashtable table = new Hashtable();

                    CacheEntry entry = null;
                    IDictionaryEnumerator ie = null;
                    operationContext.UseObjectPool = false;

                    if (Context.GardaRiaLog.IsInfoEnabled) Context.GardaRiaLog.Info("PorServerCache.handleRemoveRange()", "Keys = " + keys.Length);

                    // Removes the keys locally with no source, notification, task id or provider,
                    // using the node's NotifyEvent setting.
                    table = Local_Remove(keys, ir, null, null, null, null, NotifyEvent, operationContext);

                    if (table != null)
                    {
                        ie = table.GetEnumerator();
                        while (ie.MoveNext())
                        {
                            object key = ie.Key;
                            entry = ie.Value as CacheEntry;

                            if (entry != null)
                            {
                                DequeueIndexUpdateOperation(key);
                                try
                                {
                                    if (entry.KeysDependingOnMe != null &&
                                        entry.KeysDependingOnMe.Count > 0)
                                    {
                                        // The empty catch below ignores any failure while reading
                                        // the dependent keys, so one entry cannot stop the rest
                                        // from being collected.
                                        ss.AddRange(entry.KeysDependingOnMe.Keys);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failures are rethrown only when _clusteredExceptions is set. Otherwise the
                // method falls through to the coordinator check.
                if (_clusteredExceptions)
                    throw;
            }

            if (!CurrentSubCluster.IsCoordinator)
                return null;

            return ss;
        }

        protected object handleRemove(Address src, object info, bool verifyOperation)
        {
            try
            {
                object[] args = (object[])info;

                Notifications notification = null;
                string taskId = null;
                string providerName = null;
                OperationContext operationContext = null;
                // Optional fields depend on array length: [3] notifications, [4] task id and [8]
                // provider. The context is read from [9], else [6], else [2]. For example, a
                // ten-element array takes the context from [9] and the provider from [8].
                if (args.Length > 3)
                    notification = args[3] as Notifications;
                if (args.Length > 4)
                    taskId = args[4] as string;
                if (args.Length > 8)
                    providerName = args[8] as string;

                if (args.Length > 9)
                    operationContext = args[9] as OperationContext;
                else if (args.Length > 6)
                    operationContext = args[6] as OperationContext;
                else if (args.Length > 2)
                    operationContext = args[2] as OperationContext;
                operationContext.UseObjectPool = false;

                DoWrite("PartitionedOfReplica.handleRemove", "taskId=" + taskId + ", source=" + src, operationContext);

                if (args[0] is object[])
                {
                    // For bulk keys the provider name is taken from [5] when present, replacing
                    // any value read from [8].
                    if (args.Length > 5)
                        providerName = args[5] as string;

                    object[] keys = (object[])args[0];
                    // Bulk removal returns the whole key-to-result table as the serializable
                    // payload, or an empty response when the table is null.
                    Hashtable table = Local_Remove(keys, ItemRemoveReason.Removed, src, notification, taskId, providerName, NotifyEvent, operationContext);

                    OperationResponse operationResponse = new OperationResponse();

                    if (table != null)
                    {
                        operationResponse.SerializablePayload = table;
                    }
                    return operationResponse;
                }
                else
                {
                    object key = args[0];
                    CacheEntry e = null;
                    object lockId = null;
                    ulong version = 0;
                    LockAccessType accessType = LockAccessType.IGNORE_LOCK;
                    // Lock id, access type and version are read from [5], [6] and [7] only when
                    // the array has at least eight elements. Otherwise locks are ignored and the
                    // version is 0.
                    if (args.Length >= 8)
                    {
                        lockId = args[5];
                        accessType = (LockAccessType)args[6];
                        version = (ulong)args[7];
                    }

                    // When verification is requested and a replica may not be changed during state
                    // transfer, the call fails with a BucketTransferredException unless the
                    // cluster is under maintenance. The key-based Remove above handles this
                    // exception by waiting and trying again.
                    if (verifyOperation && (!AllowOperationOnReplicaDuringStateTxfr(key as string, src) && !IsClusterUnderMaintenance()))
                    {
                        throw new BucketTransferredException("Operation could not be completed due to state transfer");
                    }
                    
                    if (CurrentSubCluster.Coordinator != null)
                    {
                        // A node started as a mirror also refuses the operation when the
                        // coordinator does not permanently own the key's bucket, again unless
                        // maintenance is in progress.
                        if (verifyOperation && key != null && IsStartedAsMirror && !DistributionMgr.VerifyPermanentOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator) && !IsClusterUnderMaintenance())
                        {
                            throw new BucketTransferredException("Operation could not be completed due to state transfer");
                        }
                    }
                    
                    e = Local_Remove(key, ItemRemoveReason.Removed, src, notification, taskId, providerName, NotifyEvent, lockId, version, accessType, operationContext);

                    OperationResponse operationResponse = new OperationResponse();

                    if (e != null)
                    {
                        // With Object data format the cloned entry goes back whole. Otherwise the
                        // value is a UserBinaryObject, so its bytes go in UserPayload and the
                        // entry is cloned without its value.
                        if (_context.InMemoryDataFormat.Equals(Alachisoft.NCache.Common.Enum.DataFormat.Object))
                        {
                            operationResponse.UserPayload = null;
                            operationResponse.SerializablePayload = e.Clone();
                        }
                        else
                        {
                            Alachisoft.NCache.Common.Caching.UserBinaryObject ubObject = (Alachisoft.NCache.Common.Caching.UserBinaryObject)e.Value;
                            operationResponse.UserPayload = ubObject.Data;
                            operationResponse.SerializablePayload = e.CloneWithoutValue();
                        }
                    }

                    return operationResponse;
                }
            }
            catch (Exception)
            {
                // Errors are rethrown only when _clusteredExceptions is set. Otherwise the caller
                // gets null.
                if (_clusteredExceptions)
                    throw;
            }
            return null;
        }

        protected object handleRemoveGroup(object info)
        {
            try
            {
                // Expected layout is [0] group, [1] subgroup, [2] notify flag and an optional [3]
                // context. Unlike the other handlers, a missing context is tolerated here.
                object[] args = (object[])info;
                string group = args[0] as string;
                string subGroup = args[1] as string;
                bool notify = (bool)args[2];
                OperationContext operationContext = null;
                if (args.Length > 3)
                {
                    operationContext = args[3] as OperationContext;
                }
                if (operationContext != null)
                {
                    operationContext.UseObjectPool = false;
                }
                return Local_RemoveGroup(group, subGroup, notify, operationContext);
            }
            catch (Exception)
            {
                if (_clusteredExceptions)
                    throw;
            }
            return null;
        }


        /// <summary>
        /// Returns the enumerator for PartitionedCache.
        /// </summary>
        public override IDictionaryEnumerator GetEnumerator()
        {
            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();

            // The local part enumerates the keyset returned by handleKeyList for this node.
            IDictionaryEnumerator localEnumerator = new PartitionOfReplicasCacheBase.LazyPartitionedKeysetEnumerator(this, (object[])handleKeyList(), Cluster.LocalAddress, true);

            // With a single sub-coordinator the local keys are the whole cache, so no remote
            // enumeration is needed.
            if (SubCoordinators.Count == 1)
                return localEnumerator;

            return Clustered_GetEnumerator(SubCoordinators, localEnumerator);
        }

        /// <summary>
        /// Returns the next chunk of data at server
        /// </summary>
        public override EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();
            EnumerationDataChunk chunkData = null;

            long clientLastViewId = GetClientLastViewId(operationContext);
            string intendedRecipient = GetIntendedRecipient(operationContext);
            ArrayList _subCoordinators = new ArrayList();
            // During maintenance only active servers among the sub-coordinators are used as
            // possible recipients.
            if (!IsClusterUnderMaintenance())
            {
                _subCoordinators = SubCoordinators;
            }
            else
            {
                _subCoordinators = GetActiveServers(SubCoordinators);
            }

            Address intededRecipientAddress = null;

            // Routing by recipient happens only when the client reports view id -1, names a
            // recipient and the cluster has more than one sub-coordinator. In every other case the
            // chunk comes from the local store.
            if (clientLastViewId == -1 && !string.IsNullOrEmpty(intendedRecipient) && SubCoordinators.Count > 1)
            {
                foreach (Address node in _subCoordinators)
                {
                    // A node matches when its IP address string equals the recipient string, and
                    // the first match wins.
                    if (node.IpAddress.ToString() == intendedRecipient)
                    {
                        intededRecipientAddress = node;
                        break;
                    }
                }

                if (intededRecipientAddress != null)
                {
                    if (intededRecipientAddress.Equals(Cluster.LocalAddress))
                    {
                        chunkData = InternalCache.GetNextChunk(pointer, operationContext);
                    }
                    else
                    {
                        chunkData = Clustered_GetNextChunk(intededRecipientAddress, pointer, operationContext);
                    }
                }
                else
                {
                    // With no matching node, an empty chunk is returned that carries the caller's
                    // pointer back unchanged.
                    chunkData = new EnumerationDataChunk();
                    chunkData.Pointer = pointer;
                }

            }
            else
            {
                chunkData = InternalCache.GetNextChunk(pointer, operationContext);
            }
            return chunkData;
        }

    }
}
