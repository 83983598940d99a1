using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>How a message to one member is answered.</summary>
    public static class ClusterMessageType
    {
        /// <summary>A plain message: the member's reply is taken.</summary>
        public const byte Message = GroupRequest.GET_FIRST;
    }
}
