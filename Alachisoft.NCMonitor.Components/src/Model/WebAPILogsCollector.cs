/*
 * Variant of the API log collector that works through an injected cluster manager instead of the
 * shared instance. It tags every start, stop and fetch with that manager's MonitorID, where the
 * base passes null. Its polling and recovery steps match the base: fetch items, raise the event
 * for a non-empty batch, and restart logging when the server reports that logging was lost.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model
{
    public class WebAPILogsCollector : APILogsCollector
    {
        private ClusterManager _clusterManager;

        /// <summary>
        /// CollectStats below raises this overriding event.
        /// </summary>
        protected override event APILogDataCollected _apiLogDataCollected;

        /// <summary>
        /// The base constructor sets TaskId to the base's id, so a PollingManager holds only one of
        /// this type or APILogsCollector.
        /// </summary>
        public WebAPILogsCollector(ServerNode node, string version, ClusterManager clusterManager) : base(node, clusterManager.Name, version)
        {
            this._clusterManager = clusterManager;
        }

        public override void StartLogging()
        {
            try
            {
                
                _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).StartAPILogging(_clusterid, _version, _clusterManager.MonitorID);
            }
            catch (Exception e)
            {
                ErrorLogger.WriteToLog(e);
            }
        }

        public override void StopLogging()
        {
            // Takes the base's _syncLock, as the base StopLogging does.
            lock (_syncLock)
            {

                try
                {
                    _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).StopAPILogging(_clusterid, _clusterManager.MonitorID);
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

                    List<APIRuntimeLogItem> apiLogItems = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).GetAPILogData(_clusterid, _clusterManager.MonitorID);
                    if (_apiLogDataCollected != null && apiLogItems != null && apiLogItems.Count > 0)
                    {
                        _apiLogDataCollected(_node, apiLogItems);
                    }
                }
            }
            catch (Exception e)
            {
                // Calls this class's StartLogging, so the restart also carries the monitor id.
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
