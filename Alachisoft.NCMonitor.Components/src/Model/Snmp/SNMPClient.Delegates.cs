/*
 * Delegate type whose handlers take the SNMPClient concerned and return nothing.
 */
using Alachisoft.NCMonitor.Logging;
using System.Net.Sockets;

namespace Alachisoft.NCMonitor.Components.Model.Snmp
{
    public delegate void DisconnectedFromServer(SNMPClient client);

}
