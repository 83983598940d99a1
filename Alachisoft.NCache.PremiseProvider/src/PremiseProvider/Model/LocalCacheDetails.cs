
/*
 * Describes one cache as seen from a single server: identity, store type, topology, platform, one
 * ServerStatus and an IsInproc flag.
 */
namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class LocalCacheDetails
    {
        public string Name { get; set; }
        public string StoreType { get; set; }

        public string Topology { get; set; }

        public string ConfigId { get; set; }

        public string OSPlatform { get; set; }

        public ServerStatus ServerInfo { get; set; }

        public bool IsInproc { get; set; }
    }
}
