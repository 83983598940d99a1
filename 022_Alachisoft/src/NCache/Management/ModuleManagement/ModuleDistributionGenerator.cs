using System;
using System.Collections;
using System.Linq;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management.ModuleManagement
{
    /// <summary>
    /// The distribution of a search module's index over the nodes of a cache: an index map can
    /// be built from an existing index only where every node holds that index's folder, which
    /// each node checks for itself over its management port.
    /// </summary>
    public class ModuleDistributionGenerator
    {
        private readonly string _cacheName;
        private readonly string[] _nodes;

        public ModuleDistributionGenerator(CacheServerConfig config)
            : this(config.Name, config.CacheSettings?.CacheTopology?.Topology, new ArrayList(config.CacheDeployment.Servers.NodesList.Select(n => n.IP).ToList()))
        {
        }

        public ModuleDistributionGenerator(string cacheName, string topology, ArrayList nodes)
        {
            _cacheName = cacheName;
            _nodes = nodes.Cast<object>().Select(n => n.ToString()).ToArray();
        }

        /// <summary>Whether the node holds the existing index folder at the path; a ManagementException says why not.</summary>
        public bool IsMapUpdatePossible(string node, string path)
        {
            using (NCacheRPCService service = new NCacheRPCService(node))
            using (ICacheServer server = service.GetCacheServer(TimeSpan.FromSeconds(30)))
                return server.ValidateDirectory(path, true);
        }

        /// <summary>Whether the map of the index at the path can be built over the cache's nodes: every one must hold its folder.</summary>
        public bool GenerateMapFromExistingMap(string path)
        {
            try
            {
                return _nodes.All(node => IsMapUpdatePossible(node, path));
            }
            catch (ManagementException)
            {
                return false;
            }
        }
    }
}
