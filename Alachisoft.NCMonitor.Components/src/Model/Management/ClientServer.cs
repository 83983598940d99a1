/*
 * Groups one client node with a list of server nodes. The list is created once and has no setter,
 * so callers fill it in place.
 */
using Alachisoft.NCache.Common.Monitoring;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.Management
{
    public class ClientServer
    {
        List<ServerNode> _servers = new List<ServerNode>();

        public List<ServerNode> Servers
        {
            get { return _servers; }
        }

        public ClientNode Client { get; set; }
    }
}
