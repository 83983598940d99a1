/*
 * Carries a post-action event across the wire: the event kind, the cache name, the nodes involved
 * and a CacheDetails block. Both classes write their fields in the same order their Deserialize
 * reads them. A field added to one method must go in the same place in the other.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.PostActionManagement
{
    /// <summary>What a management call tells the node about the event its post actions follow.</summary>
    public class PostActionContext : ICompactSerializable
    {
        public PostActionsEnum EventType { get; set; }

        public string CacheName { get; set; }

        /// <summary>The nodes the event concerns.</summary>
        public List<string> Nodes { get; set; }

        public CacheDetails Cache { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // The enum goes through WriteObject as a boxed object and is read back with ReadObject
            // and a cast, not as a plain integer.
            writer.WriteObject(EventType);
            writer.Write(CacheName);
            writer.WriteObject(Nodes);
            // CacheDetails is nested through WriteObject and relies on its own Serialize and
            // Deserialize pair.
            writer.WriteObject(Cache);
        }

        public void Deserialize(CompactReader reader)
        {
            EventType = (PostActionsEnum)reader.ReadObject();
            CacheName = reader.ReadString();
            Nodes = (List<string>)reader.ReadObject();
            Cache = (CacheDetails)reader.ReadObject();
        }
    }

    public class CacheDetails : ICompactSerializable
    {
        public string Name { get; set; }

        public string Topology { get; set; }

        /// <summary>Every server of the cache's deployment.</summary>
        public List<string> CacheNodes { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Name);
            writer.Write(Topology);
            // The list is written whole, and Deserialize casts it back to List<string>.
            writer.WriteObject(CacheNodes);
        }

        public void Deserialize(CompactReader reader)
        {
            Name = reader.ReadString();
            Topology = reader.ReadString();
            CacheNodes = (List<string>)reader.ReadObject();
        }
    }
}
