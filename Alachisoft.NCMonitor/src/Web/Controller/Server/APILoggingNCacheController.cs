/*
 * Connects per-server API log collection to the web monitor. For each server node, CreateTask
 * builds a WebAPILogsCollector and stores it in _dictToken under the node's lower-cased IP string.
 * It then starts the collector and hands it to the cluster manager's PollingManager. Collected
 * batches come back through apiLogdataCollectedCallBack into OnAPILogDataCollected, which raises
 * _apiViwerDetails. Node join and leave events, and StopTask, report a node label to
 * _statsReceiver, whose entries GetStats returns. Changes to _dictToken and to the callback are
 * made under _synLock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    public class APILoggingNCacheController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.APILoggingNCacheController
    {
        /// <summary>
        /// Supplies the graph entries and receives the node join and leave labels; while it is
        /// null, GetStats returns a new empty list.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;
        private ClusterManager _clusterManager;

        #region controller API's

        /// <summary>
        /// Raised by OnAPILogDataCollected with this controller as sender; while nothing
        /// subscribes, incoming batches are dropped.
        /// </summary>
        protected override event Components.Delegates.APIViewerDetails _apiViwerDetails;

        public override List<GraphEntry> GetStats()
        {
            if (_statsReceiver == null)
            {
                return new List<GraphEntry>();
            }
            else
            {
                return _statsReceiver.GetStats();
            }
        }

        /// <summary>
        /// The cast succeeds only when the runtime array is an ArgumentConfig[] (array covariance),
        /// otherwise it throws InvalidCastException; a null argument passes through, so
        /// Initialize(null) sets argumentConfig to null.
        /// </summary>
        public override void Initialize(IControllerArgument[] arguments)
        {
            argumentConfig = (ArgumentConfig[])arguments;
        }

        public override void OnAPILogDataCollected(ServerNode node, List<APIRuntimeLogItem> apiStats)
        {
            // There are three early exits: when DisposeOnWindows.Dispose is set, when nothing
            // subscribes to _apiViwerDetails, or when the batch is null.
            if (DisposeOnWindows.Dispose)
            {
                return;
            }

            if (_apiViwerDetails == null)
                return;

            if (apiStats == null)
                return;

            // Assigning a List<T> copies only the reference, so subscribers receive the same list
            // instance the collector passed in.
            List<APIRuntimeLogItem> apiStatsCopy = apiStats;

            if (_apiViwerDetails != null)
                _apiViwerDetails(this, apiStatsCopy);
        }

        #endregion controller API's

        #region Private Members
        

        public override void RegisterToken()
        {
            lock (_synLock)
            {
                // Node handlers are registered first; Initialize(null) runs only when serverNodes
                // is null and leaves argumentConfig null.
                RegisterNodeHandler();
                if (serverNodes == null)
                {
                    Initialize(null);
                }

                // The collector callback is created only when _apiViwerDetails has no subscribers;
                // CreateTask subscribes whatever apiLogdataCollectedCallBack holds to each new
                // collector.
                if (_apiViwerDetails == null)
                {
                    apiLogdataCollectedCallBack = new Components.Delegates.APILogDataCollected(OnAPILogDataCollected);
                }
            }
        }

        public override void RemoveToken()
        {
            lock (_synLock)
            {
                // Node handlers are removed here.
                UnRegisterNodeHandler();
                if (serverNodes == null)
                {
                    Initialize(null);
                }
                // After logging stops, each collector is detached from the callback and its
                // polling task is removed. The dictionary is then emptied and the callback
                // dropped, so collectors created later get no callback until a new one is
                // assigned.
                StopLogging();

                foreach (APILogsCollector token in _dictToken.Values)
                {
                    token.OnAPILogDataCollected -= apiLogdataCollectedCallBack;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                }
                _dictToken.Clear();
                apiLogdataCollectedCallBack = null;
            }
        }

        public override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                if (serverNodes == null)
                {
                    Initialize(null);
                }

                // RemoveToken is called once per entry in serverNodes; the first call empties
                // _dictToken and clears the callback, so later calls find no collectors to detach.
                if (serverNodes != null)
                {
                    foreach (ServerNode serverNode in serverNodes)
                    {
                        RemoveToken();
                    }
                }

            }
        }


        protected override void CreateTask(ServerNode serverNode)
        {
            // A node that is already tracked only bumps _widgetCount and gets no second collector.
            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                _widgetCount++;
                return;
            }

            string id = serverNode.Address.IpAddress.ToString().ToLower();
            APILogsCollector tokenAPILoggingCollector = new Components.Model.WebAPILogsCollector(serverNode ,AssemblyVersion, _clusterManager);

            tokenAPILoggingCollector.OnAPILogDataCollected += apiLogdataCollectedCallBack;

            tokenAPILoggingCollector.TaskId = "APILogsCollector" + id;

            if (_dictToken != null)
            {
                if (!_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                {
                    lock (_synLock)
                    {
                        _dictToken.Add(id, tokenAPILoggingCollector);
                    }

                    _widgetCount = 1;
                    tokenAPILoggingCollector.StartLogging();
                    _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                }
            }

            // Registration with the PollingManager comes last, after the collector has been
            // subscribed, stored and started.
            _clusterManager.PollingManager.AddPollingTask(tokenAPILoggingCollector);
        }

        #region NCache Server Controller
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            base.OnNodeJoinedHandler(cluster, node);
            // The cast throws InvalidCastException for a node that is not a ServerNode; replica
            // nodes get " (replica)" appended to their label.
            _statsReceiver.OnNodeJoinedHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }
      

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            base.OnNodeLeftHandler(cluster, node);
            _statsReceiver.OnNodeLeftHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }

     
        #endregion

        protected override void RegisterNodeHandler()
        {
            // UnRegisterNodeHandler must pass these same _nodeJoined and _nodeLeft delegates to -=
            // for the removal to take effect.
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        protected override void StopTask(ServerNode serverNode)
        {
            // The count drops even when the node has no collector in _dictToken.
            _widgetCount--;
            APILogsCollector token;
            if (!_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out token))
                return;

            // The collector is detached, marked Disposed and removed from polling before
            // StopLogging, so no further batch from it reaches OnAPILogDataCollected through this
            // callback.
            token.OnAPILogDataCollected -= apiLogdataCollectedCallBack;
            token.Disposed = true;
            RemovePollingTask(token.TaskId);
            token.StopLogging();

            lock (_synLock)
            {
                _dictToken.Remove(serverNode.Address.IpAddress.ToString());
            }

            // The label is built the same way as in CreateTask, including the replica suffix.
            _statsReceiver.OnNodeLeftHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
        }

        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        protected override void RemovePollingTask(string taskId)
        {
            _clusterManager.PollingManager.RemovePollingTask(taskId);
        }

        #endregion
    }
}
