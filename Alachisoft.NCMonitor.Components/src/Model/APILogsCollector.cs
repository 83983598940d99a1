/*
 * Polls one server node for runtime API log entries of a cluster and hands each non-empty batch to
 * subscribers of OnAPILogDataCollected. StartLogging and StopLogging ask the node's cache server
 * to begin or end logging for the cluster id. That server is found through the shared cluster
 * manager by the node's IP. CollectStats, run by the polling manager, then pulls the gathered
 * items. When a pull fails because logging was lost, CollectStats restarts logging itself so a
 * later poll can succeed.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;



namespace Alachisoft.NCMonitor.Components.Model
{
    public class APILogsCollector : PollableStatsCollectorBase
    {

        public event APILogDataCollected OnAPILogDataCollected
        {
            add
            {
                _apiLogDataCollected += value;
            }
            remove
            {
                _apiLogDataCollected -= value;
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


        protected virtual event APILogDataCollected _apiLogDataCollected;
        private static event ErrorMessage _errorMessage;
        protected string _clusterid;
        protected object _syncLock = new object();
        /// <summary>
        /// Set on the first failure in CollectStats so that only that failure is written to the
        /// log; this class only ever sets it, never clears it.
        /// </summary>
        protected bool exceptionOccured;
        protected ServerNode _node;
        protected string _version;

        public APILogsCollector(ServerNode node, string clusterId, string version)
        {
            _clusterid = clusterId;
            _node = node;
            _version = version;
            // PollingManager keys tasks by this id and refuses duplicates, so one manager holds at
            // most one collector with it.
            this.TaskId = "APILogsCollector";
        }

        public virtual void StartLogging()
        {
            try
            {
                // The last argument is null here, while WebAPILogsCollector passes its monitor id
                // instead. Failures are logged, not thrown.
                Management.ClusterManager.Instance.GetCacheServer(_node.Address.IpAddress.ToString()).StartAPILogging(_clusterid, _version, null);
            }
            catch (Exception e)
            {

                ErrorLogger.WriteToLog(e);
            }
        }

        public virtual void StopLogging()
        {
            lock (_syncLock)
            {
         
                try
                {
                    Management.ClusterManager.Instance.GetCacheServer(_node.Address.IpAddress.ToString()).StopAPILogging(_clusterid, null);
                    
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

                    List<APIRuntimeLogItem> apiLogItems = Management.ClusterManager.Instance.GetCacheServer(_node.Address.IpAddress.ToString()).GetAPILogData(_clusterid, null);
                    if (_apiLogDataCollected != null && apiLogItems != null && apiLogItems.Count > 0)
                    {
                        _apiLogDataCollected(_node, apiLogItems);
                    }
                }
            }
            catch (Exception e)
            {
                // An APILoggingException or a connection-lost message means the server stopped
                // logging, so logging is started again before the next poll.
                if (e is APILoggingException || e.Message.Contains("Logging has been stopped due to connection lost"))
                {
                    StartLogging();
                }

                if (!exceptionOccured)
                {
                    ErrorLogger.WriteToLog(e);
                    exceptionOccured = true;
                }

            }
            
        }
    }
}
