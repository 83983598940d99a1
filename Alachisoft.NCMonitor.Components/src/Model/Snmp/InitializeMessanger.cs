/*
 * Holds helpers for SNMP access by counter. A static initializer builds one messenger for a node's
 * cache, and a lookup turns a counter name and category into the OIDs to query. Initialize stores
 * its messenger and server in static fields, so all callers share them and each call replaces the
 * earlier messenger. GetOIDs builds a fresh list on each call and keeps no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Snmp;
using Alachisoft.NCMonitor.Components.Model.Management;



namespace Alachisoft.NCMonitor.Components.Model.Snmp
{
    class InitializeMessanger
    {
        /// <summary>
        /// This field is static and public, so whichever Initialize call ran last decides the
        /// messenger every user of this class sees.
        /// </summary>
        public static SnmpMessenger _messenger;
        static CacheServer _server;

        public InitializeMessanger (){}

        public static void Initialize ( Node node ,  string cacheId)
        {
                // The server is looked up by the node's IP address as a string. When the cluster
                // has no such server, nothing changes and any earlier messenger is kept.
                _server = ClusterManager.Instance.GetCacheServer ( node.Address.IpAddress.ToString ( ) );
                if ( _server != null )
                {
                    Hashtable PortTable = _server.GetSnmpPorts ( );
                    // The port stays 0 when the table has no entry for cacheId, and the messenger
                    // is still built with port 0.
                    int snmpPort = 0;
                    if ( PortTable.Contains ( cacheId ) )
                        snmpPort = ( int ) PortTable[cacheId];

                    _messenger = new SnmpMessenger ( node.Address.IpAddress.ToString ( ) , snmpPort , 1000 );
                }
        }
        public static List<string> GetOIDs ( string counter, string category )
        {
             List<string> oids = new List<string>();
             if ( counter == null && string.IsNullOrEmpty(counter) )  return null;


             // The category comparison is exact and case-sensitive. Only JvCache uses the first
             // table, where counters map to distinct OIDs; any other category, null included,
             // falls through to the second table.
             if (category =="JvCache")
             {

            #region - By image
                switch (counter)
                {
                    case "Private Bytes": oids.Add("1.3.6.1.4.1.12.1.1.62"); break;
                    case "Current Bandwidth": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Bytes Total/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Requests/sec": oids.Add("1.3.6.1.4.1.12.1.1.50"); break;
                    case "Additions/sec":oids.Add("1.3.6.1.4.1.12.1.1.3"); break;

                    case "Fetches/sec":  oids.Add("1.3.6.1.4.1.12.1.1.7"); break;
                    case "Updates/sec":  oids.Add("1.3.6.1.4.1.12.1.1.5"); break;
                    case "Deletes/sec": oids.Add("1.3.6.1.4.1.12.1.1.8"); break;

                    case "Count": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Cache Size": oids.Add("1.3.6.1.4.1.12.1.1.26"); break;

                    case "NCache Cpu Usage": oids.Add("1.3.6.1.4.1.12.1.1.59"); break;
                    case "% Processor Time": oids.Add("1.3.6.1.4.1.12.1.1.56"); break;
                    case "Working Set": oids.Add("1.3.6.1.4.1.12.1.1.58"); break;
                    case "% User Time": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;

                    case "% Network Usage": oids.Add("1.3.6.1.4.1.12.1.1.63"); break;
                    // An unknown counter adds nothing, so the caller gets an empty list rather
                    // than null.
                    default: break;


                }
                return oids;

             #endregion
             }

        #region - By image
        // In this table every listed counter adds the same OID. It also accepts names such as
        // Committed Bytes and Sessions Total that the JvCache table lacks, while Cache Size and
        // the CPU, working set and network counters are absent here.
        switch (counter)
                {
                    case "Private Bytes": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Current Bandwidth": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Bytes Total/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Requests/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Additions/sec":oids.Add("1.3.6.1.4.1.12.1.1.1"); break;

                    case "Fetches/sec":  oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Updates/sec":  oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Deletes/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;

                    case "Count": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    
                    case "% Processor Time": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Committed Bytes": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Read Operations/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Write Operations/sec": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Requests In Application Queue": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    case "Sessions Total": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;

                    case "Request Queue Size": oids.Add("1.3.6.1.4.1.12.1.1.1"); break;
                    
                    default: break;


                }
            
        #endregion
                // Either branch returns a list holding zero or one OID.
                return oids;
        }
    }
}
