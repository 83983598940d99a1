using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary><c>&lt;client-nodes&gt;</c> of a cache's deployment, one <c>&lt;client-node&gt;</c> per client.</summary>
    [Serializable]
    public class ClientNodes
    {
        public List<ClientNode> NodesList { get; set; } = new List<ClientNode>();

        [ConfigurationSection("client-node")]
        public ClientNode[] Nodes
        {
            get { return NodesList.ToArray(); }
            set { NodesList = new List<ClientNode>(value ?? new ClientNode[0]); }
        }
    }

    /// <summary>Where a client node of a cache stands, as the web manager last found it.</summary>
    public enum ClientNodeStatus
    {
        NotInstalled,
        Stopped,
        Running
    }
}
