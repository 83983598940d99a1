using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>Whose replies a call to several members waits for.</summary>
    public enum ResponseMode : byte
    {
        /// <summary>Every member's reply.</summary>
        GET_ALL = GroupRequest.GET_ALL
    }
}
