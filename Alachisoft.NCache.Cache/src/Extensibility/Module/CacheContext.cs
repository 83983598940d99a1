using System.Collections;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Logger;

using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Extensibility.Statistics;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// Gives a module access to the running cache. Most members read CacheRuntimeContext on each
    /// call, so they show current state rather than a snapshot.
    /// </summary>
    public class CacheContext
    {
        private ClusterInfo _clusterInfo;
        private Address _localCacheAddress;
        public CacheContext()
        {

        }

        public ModuleConfig Config
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the cache runtime context object
        /// </summary>
        internal CacheRuntimeContext CacheRuntimeContext
        {
            get;
            set;
        }

        /// <summary>
        /// These pass-through members throw NullReferenceException until CacheRuntimeContext has
        /// been assigned.
        /// </summary>
        public Caching.Cache Cache
        {
            get
            {
                return CacheRuntimeContext.CacheRoot;
            }
        }
      
        public ILogger NCacheLog
        {
            get { return CacheRuntimeContext.NCacheLog; }
        }
        public bool IsStartedAsMirror
        {
            get { return CacheRuntimeContext.IsStartedAsMirror; }
        }
#if CLUSTER_LAYER
        public IStatisticsCounter PerfStatsColl
        {
            get { return CacheRuntimeContext.PerfStatsColl; }
        }
#endif
        public ICachingModuleStatisticCounter ModulePerfStatsColl
        {
            get { return CacheRuntimeContext.ModulePerfStatsColl; }
        }
        public bool? IsClusteredImpl { get { return CacheRuntimeContext.IsClusteredImpl; } }
        public CacheTopology CacheTopology
        {
            get { return CacheRuntimeContext.CacheTopology; }
        }

#if CLUSTER_LAYER
        public NodeInfo Node
        {
            get;
            set;
        }
#endif
        public IDataFormatService CachingSubSystemDataService
        {
            get { return CacheRuntimeContext.CachingSubSystemDataService; }
        }
        public CacheServerConfig CacheConfig
        {
            get { return CacheRuntimeContext.CacheRoot.Configuration; }
        }
        public long CacheSize
        {
            get
            {
                return CacheRuntimeContext.CacheRoot.Size;
            }
        }

#if CLUSTER_LAYER
        public bool RequiresReplication
        {
            get { return CacheRuntimeContext.CacheImpl.RequiresReplication; }
        }
#endif
        public CacheRenderer Render
        {
            get
            {
                return CacheRuntimeContext.Render;
            }
        }
      
        public CachingModule CachingModule
        {
            get;
            set;
        }
#if CLUSTER_LAYER
        public PartitioningStrategy DistributionStrategy
        {
            get { return CacheRuntimeContext.CacheImpl.GetPartitioningStrategy(); }
        }
#endif
        /// <summary>
        /// For a local topology the address is built once from the renderer's IP and port and then
        /// kept; it stays null while no renderer is set. Any other topology reads it from
        /// ClusterInfo, which throws if ClusterInfo is null.
        /// </summary>
        public Address LocalAddress
        {
            get
            {
                Address address = new Address();

                if (CacheTopology == CacheTopology.Local)
                {
                    if (_localCacheAddress == null && Render != null)
                    {
                        _localCacheAddress = new Address(Render.IPAddress, Render.Port);
                    }

                    return (_localCacheAddress);
                }
                else
                {
                    return (ClusterInfo.LocalAddress);
                }
            }
        }

        /// <summary>
        /// A local topology yields a fresh map with one entry keyed by the renderer's IP, or an
        /// empty map when there is no renderer. Other topologies return the renderer table held by
        /// ClusterInfo instead of a new map.
        /// </summary>
        public Hashtable ClusterIPMap
        {
            get
            {
                Hashtable addressMap = new Hashtable();
                if (CacheTopology == CacheTopology.Local)
                {
                    if (Render != null)
                    {
                        Address address = new Address(Render.IPAddress, Render.Port);
                        addressMap.Add(Render.IPAddress, address);
                    }
                }
                else
                {
                    return (ClusterInfo.Renderers);
                }
                return addressMap;
            }
        }
#if CLUSTER_LAYER
        /// <summary>
        /// The cast throws InvalidCastException when the cache implementation is not clustered, so
        /// this must not be read on a local cache.
        /// </summary>
        public ArrayList Servers
        {
            get { return ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.ActiveServers; }
        }
#endif
        internal ClusterCacheBase CacheImpl
        {
            get { return (ClusterCacheBase)CacheRuntimeContext.CacheImpl; }
        }
        /// <summary>
        /// Built once for a clustered cache and then reused. Each read refreshes renderers, last
        /// view id, coordinator flag and members from the cluster, but the local address keeps the
        /// value captured when the object was created. Null when the cache implementation is not a
        /// ClusterCacheBase.
        /// </summary>
        public ClusterInfo ClusterInfo
        {
            get
            {
                if (CacheRuntimeContext.CacheImpl is ClusterCacheBase)
                {
                    if (_clusterInfo == null)
                    {
                        _clusterInfo = new ClusterInfo(((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.Renderers, ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.LocalAddress,
                                                 ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.LastViewID, ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.IsCoordinator,
                                                 ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.Members);
                        ClusterInfo = _clusterInfo;
                    }
                    else
                    {
                        _clusterInfo.Renderers = ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.Renderers;
                        _clusterInfo.LastViewID = ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.LastViewID;
                        _clusterInfo.IsCoordinator = ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.IsCoordinator;
                        _clusterInfo.Members = ((ClusterCacheBase)CacheRuntimeContext.CacheImpl).Cluster.Members;
                    }

                    return _clusterInfo;
                }
                else
                {
                    return null;
                }
            }
            internal set { _clusterInfo = value; }
        }

#if CLUSTER_LAYER
        /// <summary>
        /// Hands the module name and operation bytes to the cache implementation for replication to
        /// the other servers.
        /// </summary>
        public void Replicate(string module, byte[] operationBytes)
        {
            CacheRuntimeContext.CacheImpl.ReplicateModuleOperation(module, operationBytes);
        }
#endif
    }
}
