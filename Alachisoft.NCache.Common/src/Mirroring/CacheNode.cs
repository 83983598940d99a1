namespace Alachisoft.NCache.Common.Mirroring
{
    /// <summary>A server of the mirror ring, named by its IP address.</summary>
    public class CacheNode
    {
        public CacheNode(string nodeId)
        {
            NodeId = nodeId;
        }

        public string NodeId { get; set; }

        public override string ToString()
        {
            return NodeId;
        }
    }
}
