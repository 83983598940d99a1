/*
 * Reads one counter value per collection pass over SNMP and publishes it as a
 * PerformanceStatistics sample. Initialize must run before CollectStats, because it turns the
 * collector's counter name into a single OID. CollectStats then queries that OID through the SNMP
 * client shared for this node's IP address and the cluster's name. It parses the reply as a float
 * and raises it to listeners. The client is fetched from the coordinator on the first collection
 * and kept afterwards.
 */
using System.Collections.Generic;
using System.Diagnostics;

using Alachisoft.NCache.Common.Monitoring;
using Microsoft.Win32;

using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Model.Snmp;
using System.Collections;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    class SNMPStatsCollector : CommonStatsCollectorBase
    {
        private PerformanceCounter _performanceCounter;
        private PerformanceStatistics _stats;

        protected IList<string> oids;
        SNMPClient _snmpClient;

        #region [ public methods ]

        public static string GetOID( string counter, string category )
        {
            if ( counter == null && string.IsNullOrEmpty(counter) )
                return null;

            #region - By image
            // Only the counter name picks the OID, and category plays no part. Several names share
            // one OID.
            switch (counter)
            {   
                case "Private Bytes":
                    return "1.3.6.1.4.1.12.1.1.62";
                case "Current Bandwidth":
                    return "1.3.6.1.4.1.12.1.1.1";
                case "Bytes Total/sec":
                    return "1.3.6.1.4.1.12.1.1.1";
                case "Requests/sec":
                    return "1.3.6.1.4.1.12.1.1.50";
                case "Additions/sec":
                    return "1.3.6.1.4.1.12.1.1.3";
                case "Fetches/sec":
                    return "1.3.6.1.4.1.12.1.1.7";
                case "Updates/sec":
                    return "1.3.6.1.4.1.12.1.1.5";
                case "Deletes/sec":
                    return "1.3.6.1.4.1.12.1.1.8";
                case "Count":
                    return "1.3.6.1.4.1.12.1.1.1";
                case "Cache Size":
                    return "1.3.6.1.4.1.12.1.1.26";
                case "NCache Cpu Usage":
                    return "1.3.6.1.4.1.12.1.1.59";
                case "% Processor Time":
                    return "1.3.6.1.4.1.12.1.1.56";
                case "Working Set":
                    return "1.3.6.1.4.1.12.1.1.58";
                case "% User Time":
                    return "1.3.6.1.4.1.12.1.1.1";
                case "% Network Usage":
                    return "1.3.6.1.4.1.12.1.1.63";
            }
            #endregion

            // A name missing from the table yields an empty string rather than null, so the list
            // built in Initialize still has one entry.
            return "";
        }




        public SNMPStatsCollector( Node node, string counter, string category, string instance )
            : base( node, counter, category, instance )
        {
            // One statistics object is reused for every sample, and CollectStats overwrites its
            // Value before each raise.
            _stats = new PerformanceStatistics( instance, counter, category );
        }

        #endregion



        #region Implementation of IStatsCollector

        public override void Initialize()
        {
            // A one-item list is enough, because SNMPClient.GetStatistics reads only the first
            // OID.
            oids = new List<string>() { SNMPStatsCollector.GetOID(_name, _category) };
            int count = oids.Count;
        }

        protected override void CollectStats()
        {
            if ( !this.Disposed )
            {
                if (  _snmpClient == null )
                {
                    // The coordinator caches clients per node string, so collectors for the same
                    // node share one connection.
                    _snmpClient = SNMPCoordinator.Instance.GetSNMPClient	(this._node.Address.IpAddress.ToString(),Management.ClusterManager.Instance.Name);
                }

                object value;
                value = _snmpClient.GetStatistics(oids);

                // The client returns null when it is not connected or a request failed; that null
                // is published as 0 rather than skipped.
                if ( value != null )
                {
                    _stats.Value = float.Parse((string)value);   
                }
                else
                {
                    _stats.Value = 0;
                }

                // The event is raised on every pass while the collector is not disposed, so
                // listeners see 0 while the node is unreachable.
                this.RaiseEvent ( _stats );
            }
        }



        public override void Dispose()
        {

            if ( _performanceCounter != null )
                _performanceCounter.Dispose ( );
            _performanceCounter = null;

        }
        #endregion
    }
}
