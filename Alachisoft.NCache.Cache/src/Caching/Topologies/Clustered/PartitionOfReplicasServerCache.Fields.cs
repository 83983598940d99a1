using System.Collections;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.Topologies.Persistence;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The state of the partition-of-replicas cache that the other pieces read and no piece
    /// declares, and its constructor: the store, the distribution manager and the cluster of the
    /// configured servers (a replica listens on the cluster port + 1).
    /// </summary>
    internal partial class PartitionOfReplicasServerCache
    {
        public PartitionOfReplicasServerCache(IDictionary cacheClasses, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, IClusterEventsListener clusterListener, bool isStartedAsMirror)
            : base(properties, listener, context, clusterListener)
        {
            _isStartedAsMirror = isStartedAsMirror;
            _stats = new ClusterCacheStatistics { ClassName = "partitioned-replicas-server" };
            // A member's own partition of a persisted cache reads its buckets from the store while they load.
            _internalCache = context.DataPersistenceStore != null && !isStartedAsMirror
                ? new PersistenceHashedLocalCache(cacheClasses, this, properties, this, context, true, QueryAnalyzer)
                : new HashedLocalCache(cacheClasses, this, properties, this, context, !isStartedAsMirror);

            CacheServerConfig config = context.CacheRoot.Configuration;
            int clusterPort = config.Cluster.Channel.TcpPort;
            Address local = null;
            List<Address> servers = new List<Address>();
            foreach (CacheDeploymentServer server in config.Servers)
            {
                Address member = new Address(IPAddress.Parse(server.IP), server.Port == 0 ? clusterPort : server.Port);
                servers.Add(member);
                servers.Add(new Address(member.IpAddress, member.Port + 1));
                // Of servers listed on one port (as the web manager's wizard lists them), the one at the service's cluster IP.
                if (member.Port == clusterPort && (local == null || member.IpAddress.Equals(ServiceConfiguration.BindToClusterIP))) local = member;
            }
            // A member no server lists is the service's cluster IP on its cluster port; the replica its process keeps dials it there.
            if (local == null) servers.Add(local = new Address(ServiceConfiguration.BindToClusterIP ?? IPAddress.Loopback, clusterPort));
            // A replica keeps the partition of the server before its own in the configured order.
            int index = servers.FindIndex(server => server.IpAddress.Equals(local.IpAddress)) / 2;
            Address mirrored = servers[((index + config.Servers.Count - 1) % config.Servers.Count) * 2];
            if (isStartedAsMirror) local = new Address(local.IpAddress, clusterPort + 1);

            DistributionMgr = new PartitionedReplicaDistributionManager(60, _internalCache.MaxSize, null, null, null, new MirrorManager(context.NCacheLog) { ConfiguredOrder = config.Servers.ConvertAll(server => IPAddress.Parse(server.IP).ToString()) }, null, context.NCacheLog);
            DistributionMgr.LocalAddress = local;
            _identity = new Identity(true, 0, local.IpAddress, isStartedAsMirror);
            _identity.SubGroupName = (isStartedAsMirror ? mirrored : local).IpAddress.ToString();
            // Its own partition until a view names it: a member that leaves before then is met with one.
            _subgroupid = _identity.SubGroupName;
            _cluster = new ClusterService(Name, local, servers, _identity, this, config.Cluster.OpTimeout * 1000L);
            if (!isStartedAsMirror && config.Servers.Count > 1)
                _mirrorCache = new PartitionOfReplicasServerCache(cacheClasses, properties, null, context, null, true);
        }

        /// <summary>Matches changed items against the continuous queries of this member.</summary>
        private readonly Queries.ActiveQueryAnalyzer QueryAnalyzer = new Queries.ActiveQueryAnalyzer();

        /// <summary>What this member tells the others about itself.</summary>
        private readonly Identity _identity;

        /// <summary>Pulls the buckets this member takes over from other partitions.</summary>
        private StateTransferTask _stateTransferTask;

        /// <summary>Copies the buckets of this member's partition from the member that holds them.</summary>
        private StateTrxfrForReplicaTask _porStateTransferTask;

        /// <summary>The replica this process keeps of another partition.</summary>
        private PartitionOfReplicasServerCache _mirrorCache;

        private Latch _mirrorCacheLatch = new Latch();

        /// <summary>Errors of calls answered for other members reach those members instead of a default answer.</summary>
        private bool _clusteredExceptions = true;

        private bool _isStartedAsMirror;

        /// <summary>Events of changes made here for another member are raised where the data is held, not by its replica.</summary>
        private bool NotifyEvent
        {
            get { return !_isStartedAsMirror; }
        }

        /// <summary>Whether this instance is the replica of another member's partition.</summary>
        internal bool IsStartedAsMirror
        {
            get { return _isStartedAsMirror; }
        }

        /// <summary>The store's configured size; -1 while it was never lowered for a state transfer.</summary>
        private long _originalSize = -1;

        /// <summary>The coordinators of the partitions.</summary>
        private ArrayList _groupCoords = new ArrayList();

        /// <summary>Members that leave for good (shutdown) and whose buckets no call waits for.</summary>
        private ArrayList _shutdownServers;

        /// <summary>Grows the size of a persisted cache; none is made in this version, where clustered caches are not persisted.</summary>
        private ICacheSizeExpansionObserver _cacheSizeExpansionObserver;

        private bool _notifyHashmapChange;
        private bool resetSequence;
        private bool doStateTransfer;

        private Latch _sizeExpansionLatch = new Latch();
        private long _expandedCacheSizeTemp;
        private long _targetSizeToCompensateTemp;
        private bool _isResetSizeRequested;

        /// <summary>The partition this member belongs to (the pieces read it under this name too).</summary>
        private SubCluster _currGroup
        {
            get { return CurrentSubCluster; }
        }
    }
}
