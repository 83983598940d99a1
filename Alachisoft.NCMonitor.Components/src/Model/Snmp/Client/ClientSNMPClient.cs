using System;
using Alachisoft.NCache.Common.Snmp;

namespace Alachisoft.NCMonitor.Components.Model.Snmp.Client
{

    #region [ ClientSNMPClient Class ]
    /* This class deviates slightly from SNMPClient in that its initialize function 
     * doesnt require knowledge of the cacheId for the GetSNMPPort function
     * this wont future proof it, but for the time being its fine */
    class ClientSNMPClient : SNMPClient
    {
        private string nodeName;
        private int port;

        /// <summary>
        /// Expects the node as "host:port". The host is used for the connection and the port
        /// replaces the cluster lookup.
        /// </summary>
        public ClientSNMPClient(string node,string cacheId) : base(node,cacheId)
        {
            string[] temp = node.Split(':');

            if(temp.Length >=1)
            {
                nodeName = temp[0];
                port = Convert.ToInt32(temp[1]);
            }
        }

        public override int GetSnmpPort()
        {
            return port;

        }

        /// <summary>
        /// Unlike the base class, this check and connect are not taken under a lock.
        /// </summary>
        public override void ConnectToSnmpServer()
        {
                if (_connected) return;
                int snmpPort = this.GetSnmpPort();
                try
                {
                    if (snmpPort != -1)
                    {
                        this._messanger = new SnmpMessenger(nodeName, snmpPort, 1000);
                        this.Initialized = true;
                        Connected = true;
                    }
                }
                catch (Exception exc)
                {
                    // Only a client that was connected before reports the failure, as in the base
                    // class.
                    if (Initialized) base.RaiseServerDisconnectedEvent();
                }
        }
    }
    #endregion

    #region [ ClientSNMPCoordinator Class ]
    class ClientSNMPCoordinator : SNMPCoordinator
    { }
    #endregion

}
