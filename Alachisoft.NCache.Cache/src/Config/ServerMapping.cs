using System.Collections;

namespace Alachisoft.NCache.Config
{
    /// <summary>
    /// The server end points a cache's settings map, one address onto another (a node's
    /// private address onto the one others reach it at), as the settings' table holds them.
    /// </summary>
    public class ServerMapping
    {
        private readonly Hashtable _mappings;

        public ServerMapping(Hashtable mappings)
        {
            _mappings = mappings == null ? new Hashtable() : (Hashtable)mappings.Clone();
        }
    }
}
