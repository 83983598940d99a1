using System.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a member tells the others about itself when it joins: its subgroup, whether it runs as a replica, and where its clients connect.</summary>
    public class NodeIdentity : ICompactSerializable
    {
        public NodeIdentity()
        {
        }

        public NodeIdentity(bool isStartedAsMirror, string subGroupName, IPAddress rendererAddress, int rendererPort)
        {
            IsStartedAsMirror = isStartedAsMirror;
            SubGroupName = subGroupName;
            RendererAddress = rendererAddress;
            RendererPort = rendererPort;
        }

        public NodeIdentity(bool hasStorage, int rendererPort, IPAddress rendererAddress, string mapping = null)
            : this(hasStorage, rendererPort, rendererAddress, false, mapping)
        {
        }

        public NodeIdentity(bool hasStorage, int rendererPort, IPAddress rendererAddress, bool isStartedAsMirror, string mapping = null)
        {
            HasStorage = hasStorage;
            RendererPort = rendererPort;
            RendererAddress = rendererAddress;
            IsStartedAsMirror = isStartedAsMirror;
            Mapping = mapping;
        }

        /// <summary>Whether the member keeps data; one that does not only routes calls.</summary>
        public bool HasStorage { get; set; }

        /// <summary>The address the member's clients are told to use, when it differs from the one it binds.</summary>
        public string Mapping { get; set; }

        public bool IsStartedAsMirror { get; set; }

        public string SubGroupName { get; set; }

        public IPAddress RendererAddress { get; set; }

        public int RendererPort { get; set; }

        public override string ToString()
        {
            return (IsStartedAsMirror ? "replica of " : "coordinator of ") + SubGroupName + " @ " + RendererAddress + ":" + RendererPort;
        }

        public void Deserialize(CompactReader reader)
        {
            IsStartedAsMirror = reader.ReadBoolean();
            SubGroupName = reader.ReadObject() as string;
            string address = reader.ReadObject() as string;
            RendererAddress = address == null ? null : IPAddress.Parse(address);
            RendererPort = reader.ReadInt32();
            HasStorage = reader.ReadBoolean();
            Mapping = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IsStartedAsMirror);
            writer.WriteObject(SubGroupName);
            writer.WriteObject(RendererAddress?.ToString());
            writer.Write(RendererPort);
            writer.Write(HasStorage);
            writer.WriteObject(Mapping);
        }
    }
}
