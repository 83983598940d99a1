using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.StateTransfer;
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
        private readonly int _totalBuckets;
        /// <summary>Each configured node's cluster port; a node not configured yet has the cache's.</summary>
        private readonly Dictionary<string, int> _ports = new Dictionary<string, int>();
        private readonly int _clusterPort;

        /// <summary>For a map of <paramref name="totalBuckets"/> buckets over the cache's nodes.</summary>
        public ModuleDistributionGenerator(CacheServerConfig config, int totalBuckets) : this(config)
        {
            _totalBuckets = totalBuckets;
        }

        public ModuleDistributionGenerator(CacheServerConfig config)
            : this(config.Name, config.CacheSettings?.CacheTopology?.Topology, new ArrayList(config.CacheDeployment.Servers.NodesList.Select(n => n.IP).ToList()))
        {
            _clusterPort = config.CacheSettings?.CacheTopology?.ClusterSettings?.Channel.TcpPort ?? 0;
            foreach (ServerNode node in config.CacheDeployment.Servers.NodesList) _ports[node.IP] = node.Port != 0 ? node.Port : _clusterPort;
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

        /// <summary>Whether every node (a server node or its address) answers on its management port.</summary>
        public bool EnsureClusterConnectivity(ArrayList nodes)
        {
            try
            {
                foreach (object node in nodes)
                    using (NCacheRPCService service = new NCacheRPCService((node as ServerNode)?.IP ?? node.ToString()))
                    using (ICacheServer server = service.GetCacheServer(TimeSpan.FromSeconds(30)))
                        server.GetHostName();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The map after the node joins (<see cref="ClusterActivity.Startup"/>) or leaves the cache's nodes.</summary>
        public bool GenerateAndPropagateMap(ClusterActivity activity, string node, string path)
        {
            var nodes = _nodes.Where(n => n != node).ToList();
            if (activity == ClusterActivity.Startup) nodes.Add(node);
            return GenerateAndPropagateMap(activity, new ArrayList(nodes), path, false);
        }

        /// <summary>
        /// Deals the buckets out to the nodes (at their cluster ports) in turn and has each node keep the map beside
        /// the index at the path, as the cache's <c>.modulemap</c> the module loads; false when a node can't be reached.
        /// </summary>
        public bool GenerateAndPropagateMap(ClusterActivity activity, ArrayList nodes, string path, bool isNewMap)
        {
            string[] members = nodes.Cast<object>().Select(n => n.ToString()).ToArray();
            if (members.Length == 0) return false;
            Address[] addresses = members.Select(m => new Address(m, _ports.TryGetValue(m, out int port) ? port : _clusterPort)).ToArray();
            List<HashMapBucket> buckets = Enumerable.Range(0, _totalBuckets).Select(id => new HashMapBucket(addresses[id % addresses.Length], id, BucketStatus.Functional)).ToList();
            var map = new DistributionInfoMapper
            {
                BucketsMap = buckets,
                BucketOwnershipMap = addresses.ToDictionary(a => a.ToString(), a => buckets.Where(b => b.PermanentAddress.Equals(a)).ToList()),
                BucketsStats = new Dictionary<int, BucketStatistics>(),
                PartitionNodesInfo = addresses.ToDictionary(a => a.IpAddress.ToString(), a => new List<PartNodeInfo> { new PartNodeInfo(a, a.IpAddress.ToString(), true) }),
                CacheNodes = members.Select(m => new CacheNode(m)).ToArray(),
                CacheName = _cacheName,
                MapId = Guid.NewGuid().ToString(),
                TotalBuckets = _totalBuckets
            };
            byte[] content = System.Text.Encoding.UTF8.GetBytes(PersistenceModuleJsonFormatter.SerializeObject(map));
            try
            {
                foreach (string member in members)
                    using (NCacheRPCService service = new NCacheRPCService(member))
                    using (ICacheServer server = service.GetCacheServer(TimeSpan.FromSeconds(30)))
                        server.SaveModuleMap(path, _cacheName, content);
                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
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
