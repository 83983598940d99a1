using System.Collections;
using Alachisoft.NCache.Config;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// What clients route by: each bucket id mapped to the address of the member that serves it,
    /// the members clients connect to, and the cluster view the map belongs to.
    /// </summary>
    public class NewHashmap
    {
        public NewHashmap(long lastViewId, Hashtable map, ArrayList members, ServerMapping serverMapping)
        {
            LastViewId = lastViewId;
            Map = map;
            Members = members;
            ServerMapping = serverMapping;
        }

        public long LastViewId { get; }

        public Hashtable Map { get; }

        public ArrayList Members { get; }

        public ServerMapping ServerMapping { get; }
    }
}
