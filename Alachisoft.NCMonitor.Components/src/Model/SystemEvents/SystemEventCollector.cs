/*
 * Polls one server node for its latest system event log entries and raises
 * OnEventViewerStatsUpdateEvent when any arrive. RegisterSources tells the node's cache server
 * which event sources to watch, and UnRegisterSources clears them. Both log failures rather than
 * throw. CollectStats, run by the polling manager, fetches the entries gathered so far through the
 * same cluster manager. It looks the server up by the node's IP on every call.
 */
using System;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.SystemEvents
{
    public class SystemEventCollector : PollableStatsCollectorBase
    {
        public event EventViewerStatsCollected OnEventViewerStatsUpdateEvent
        {
            add
            {
                _eventViewerStatsUpdateEvent += value;
            }
            remove
            {
                _eventViewerStatsUpdateEvent -= value;
            }
        }

        public static event ErrorMessage OnErrorMessage
        {
            add
            {
                _errorMessage += value;
            }
            remove
            {
                _errorMessage -= value;
            }
        }

        protected event EventViewerStatsCollected _eventViewerStatsUpdateEvent;
        private static event ErrorMessage _errorMessage;
        private ClusterManager _clusterManager;
        private string _clusterid;
        private object _syncLock = new object();
        /// <summary>
        /// Set by the first failure in CollectStats and never cleared, so only that one is logged.
        /// </summary>
        private bool exceptionOccured;
        private ServerNode _node;

        public SystemEventCollector(ServerNode node, ClusterManager clusterManager)
        {
            this._clusterManager = clusterManager;

            _clusterid = clusterManager.Name;
            _node = node;
            // Id under which PollingManager stores this task; one manager refuses a second
            // collector with the same id.
            this.TaskId = "EventViewerStatsCollector";
        }

        public void RegisterSources(string[] sources)
        {
            try
            {
     
                _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).RegisterEventViewerEvents(sources);
            }
            catch (Exception e)
            {
   
                ErrorLogger.WriteToLog(e);
            }
        }
        public void UnRegisterSources()
        {
            // Unregistering is serialized on _syncLock, while registering and polling do not take
            // it.
            lock (_syncLock)
            {
                try
                {
               
                    _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).UnRegisterEventViewerEvents();
                 }
                catch (Exception e)
                {
                    
                    ErrorLogger.WriteToLog(e);
                }
            }
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    // The null-conditional call yields null if no server is returned. The Count
                    // test below is then false, so nothing is raised.
                    var latestEvents = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString())?.GetLatestEvents();
                    if (latestEvents?.Count > 0 && _eventViewerStatsUpdateEvent != null)
                    {
                        _eventViewerStatsUpdateEvent(_node, latestEvents);
                    }
                }
            }
            catch (Exception e)
            {
                if (!exceptionOccured)
                {
                    ErrorLogger.WriteToLog(e);
                    exceptionOccured = true;
                }
            }
        }
    }
}
