/*
 * Pairs a server node with a list of server names held as strings. The list starts empty and can
 * be read, filled in place or replaced wholesale through its setter.
 */
using Alachisoft.NCache.Common.Monitoring;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.Management
{
    public class ClusterConnectedNodes
    {
        ServerNode _node;
        List<string> _servers = new List<string>();

        public ServerNode Node
        {
            get { return _node; }
            set { _node = value; }
        }

        public List<string> Servers
        {
            get { return _servers; }
            set { _servers = value; }
        }
    }
}
