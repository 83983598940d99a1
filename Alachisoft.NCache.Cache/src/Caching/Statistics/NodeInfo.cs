using System.Collections;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>One member of a clustered cache as the others see it: where it is, what it keeps and its clients.</summary>
    public class NodeInfo : ICompactSerializable
    {
        private ArrayList _connectedClients = ArrayList.Synchronized(new ArrayList());

        public NodeInfo()
        {
        }

        public NodeInfo(Address address, bool isStartedAsMirror)
        {
            Address = address;
            IsStartedAsMirror = isStartedAsMirror;
        }

        public Address Address { get; set; }

        /// <summary>Where its clients connect.</summary>
        public Address RendererAddress { get; set; }

        public bool IsStartedAsMirror { get; set; }

        /// <summary>A member that runs inside its client's process and serves no other client.</summary>
        public bool IsInproc { get; set; }

        public string SubgroupName { get; set; }

        public CacheStatistics Statistics { get; set; }

        /// <summary>The ids of the clients connected to it.</summary>
        public ArrayList ConnectedClients
        {
            get { return _connectedClients; }
            set { _connectedClients = value; }
        }

        public string NodeGuid { get; set; }

        /// <summary>Grows with each announcement of its statistics, so an older one is not applied after a newer.</summary>
        public int StatsReplicationCounter { get; set; }

        public DataAffinity DataAffinity { get; set; }

        public CacheNodeStatus CacheNodeStatus { get; set; }

        /// <summary>Its ClusterCacheBase.NodeStatus bits.</summary>
        public BitSet Status { get; set; } = new BitSet();

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Address);
            writer.WriteObject(RendererAddress);
            writer.Write(IsStartedAsMirror);
            writer.Write(IsInproc);
            writer.WriteObject(SubgroupName);
            writer.WriteObject(Statistics);
            writer.WriteObject(new ArrayList(_connectedClients));
            writer.WriteObject(NodeGuid);
            writer.Write(StatsReplicationCounter);
            writer.WriteObject(DataAffinity);
            writer.Write((int)CacheNodeStatus);
            writer.Write(Status.Data);
        }

        public void Deserialize(CompactReader reader)
        {
            Address = reader.ReadObject() as Address;
            RendererAddress = reader.ReadObject() as Address;
            IsStartedAsMirror = reader.ReadBoolean();
            IsInproc = reader.ReadBoolean();
            SubgroupName = reader.ReadObject() as string;
            Statistics = reader.ReadObject() as CacheStatistics;
            _connectedClients = ArrayList.Synchronized((ArrayList)reader.ReadObject());
            NodeGuid = reader.ReadObject() as string;
            StatsReplicationCounter = reader.ReadInt32();
            DataAffinity = reader.ReadObject() as DataAffinity;
            CacheNodeStatus = (CacheNodeStatus)reader.ReadInt32();
            Status = new BitSet(reader.ReadByte());
        }
    }
}
