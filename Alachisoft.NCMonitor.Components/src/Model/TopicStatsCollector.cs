/*
 * Polls one server node for per-topic statistics and passes the dictionary to
 * OnTopicStatsCollectedEvent subscribers. Unlike the other collectors, it raises the event on
 * every successful poll with whatever dictionary the server returns, without checking for null or
 * empty results.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model
{
    public class TopicStatsCollector : PollableStatsCollectorBase
    {
        public event TopicStatsCollected OnTopicStatsCollectedEvent
        {
            add
            {
                _eventTopicStatsCollected += value;
            }
            remove
            {
                _eventTopicStatsCollected -= value;
            }
        }
        protected event TopicStatsCollected _eventTopicStatsCollected;

        private readonly object _syncLock = new object();
        private ClusterManager _clusterManager;
        readonly ServerNode _node;
        /// <summary>
        /// Only the first failure is logged, because the flag is private and never reset.
        /// </summary>
        bool _exceptionOccured;

        public TopicStatsCollector(ServerNode node, ClusterManager clusterManager)
        {
            this._clusterManager = clusterManager;

            _node = node;
            this.TaskId = "TopicStatsCollector";
        }

        protected override void CollectStats()
        {
            if (!Disposed)
            {
                // Fetch and raise both happen under _syncLock, so a slow handler holds the lock
                // for its full run.
                lock (_syncLock)
                {
                    try
                    {

                        Dictionary<string, TopicStats> topicStats =
                            _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).GetTopicStats();
                        if (_eventTopicStatsCollected != null)
                        {
                            _eventTopicStatsCollected(_node, topicStats);
                        }
                    }
                    catch (Exception e)
                    {
                        if (!_exceptionOccured)
                        {
                            ErrorLogger.WriteToLog(e);
                            _exceptionOccured = true;
                        }
                    }
                }
            }
        }
    }
}
