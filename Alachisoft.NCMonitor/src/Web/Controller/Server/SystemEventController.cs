/*
 * Collects system event log entries from each cache server node for the web monitor's event view.
 * RegisterToken hooks node join and leave events. For every known server it announces the server
 * to the WebStatsReceiver and starts a SystemEventCollector on the cluster manager's polling
 * manager. Collectors are kept in _dictToken under the lowercased server IP, so leave handling and
 * UnRegisterToken can unhook each one, drop its sources and stop it. Event sources can be pushed
 * to all live collectors, and replica servers are shown with a " (replica)" suffix.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;


using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.DOM;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.DOM.Preferences;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.SystemEvents;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    /// <summary>
    /// Performance Controller for Web Client. This handles all the event view collections. It is passed to MVC.
    /// </summary>
    public class SystemEventController : Components.Controller.NCache.Server.SystemEventController
    {
        /// <summary>
        /// Supplies node events and the polling manager that runs each collector; RegisterToken
        /// dereferences it.
        /// </summary>
        private ClusterManager _clusterManager = null;

        /// <summary>
        /// Told of server joins and leaves by display name, and queried by GetStats.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;
        /// <summary>
        /// Filled by CreateDefualtSystemAlertConfig and read by RegisterSources().
        /// </summary>
        private SystemAlertOptionsConfig _systemAlertOptionsConfig;

        /// <summary>
        /// returns system statistics
        /// </summary>
        public override List<GraphEntry> GetStats()
        {
            // Returns an empty list, not null, when no receiver is set.
            if (_statsReceiver == null)
            {
                return new List<GraphEntry>();
            }
            else
            {
                return _statsReceiver.GetStats();
            }
        }

        public override void Initialize(Components.DOM.Controller.IControllerArgument[] arguments)
        {
            // The cast throws InvalidCastException unless the array's runtime type is
            // ArgumentConfig[].
            this.argumentConfig = (ArgumentConfig[])arguments;

            if (this.argumentConfig == null)
            {
                return;
            }
        }

        /// <summary>
        /// registers for all the required collectors
        /// </summary>
        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                // Node handlers are bound before the existing servers are walked.
                this.RegisterNodeHandler();
                this.eventViewerStatsCollectedcallback = new EventViewerStatsCollected(this.OnEventViewerStatsCollected);

                foreach (Alachisoft.NCache.Common.Monitoring.ServerNode serverNode in serverNodes)
                {
                    _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)": serverNode.Address.IpAddress.ToString());
                    CreateTask(serverNode);
                }
            }
        }

        /// <summary>
        /// creates a polling collector of system events for the given server node
        /// </summary>
        protected override void CreateTask(Alachisoft.NCache.Common.Monitoring.ServerNode serverNode)
        {
            // C# lock is reentrant, so taking _synLock again while RegisterToken holds it does not
            // block.
            lock (_synLock)
            {
                if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                {
                    return;
                }

                string id = serverNode.Address.IpAddress.ToString().ToLower();
                SystemEventCollector collector = new SystemEventCollector(serverNode, this._clusterManager);
                collector.TaskId = "SystemEventCollector" + id;
                collector.OnEventViewerStatsUpdateEvent += this.eventViewerStatsCollectedcallback;

                _clusterManager.PollingManager.AddPollingTask(collector);
                _dictToken.Add(id, collector);
                // Collectors created after sources were registered are given the same sources.
                if (_registeredSources != null)
                {
                    collector.RegisterSources(_registeredSources);
                }
            }
        }

        /// <summary>
        /// Unregister callbacks
        /// </summary>
        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();

                // Each collector is unhooked, has its sources dropped and loses its polling task,
                // so none keeps polling or calling back once the map is cleared.
                foreach (SystemEventCollector collector in _dictToken.Values)
                {
                    collector.OnEventViewerStatsUpdateEvent -= this.eventViewerStatsCollectedcallback;
                    collector.UnRegisterSources();
                    _clusterManager.PollingManager.RemovePollingTask(collector.TaskId);
                }
                _dictToken.Clear();
                this.eventViewerStatsCollectedcallback = null;
            }
        }

        /// <summary>
        /// bind to cluster node event handlers
        /// </summary>
        protected override void RegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        /// <summary>
        /// unbind node event callbacks
        /// </summary>
        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        /// <summary>
        /// Node event Handlers
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Alachisoft.NCache.Common.Monitoring.Node node)
        {
            // Base handling runs first, then the receiver hears the same replica-aware name that
            // RegisterToken uses.
            base.OnNodeJoinedHandler(cluster, node);
            _statsReceiver.OnNodeJoinedHandler(((Alachisoft.NCache.Common.Monitoring.ServerNode)node).IsReplica ? node.Address.IpAddress.ToString() + " (replica)" : node.Address.IpAddress.ToString());
        }

        protected override void OnNodeLeftHandler(string cluster, Alachisoft.NCache.Common.Monitoring.Node node)
        {
            lock (_synLock)
            {
                // The direct cast throws InvalidCastException if a non-server node arrives.
                Alachisoft.NCache.Common.Monitoring.ServerNode serverNode = (Alachisoft.NCache.Common.Monitoring.ServerNode)node;
                SystemEventCollector collector = null;
                if (!_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out collector))
                {
                    // For an untracked server the method ends here, so the receiver gets no leave
                    // notice for it.
                    return;
                }

                collector.OnEventViewerStatsUpdateEvent -= this.eventViewerStatsCollectedcallback;
                collector.Disposed = true;
                collector.UnRegisterSources();
                _clusterManager.PollingManager.RemovePollingTask(collector.TaskId);
                _dictToken.Remove(serverNode.Address.IpAddress.ToString());
            }
            // The leave notice is sent outside the lock, using the replica-aware name from the
            // join.
            _statsReceiver.OnNodeLeftHandler(((Alachisoft.NCache.Common.Monitoring.ServerNode)node).IsReplica ? node.Address.IpAddress.ToString() + " (replica)" : node.Address.IpAddress.ToString());
        }

        /// <summary>
        /// Builds default options with a log limit of 1000 and three named sources, which
        /// RegisterSources() reads back.
        /// </summary>
        private void CreateDefualtSystemAlertConfig()
        {
            _systemAlertOptionsConfig = new SystemAlertOptionsConfig();
            _systemAlertOptionsConfig.LogLimit = 1000;
            _systemAlertOptionsConfig.Sources = new SystemAlertSourceConfig[3];
            _systemAlertOptionsConfig.Sources[0] = new SystemAlertSourceConfig();
            _systemAlertOptionsConfig.Sources[0].Name = "NCache";
            _systemAlertOptionsConfig.Sources[1] = new SystemAlertSourceConfig();
            _systemAlertOptionsConfig.Sources[1].Name = "NCacheSvc";
            _systemAlertOptionsConfig.Sources[2] = new SystemAlertSourceConfig();
            _systemAlertOptionsConfig.Sources[2].Name = "NCExecutionSvc";
        }

        /// <summary>
        /// Flattens the configured source names into an array in config order;
        /// _systemAlertOptionsConfig must be built first.
        /// </summary>
        private string[] RegisterSources()
        {
            List<string> sources = new List<string>();
            foreach (SystemAlertSourceConfig item in _systemAlertOptionsConfig.Sources)
            {
                sources.Add(item.Name);
            }
            return sources.ToArray();
        }

        /// <summary>
        /// Sends the sources to every current collector under the lock, building a separate array
        /// for each; an empty list reaches each one as an empty array.
        /// </summary>
        public void RegisterSources(List<string> sources)
        {
            lock (_synLock)
            {
                foreach (SystemEventCollector collector in _dictToken.Values)
                {
                    collector.RegisterSources(sources.ToArray());
                }
            }
        }
    }
}
