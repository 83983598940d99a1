using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Net;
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

        /// <summary>Raised by one each time the cache's servers change.</summary>
        [ConfigurationAttribute("deployment-version")]
        public long DeploymentVersion { get; set; }

        /// <summary>The clients of the cache; null when it names none.</summary>
        [ConfigurationSection("client-nodes")]
        public Dom.ClientNodes ClientNodes { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Servers.ServerNodeList);
            writer.Write(DeploymentVersion);
            writer.WriteObject(ClientNodes?.NodesList.ConvertAll(node => node.Name).ToArray());
        }

        public void Deserialize(CompactReader reader)
        {
            Servers = new ServersNodes { ServerNodeList = (ServerNode[])reader.ReadObject() };
            DeploymentVersion = reader.ReadInt64();
            string[] clientNodes = (string[])reader.ReadObject();
            if (clientNodes != null)
                ClientNodes = new Dom.ClientNodes { Nodes = Array.ConvertAll(clientNodes, name => new Dom.ClientNode { Name = name }) };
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

        /// <summary>The address of each configured server (port 0).</summary>
        public List<Address> GetAllConfiguredNodes()
        {
            return NodesList.ConvertAll(node => new Address(node.IP, 0));
        }
    }

    [Serializable]
    public class ServerNode : ICompactSerializable
    {
        public ServerNode()
        {
        }

        public ServerNode(string ip, bool activeMirrorNode = false)
        {
            IP = ip;
            IsActiveMirrorNode = activeMirrorNode;
        }

        /// <summary>The node of a mirror cache that starts as the active one.</summary>
        [ConfigurationAttribute("active-mirror-node")]
        public bool IsActiveMirrorNode { get; set; }

        /// <summary>Two entries name the same server when their addresses match.</summary>
        public override bool Equals(object obj)
        {
            return obj is ServerNode node && string.Equals(IP, node.IP, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (IP ?? string.Empty).ToLowerInvariant().GetHashCode();
        }

        [ConfigurationAttribute("ip")]
        public string IP { get; set; }

        /// <summary>The member's cluster port; 0 where it uses the cluster port of the configuration.</summary>
        [ConfigurationAttribute("port")]
        public int Port { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IP);
            writer.Write(Port);
            writer.Write(IsActiveMirrorNode);
        }

        public void Deserialize(CompactReader reader)
        {
            IP = reader.ReadString();
            Port = reader.ReadInt32();
            IsActiveMirrorNode = reader.ReadBoolean();
        }
    }
}
