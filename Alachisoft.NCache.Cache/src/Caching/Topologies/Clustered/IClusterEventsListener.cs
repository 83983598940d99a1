using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>Hears of the members that join and leave the cluster of a cache.</summary>
    internal interface IClusterEventsListener
    {
        bool OnMemberJoined(Address address, NodeIdentity identity);

        bool OnMemberLeft(Address address, NodeIdentity identity);
    }
}
