using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// State of a cache on one server: whether it runs, how many items it holds and how many bytes
    /// they take out of the size it may grow to.
    /// </summary>
    [Serializable]
    public class CacheNodeStatistics : ICompactSerializable
    {
        public CacheNodeStatistics()
        {
        }

        public CacheNodeStatistics(ServerNode node)
        {
            Node = node;
        }

        public ServerNode Node { get; set; }
        public CacheNodeStatus Status { get; set; }
        public long ItemCount { get; set; }
        public long DataSize { get; set; }
        public long TotalCacheSize { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Node);
            writer.Write((int)Status);
            writer.Write(ItemCount);
            writer.Write(DataSize);
            writer.Write(TotalCacheSize);
        }

        public void Deserialize(CompactReader reader)
        {
            Node = (ServerNode)reader.ReadObject();
            Status = (CacheNodeStatus)reader.ReadInt32();
            ItemCount = reader.ReadInt64();
            DataSize = reader.ReadInt64();
            TotalCacheSize = reader.ReadInt64();
        }
    }

    /// <summary>Where a cache on a node stands.</summary>
    public enum CacheNodeStatus
    {
        NotRunning,
        Initializing,
        Running,
        StateTranfer
    }
}
