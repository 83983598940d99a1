using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary>A cache's <c>&lt;cache-deployment&gt;</c>: the servers it runs on.</summary>
    [Serializable]
    public class CacheDeployment : ICompactSerializable
    {
        [ConfigurationSection("servers")]
        public ServersNodes Servers { get; set; } = new ServersNodes();

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Servers.ServerNodeList);
        }

        public void Deserialize(CompactReader reader)
        {
            Servers = new ServersNodes { ServerNodeList = (ServerNode[])reader.ReadObject() };
        }
    }

    /// <summary><c>&lt;servers&gt;</c>, one <c>&lt;server-node&gt;</c> per server.</summary>
    [Serializable]
    public class ServersNodes
    {
        public List<ServerNode> NodesList { get; set; } = new List<ServerNode>();

        [ConfigurationSection("server-node")]
        public ServerNode[] ServerNodeList
        {
            get { return NodesList.ToArray(); }
            set { NodesList = new List<ServerNode>(value ?? new ServerNode[0]); }
        }
    }

    [Serializable]
    public class ServerNode : ICompactSerializable
    {
        [ConfigurationAttribute("ip")]
        public string IP { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IP);
        }

        public void Deserialize(CompactReader reader)
        {
            IP = reader.ReadString();
        }
    }
}
