using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    /// <summary>Grows a persisted clustered cache's size when its members cannot hold the data, and sets it back once they can.</summary>
    internal interface ICacheSizeExpansionObserver
    {
        void OnMemberJoined(Address address, NodeIdentity nodeInfo);

        void OnMemberLeft(Address address, NodeIdentity nodeInfo);

        void OnCacheSizeIncreased();

        void HandleExpandCacheSize(long expandedSize, long targetSizeToCompensate);

        void HandleResetExpandedCacheSize();
    }
}
