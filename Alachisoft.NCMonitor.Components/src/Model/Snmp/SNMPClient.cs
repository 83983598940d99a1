/*
 * Wraps the SNMP connection to one node for one cache. The port is resolved through the cluster's
 * cache server, ConnectToSnmpServer builds a messenger once a port is known, and GetStatistics
 * queries it. When a request fails with a socket error, the client marks itself disconnected and
 * raises OnDisconnectedFromServer. Because Connected is then false, the coordinator's reconnect
 * loop later calls ConnectToSnmpServer again, which builds a new messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Snmp;

namespace Alachisoft.NCMonitor.Components.Model.Snmp
{
    #region [ Delegates ]

    public delegate void DisconnectedFromServer(SNMPClient client);
    #endregion

    public class SNMPClient
    {

        #region [ Fields ]

        private string _node;
        private int _snmpPort;
        /// <summary>
        /// This is set together with _connected on the first successful connect and is not reset by
        /// this class. Later connect failures are therefore reported as disconnects, while failures
        /// before any success stay silent.
        /// </summary>
        private bool _initalized;
        protected bool _connected;

        protected SnmpMessenger _messanger;
        private string _cacheId;

        #endregion

        #region [ Delegates ]

        public event DisconnectedFromServer OnDisconnectedFromServer
        {
            add { _disconnctedFromServerEvent += value; }
            remove { _disconnctedFromServerEvent -= value; }
        }

        #endregion

        #region [ Constructor ]

        public SNMPClient( string node, string cacheId )
        {
            _node = node;
            _cacheId = cacheId;
        }

        #endregion

        #region 

        public bool Initialized
        {
            get { return _initalized; }
            set { _initalized = value; }
        }

        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        #endregion

        #region Public Method(s)

        public virtual void Initialize()
        {
            // Once a connection has succeeded this does nothing; until then, each call retries
            // ConnectToSnmpServer.
            if ( !this.Initialized )
            {
                this.ConnectToSnmpServer();
            }
        }

        public virtual int GetSnmpPort()
        {
            // A result of -1 means no port is known: there is no cache server for the node, no
            // port table, or no entry for this cache id.
            int snmpPort = -1;
            Model.Management.CacheServer _server = Model.Management.ClusterManager.Instance.GetCacheServer(_node);
            if (_server != null)
            {
                System.Collections.Hashtable portTable = _server.GetSnmpPorts();
                if (portTable != null)
                {
                    if (portTable.Contains(_cacheId))
                        snmpPort = (int)portTable[_cacheId];
                }
            }

            return snmpPort;
        }

        public virtual void ConnectToSnmpServer()
        {
            // The lock keeps the connected check and the messenger replacement atomic between the
            // reconnect thread and callers. GetStatistics takes the same monitor on a socket
            // failure.
            lock ( this )
            {
                try
                {
                    if ( _connected ) return;
                    int snmpPort = this.GetSnmpPort();
                    // With no known port nothing happens and Connected stays false, so the
                    // coordinator retries on its next pass.
                    if (snmpPort != -1)
                    {
                        _messanger = new SnmpMessenger(_node, snmpPort, 1000);
                        _connected = true;
                        _initalized = true;
                    }
                   
                }
                catch ( Exception e )
                {
                    if ( _initalized ) this.RaiseServerDisconnectedEvent ( );
                }
            }
        }

        public virtual object GetStatistics(System.Collections.Generic.IList<string> strOids)
        {


            IList<CountersViewModel> CallBackTargetCounterViewModel = null;

            if ( _connected )
            {
                try
                {
                    if (_messanger != null)
                    {
                        // Only the first OID in the list is queried.
                        return _messanger.GetValuesAgainstOids(strOids[0] );
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    lock (this)
                    {
                        //It was showing simultaneous counters RED and Green, which was wrong
                        //That's because, in this case messenger would throw ObjectDisposedException essentially causing counters to show not connected
                        //While this routine was still clearing this window panes for not connected
                        if (_connected)
                        {
                            _connected = false;
                            this.RaiseServerDisconnectedEvent();
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }

            // This is reached when not connected, when the messenger is null, or after any
            // exception, so the result is then null.
            return CallBackTargetCounterViewModel;
        }


        public virtual void RaiseServerDisconnectedEvent()
        {
            if (_disconnctedFromServerEvent != null)
                _disconnctedFromServerEvent.BeginInvoke(this, null, null);
        }



        #endregion

        #region / --- Events --- /
        private event DisconnectedFromServer _disconnctedFromServerEvent;
        #endregion

    }
}
