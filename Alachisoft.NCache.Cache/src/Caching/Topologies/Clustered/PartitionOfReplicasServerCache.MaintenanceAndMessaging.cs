/*
 * Runs the maintenance, bridge-activation, shutdown-gating and pub/sub message paths of a
 * partition-of-replicas cluster node. Keyed and message operations find the owning node through
 * GetTargetNode or GetTargetNodes. If this node owns the data, the work runs on _internalCache and
 * is followed by Replicate(); otherwise it is sent to the owner over Cluster. Failures from
 * suspected nodes, timeouts, state transfer or moved buckets feed retry loops that regroup the
 * leftover keys on each pass. Maintenance and hot-configuration changes are passed on to
 * _mirrorCache and the distribution manager, and clients are then sent a fresh hashmap.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Maintenance;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Storage;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Caching.Queries.Filters;
using Alachisoft.NCache.Common.Locking;

using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.Statistics;

using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies;

using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
  internal partial class PartitionOfReplicasServerCache:PartitionOfReplicasCacheBase, ICacheEventsListener, IReplicationHandler
  {
    /// <summary>
    /// Takes an object[] whose first element is read as a boolean. True makes this cache active and
    /// turns bridge replication on. False makes it a bridge target: the local store is cleared, a
    /// clear is queued for the bridge, and replication is switched off. The result is always null.
    /// </summary>
    private object handleMakeBridgeTargetCacheActive(object info)
    {
      if (Convert.ToBoolean(((object[])info)[0]))
      {
        //activate the cache and start replication
        _context.IsBridgeTargetCache = false;
        // Both the context and the cache root carry the bridge-target flag, so both are reset
        // before CacheBecomeActive runs.
        _context.CacheRoot.IsBridgeTargetCache = false;
        CacheBecomeActive();

        if (_context.BridgeReplicator != null)
        {
          _context.BridgeReplicator.IsStartReplication = true;
        }
      }
      else
      {
        //make this cache the target cache and clear local cache
        _context.IsBridgeTargetCache = true;
        _context.CacheRoot.IsBridgeTargetCache = true;
        // The clear runs as a cache operation, and when a bridge replicator exists it is stamped
        // with that replicator's current UTC clock time as BridgeTargetTime.
        OperationContext cCtx = new OperationContext();
        cCtx.Add(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        if (_context.BridgeReplicator != null)
        {
          cCtx.Add(OperationContextFieldName.BridgeTargetTime, _context.BridgeReplicator.UTCBasedHPClock.GetCurrentTime());
        }
        _internalCache.Clear(null, DataSourceUpdateOptions.None, null, cCtx);
        if (_context.BridgeReplicator != null)
        {
          // The clear is queued on the bridge before replication is turned off.
          _context.BridgeReplicator.EqueueClearFromBridge();
          _context.BridgeReplicator.IsStartReplication = false;
        }
      }

      return null;
    }


    /// <summary>
    /// Uses the same one-element object[] layout as the other handlers and always returns null.
    /// </summary>
    private object handleContinueReplication(object info)
    {
      bool continueReplication = Convert.ToBoolean(((object[])info)[0]);

      return null;
    }

    /// <summary>
    /// Blocks until this node reports Running and throws InvalidOperationException if no internal
    /// cache exists. With more than one sub-coordinator the flag goes out across the cluster. With
    /// one or none, the flag is packed into the one-element array the handler expects and handled
    /// in-process.
    /// </summary>
    public override void ContinueReplcationToBridge(bool continueReplication)
    {
      _statusLatch.WaitForAny(NodeStatus.Running);
      if (_internalCache == null)
      {
        throw new InvalidOperationException();
      }
      if (this.SubCoordinators.Count > 1)
      {
        Clustered_ContinueReplicationToBridge(this.SubCoordinators, continueReplication);
      }
      else
      {
        object[] args = new object[1];
        args[0] = continueReplication;

        handleContinueReplication(args);
      }
    }

    
    /// <summary>
    /// Connectivity is checked against both the cluster port and the replica port of every viable
    /// member, not just the IP list that was passed in.
    /// </summary>
    public override bool VerifyClusterConnectivity(IList otherMembers)
    {
      IList members = AddReplicaToMembers(otherMembers);
      return base.VerifyClusterConnectivity(members);
    }

    /// <summary>
    /// Adds replica to other members ip addresses to included in calcuating final connectivity score in verification
    /// </summary>
    /// <param name="otherMembers">List of ip addresses of viable members</param>
    private IList AddReplicaToMembers(IList otherMembers)
    {
      // A null input yields an empty list, so the base check then scores against no members.
      IList members = new List<Address>();
      if (otherMembers == null) return members;
      CacheServerConfig cacheConfig = Context.CacheRoot.Configuration;
      foreach (System.Net.IPAddress ip in otherMembers)
      {
        members.Add(new Address(ip, cacheConfig.Cluster.Channel.TcpPort));
        // The replica listens one port above the cluster channel port. For example, with TcpPort
        // 7800 and two IPs the result holds four addresses: each IP at 7800 and at 7801. Every
        // element must be an IPAddress or the foreach cast throws.
        int replicaPort = cacheConfig.Cluster.Channel.TcpPort + 1;
        members.Add(new Address(ip, replicaPort));
      }
      return members;
    }

    /// <summary>
    /// Reports Initializing if any node in the stats list is still initializing, and Running
    /// otherwise, including when stats or the node list are null.
    /// </summary>
    private CacheNodeStatus GetClusterStatus()
    {

      if (_stats != null && _stats.Nodes != null)
      {
        // Iterating a clone keeps the loop unaffected by changes to the shared node list made
        // during the scan.
        foreach (NodeInfo info in _stats.Nodes.Clone() as ArrayList)
        {
          if (info.CacheNodeStatus == CacheNodeStatus.Initializing)
            return info.CacheNodeStatus;
        }
      }

      return CacheNodeStatus.Running;
    }

    /// <summary>
    /// A node not started as a mirror also marks its mirror cache, so both take part in the same
    /// maintenance window.
    /// </summary>
    internal override void MarkForMaintenance(MaintenanceInfo info)
    {
      base.MarkForMaintenance(info);
      if (!IsStartedAsMirror)
      {
        _mirrorCache.MarkForMaintenance(info);
      }
    }

    /// <summary>
    /// Returns true if either the regular or the partition-of-replicas state transfer task is
    /// running; if neither is, the mirror cache is asked. Any exception is swallowed and the value
    /// found so far is returned.
    /// </summary>
    public override bool IsClusterInStateTransfer()
    {
      bool isInSTATE_XFER = false;
      try
      {
        if ((_stateTransferTask != null && _stateTransferTask.IsRunning) || (_porStateTransferTask != null && _porStateTransferTask.IsRunning))
          isInSTATE_XFER = true;
        if (!isInSTATE_XFER && _mirrorCache != null)
        {
          isInSTATE_XFER = _mirrorCache.IsClusterInStateTransfer();
        }
      }
      catch (Exception)
      {
      }
      return isInSTATE_XFER;
    }

    /// <summary>
    /// After the base exit, peers are optionally told maintenance is over. Clients are always sent
    /// the current owner hashmap for the last view.
    /// </summary>
    internal override void ExitMaintenance(bool notify)
    {
      base.ExitMaintenance(notify);
      if (notify)
      {
        NotifyExitMaintenaceMode();
      }

      // The two calls differ only in the fifth argument, which ends up equal to
      // _notifyHashmapChange.
      if (_notifyHashmapChange)
      {
        NotifyHashmapChanged(Cluster.LastViewID, DistributionMgr.GetOwnerHashMapTable(Cluster.Renderers, Cluster.MaintenanceInfo != null), GetClientMappedServers(_groupCoords.Clone() as ArrayList), true, true, true, Cluster.ServerMapping);
      }
      else// Notify the clients to update the hashmap
        NotifyHashmapChanged(Cluster.LastViewID, DistributionMgr.GetOwnerHashMapTable(Cluster.Renderers, Cluster.MaintenanceInfo != null), GetClientMappedServers(_groupCoords.Clone() as ArrayList), true, false, true, Cluster.ServerMapping);
    }

    /// <summary>
    /// Takes the distribution manager out of maintenance mode, then broadcasts a
    /// StateTransferInDisabled function to an absolute majority without waiting for replies.
    /// </summary>
    private void NotifyExitMaintenaceMode()
    {

      if (DistributionMgr != null)
      {
        DistributionMgr.ExitMaintenceMode();
      }
      Function function = new Function((int)OpCodes.StateTransferInDisabled, null, false);
      function.ResponseExpected = false;
      Cluster.Broadcast(function, GroupRequest.GET_ABS_MAJORITY, false, Priority.Normal);
    }

    public override void OnExitMaintenanceMode(Address address)
    {
      base.OnExitMaintenanceMode(address);

      // Only a replica that is not the sub-cluster coordinator and has persistence enabled stops
      // its persistence store; the null-conditional calls tolerate a missing context or store.
      if (!CurrentSubCluster.IsCoordinator && _context.CacheImpl != null && _context.CacheImpl.IsPersistenceEnabled)
      {
        NCacheLog.CriticalInfo("Maintenance mode exit. Stoping persistence thread on replica.");
        _context?.DataPersistenceStore?.Stop();
      }
    }

    /// <summary>
    /// On a kill, only the distribution manager is taken out of maintenance mode; the state
    /// transfer tasks and the async replicator keep their maintenance info.
    /// </summary>
    public override void RealeaseMaitnainceResourcesOnKill()
    {
      if (DistributionMgr != null)
        DistributionMgr.ExitMaintenceMode();
    }

    /// <summary>
    /// Clears MaintenanceInfo only on the components that flagged themselves as acquired for
    /// maintenance, leaving the others untouched.
    /// </summary>
    private void ReleaseMaintenanceResources()
    {
      if (_stateTransferTask != null && _stateTransferTask.AcquiredForMaintenance)
        _stateTransferTask.MaintenanceInfo = null;


      if (_porStateTransferTask != null && _porStateTransferTask.AcquiredForMaintenance)
        _porStateTransferTask.MaintenanceInfo = null;

      if (asyncReplicator != null && asyncReplicator.AcquiredForMaintenance)
        asyncReplicator.MaintenanceInfo = null;
    }

    /// <summary> Reports if flag state_transfer is set or not </summary>
    /// <returns> true/false, true if cache in state transfer. </returns>
    public override bool IsInStateTransfer()
    {
      bool stateTransferStatus = false;

      // Outside maintenance, the method blocks until view installation completes so the answer
      // reflects a settled view.
      if (!IsClusterUnderMaintenance())
        this.Cluster.ViewInstallationLatch.WaitForAny(ViewStatus.COMPLETE);

      // An initializing state, either on this node or on any node in the stats list, counts as
      // state transfer without asking the distribution manager.
      if (GetNodeStatus() == CacheNodeStatus.Initializing || GetClusterStatus() == CacheNodeStatus.Initializing)
      {
        stateTransferStatus = true;
      }
      else
      {
        stateTransferStatus = DistributionMgr.InStateTransfer();
      }

      return stateTransferStatus;
    }

    /// <summary>
    /// returns true if the operation is allowed
    /// </summary>
    /// <param name="key"></param>
    /// <param name="opType"></param>
    public override bool IsOperationAllowed(object key, AllowedOperationType opType)
    {
      // Gating only applies while some servers are shutting down. A read or write is refused if
      // the key's owner or this node is shutting down. Other operation types pass.
      if (_shutdownServers != null && _shutdownServers.Count > 0)
      {
        Address targetNode = GetTargetNode(key as string, "");
        if (opType == AllowedOperationType.WRITE || opType == AllowedOperationType.READ)
        {
          if (base.IsShutdownServer(targetNode)) return false;
          if (base.IsShutdownServer(LocalAddress)) return false;
        }
      }
      return true;
    }

    /// <summary>
    /// returns true if the operation is allowed
    /// </summary>
    /// <param name="keys"></param>
    /// <param name="opType"></param>
    public override bool IsOperationAllowed(IList keys, AllowedOperationType opType, OperationContext operationContext)
    {
      if (_shutdownServers != null && _shutdownServers.Count > 0)
      {
        // When the client's last view matches the cluster's and no state transfer is running, only
        // this node is checked. Otherwise the keys are mapped to their owners, and the call is
        // refused if any owner is shutting down.
        if ((GetClientLastViewId(operationContext) == this.Cluster.LastViewID) && !IsInStateTransfer())
        {
          if (base.IsShutdownServer(LocalAddress)) return false;
        }
        else
        {
          ClusteredArrayList list = new ClusteredArrayList(keys);
          Hashtable nodes = (Hashtable)GetTargetNodes(list, string.Empty);
          if (nodes != null)
          {
            foreach (Address targetNode in nodes.Keys)
            {
              if (base.IsShutdownServer(targetNode)) return false;
            }
          }
        }

      }
      return true;
    }

    public override bool IsOperationAllowed(AllowedOperationType opType, OperationContext operationContext)
    {
      // While servers are shutting down: client admission without an operation context is refused,
      // and async operations are always refused. Cluster-member requests are refused from a
      // joining view, or from a current view when this node itself is shutting down. Every other
      // case is allowed.
      if (_shutdownServers != null && _shutdownServers.Count > 0)
      {
        if (operationContext == null && opType == AllowedOperationType.ALLOW_CLIENTS)
        {
          return false;
        }
        else if (opType == AllowedOperationType.ASYNC_OPERTION)
        {
          return false;
        }
        else if (opType == AllowedOperationType.GET_CLUSTER_MEMBERS)
        {
          long viewId = GetClientLastViewId(operationContext);

          if (viewId == ViewId.JoiningView)
            return false;
          else if (viewId == this.Cluster.LastViewID && base.IsShutdownServer(LocalAddress))
            return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Null results raise no notification; a non-null value must be an IList.
    /// </summary>
    public void OnTaskCallback(string taskId, object value, OperationContext operationContext, EventContext eventContext)
    {
      if (value != null)
        RaiseTaskCalbackNotifier(taskId, (IList)value, eventContext);
    }

    public override void ApplyHotConfiguration(HotConfig hotConfig)
    {
      base.ApplyHotConfiguration(hotConfig);
      // Hot configuration reaches the mirror cache as well, so both copies run with the same
      // settings.
      if (_mirrorCache != null)
      {
        _mirrorCache.ApplyHotConfiguration(hotConfig);
      }
    }
    
    /// <summary>
    /// Groups keys by owner and touches each group either locally or on the remote owner. Groups
    /// whose owner is suspected or times out are collected and regrouped on the next pass. The loop
    /// ends only when a pass leaves no keys behind.
    /// </summary>
    public override void Touch(List<string> keys, OperationContext operationContext)
    {
      List<string> ownedList = new List<string>();
      ClusteredArrayList list = new ClusteredArrayList(keys);
      do
      {
        IDictionaryEnumerator success = ((Hashtable)GetTargetNodes(list, string.Empty)).GetEnumerator();
        Hashtable keyList = null;
        while (success.MoveNext())
        {
          Address targetNode = success.Key as Address;
          keyList = (Hashtable)success.Value;
          if (targetNode != null)
          {
            var localkeys = MiscUtil.GetListFromCollection(keyList.Keys);
            try
            {
              if (targetNode != null)
              {
                if (targetNode.Equals(this.Cluster.LocalAddress))
                  Local_Touch(localkeys, operationContext);
                else
                  Clustered_Touch(targetNode, localkeys, operationContext);
              }
              continue;
            }
            catch (SuspectedException)
            {

              ownedList.AddRange(localkeys);
              // After a suspected owner, the pass waits _serverFailureWaitTime so the retry can be
              // routed under the updated distribution.
              Thread.Sleep(this._serverFailureWaitTime);
              if (Context.NCacheLog.IsInfoEnabled)
              {
                Context.NCacheLog.Info("PoRServerCache.Contains", targetNode + " left while addition");
              }
              continue;
            }
            catch (NGroups.SuspectedException)
            {

              ownedList.AddRange(localkeys);
              Thread.Sleep(this._serverFailureWaitTime);
              if (Context.NCacheLog.IsInfoEnabled)
              {
                Context.NCacheLog.Info("PoRServerCache.Contains", targetNode + " left while addition");
              }
              continue;
            }
            catch (NCache.Common.Exceptions.TimeoutException)
            {
              // A timed-out group is retried in the next pass without any wait.
              ownedList.AddRange(localkeys);
              if (Context.NCacheLog.IsInfoEnabled)
              {
                Context.NCacheLog.Info("PoRServerCache.Contains", targetNode + " operation timed out");
              }
            }
          }
        }
        // The next pass works only on the leftover keys, regrouped against the current owner map.
        list = new ClusteredArrayList(ownedList);
        ownedList.Clear();
      } while (list.Count > 0);

      // Indices are updated once for the full original key list, after all passes have finished.
      UpdateIndices(keys.ToArray(), operationContext);
      
    }
    
    /// <summary>
    /// Waits for Initializing or Running, then finds the owner of the message id. Only a locally
    /// owned message is assigned and replicated; for a remote owner, success stays false.
    /// </summary>
    public override bool AssignmentOperation(MessageInfo messageInfo, SubscriptionInfo subscriptionInfo, TopicOperationType type, OperationContext context)
    {
      if (ServerMonitor.MonitorActivity)
        ServerMonitor.LogClientActivity("PoRCache.AssignmentOperation", "Begin");
      _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
      if (_internalCache == null)
      {
        throw new InvalidOperationException();
      }

      bool success = false;
      try
      {
        Address targetNode = GetTargetNode(messageInfo.MessageId, "");

        if (targetNode == null)
          throw new Exception("No target node available to accommodate the data.");
        if (targetNode.Equals(Cluster.LocalAddress))
        {
          success = _internalCache.AssignmentOperation(messageInfo, subscriptionInfo, type, context);
          Replicate();
        }

      }
      catch (Caching.Exceptions.StateTransferException e)
      {
        // On a state transfer, the bucket id is logged and the call blocks until that bucket
        // settles, then returns false without retrying.
        _context.NCacheLog.Error("POR.AssignmentOperation", e + " " + messageInfo.MessageId + " " + DistributionMgr.GetBucketId(messageInfo.MessageId).ToString());
        DistributionMgr.Wait(messageInfo.MessageId, "");
      }
      catch (Exception e)
      {

        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.AssignmentOperation", e.ToString());
        throw e;
      }
      finally
      {
        if (ServerMonitor.MonitorActivity)
          ServerMonitor.LogClientActivity("PoRCache.AssignmentOperation", "End");
      }
      return success;
    }

    public override void RemoveMessages(IList<MessageInfo> messagesTobeRemoved, MessageRemovedReason reason, OperationContext context)
    {
      if (ServerMonitor.MonitorActivity)
        ServerMonitor.LogClientActivity("PoRCache.RemoveMessages", "Begin");
      _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
      if (_internalCache == null)
      {
        throw new InvalidOperationException();
      }
      try
      {
        // Only messages owned by this node are removed here; the rest of the input is ignored by
        // this call.
        IList<MessageInfo> msgs = new List<MessageInfo>();
        foreach (MessageInfo msgInfo in messagesTobeRemoved)
        {
          Address targetNode = GetTargetNode(msgInfo.MessageId, "");
          if (targetNode != null && targetNode.Equals(Cluster.LocalAddress))
          {
            msgs.Add(msgInfo);
          }
        }
        // Replication is triggered only when at least one local message was removed.
        if (msgs.Count > 0)
        {
          _internalCache.RemoveMessages(msgs, reason, context);
          Replicate();
        }

      }
      catch (Exception e)
      {

        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRCache.RemoveMessages", e.ToString());
        throw e;
      }
      finally
      {
        if (ServerMonitor.MonitorActivity)
          ServerMonitor.LogClientActivity("PoRCache.RemoveMessages", "End");
      }
    }

    public override bool StoreMessage(string topic, Caching.Messaging.Message message, OperationContext context)
    {
      if (ServerMonitor.MonitorActivity)
        ServerMonitor.LogClientActivity("PoRCache.StoreMessage", "begins");
      _statusLatch.WaitForAny(NodeStatus.Running);
      if (_internalCache == null)
        throw new InvalidOperationException();
      bool confirmAssignment = false;
      // The retry budget for suspected nodes is the smaller of 3 and the node count minus one. For
      // example, 5 nodes give 3 retries, 2 nodes give 1, and a single node gives 0.
      int retry = _stats.Nodes.Count > 3 ? 3 : _stats.Nodes.Count - 1;
      do
      {
        try
        {
          Address targetNode = GetTargetNode(message.MessageId, "");
          if (targetNode == null)
            throw new Exception("No target node available to accommodate the data.");
          if (targetNode.CompareTo(LocalAddress) == 0)
          {
            _internalCache.StoreMessage(topic, message, context);
            Replicate();
          }
          else
          {
            StoreMessageOperation op = new StoreMessageOperation(topic, message, context);
            Function func = new Function((int)OpCodes.StoreMessage, op);
            Cluster.SendMessage(targetNode, func, GetFirstResponse, false, Priority.Normal);
          }
        }
        catch (Caching.Exceptions.StateTransferException)
        {
          // A state transfer waits for the bucket and loops again without using up any retry
          // budget.
          DistributionMgr.Wait(message.MessageId, "");
          continue;
        }
        catch (NCache.Runtime.Exceptions.TimeoutException e)
        {
          if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PoRCache.StoreMessage()", e.ToString());
          // A timeout that directly follows a suspected-node failure is retried once, with the
          // flag reset; any other timeout is rethrown.
          if (confirmAssignment)
            confirmAssignment = false;
          else
            throw;
          continue;
        }
        catch (NCache.Runtime.Exceptions.SuspectedException e)
        {
          // Marks that the next timeout may come from the reshuffle after a lost node; the rethrow
          // comes only once the retry budget reaches zero.
          confirmAssignment = true;
          if (NCacheLog.IsInfoEnabled) NCacheLog.Info("PoRCache.StoreMessage()", e.ToString());
          if (retry == 0)
            throw;
          retry--;
          continue;
        }
        break;
      } while (true);
      // Every path that leaves the loop without throwing returns true.
      return true;
    }

    /// <summary>
    /// Groups topic-wise message ids by owner, acknowledging locally with replication or sending
    /// GET_ALL to remote owners. Failed groups gather in remainingMessages and are regrouped on the
    /// next pass. A null or empty grouping ends the call at once.
    /// </summary>
    public override void AcknowledgeMessageReceipt(string clientID, IDictionary<string, IList<string>> topicWiseMessageIds, OperationContext operationContext)
    {
      if (ServerMonitor.MonitorActivity)
        ServerMonitor.LogClientActivity("PORcache.AcknowledgeMessageReceipt", "Begin");
      HashVector<string, IList<string>> messages = new HashVector<string, IList<string>>(topicWiseMessageIds);
      HashVector<string, IList<string>> remainingMessages = new HashVector<string, IList<string>>();

      NCacheRuntimeException remainingException = null;
      bool retry = false;
      do
      {
        HashVector<Address, HashVector<string, IList<string>>> nodeWiseKeys = GetTargetNodes(messages);
        if (nodeWiseKeys == null)
        {
          return;
        }
        if (nodeWiseKeys != null && nodeWiseKeys.Count == 0)
        {
          return;
        }
        foreach (KeyValuePair<Address, HashVector<string, IList<string>>> entry in nodeWiseKeys)
        {
          Address targetNode = entry.Key;
          if (targetNode != null)
          {
            try
            {
              if (targetNode.Equals(LocalAddress))
              {
                _internalCache.AcknowledgeMessageReceipt(clientID, entry.Value, operationContext);
                Replicate();
              }
              else
              {
                AcknowledgeMessageOperation op = new AcknowledgeMessageOperation(clientID, entry.Value, operationContext);
                Function func = new Function((int)OpCodes.AcknowledgeMessageReceipt, op);
                Cluster.SendMessage(targetNode, func, GroupRequest.GET_ALL, Priority.Normal);
              }
            }
            catch (SuspectedException)
            {
              // Setting retry lets a timeout on a later group be retried once rather than failing
              // the whole call.
              retry = true;
              // Sleep for some time to allow the cluster to reshuffle, in the meanwhile 
              // the next call will get the operation routed to correct target server.
              Thread.Sleep(_serverFailureWaitTime);
              if (Context.NCacheLog.IsInfoEnabled)
              {
                Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", targetNode + " left while addition");
              }

              PopulateRemainingValue(entry.Value, ref remainingMessages);
            }
            catch (NCache.Runtime.Exceptions.TimeoutException tex)
            {
              if (Context.NCacheLog.IsInfoEnabled)
              {
                Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", targetNode + " operation timed out");
              }
              // Without a preceding suspicion, a timeout becomes a GeneralFailureException; with
              // one, the group is re-queued and the flag reset.
              if (retry)
              {
                retry = false;
                PopulateRemainingValue(entry.Value, ref remainingMessages);
                continue;
              }
              throw new GeneralFailureException(tex.Message, tex);
            }
            catch (BucketTransferredException)
            {
              // A group whose bucket moved is re-queued for the next pass without waiting.
              PopulateRemainingValue(entry.Value, ref remainingMessages);
            }
          }
        }
        // The leftovers are copied before the shared collection is cleared, so the next pass can
        // refill it.
        messages = new HashVector<string, IList<string>>(remainingMessages);
        remainingMessages.Clear();
      } while (messages.Count > 0);

      if (remainingException != null)
        throw remainingException;
    }

    /// <summary>
    /// Populate remaining population
    /// </summary>
    /// <param name="topicMessagesIds">populate items of this hashmap</param>
    /// <param name="totalRemainingMessages">add to this hashmap</param>
    private void PopulateRemainingValue(HashVector<string, IList<string>> topicMessagesIds, ref HashVector<string, IList<string>> totalRemainingMessages)
    {
      foreach (KeyValuePair<string, IList<string>> entry in topicMessagesIds)
      {
        if (totalRemainingMessages.ContainsKey(entry.Key))
        {
          IList<string> exstingMsgIds = totalRemainingMessages[entry.Key];
          foreach (string msgId in entry.Value)
          {
            exstingMsgIds.Add(msgId);
          }
        }
        else
        {
          totalRemainingMessages.Add(entry.Key, new List<string>(entry.Value));
        }
      }
    }
    /// <summary>
    /// Groups keys by owning node into lists keyed by Address. Each key is passed as a string, so a
    /// non-string key becomes null. Keys with no owner are dropped, and a null input yields an
    /// empty map.
    /// </summary>
    private HashVector GetTargetNodes(ClusteredArrayList keys)
    {
      HashVector list = new HashVector();
      if (keys != null)
      {
        foreach (object key in keys)
        {
          Address targetNode = GetTargetNode(key as string, null);
          if (targetNode != null)
          {
            if (list.Contains(targetNode))
            {
              ((ClusteredArrayList)list[targetNode]).Add(key);
            }
            else
            {
              ClusteredArrayList temp = new ClusteredArrayList();
              temp.Add(key);
              list[targetNode] = temp;
            }
          }
        }
      }

      return list;
    }
  }
}
