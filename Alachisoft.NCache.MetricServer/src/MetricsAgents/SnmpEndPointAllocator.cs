/*
 * Assigns each monitored instance an SNMP endpoint on any local address, using a separate port
 * range per publisher category, and remembers which endpoint each instance id holds. Caches,
 * PartitionOfReplica and PartitionReplica share the range starting at 11000, while Clients,
 * Bridges and BridgeSources start at 12000, 13000 and 14000. Each range is served by its own
 * SnmpPortsContainer, created on first use. ReleaseSnmpEndPoint hands a port back to the container
 * for the recorded category, so a later GetNextAvailableSnmpEndPoint call can reuse it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public class SnmpEndPointAllocator
    {
        /// <summary>
        /// First port tried for the three cache-related categories, which share one container.
        /// </summary>
        int cachesSnmpStartingPort = 11000;

        int clientsSnmpStartingPort = 12000;

        int bridgesSnmpStartingPort = 13000;

        int bridgedCachesSnmpStartingPort = 14000;

        /// <summary>
        /// Maps instance id to the category and endpoint it was given; one entry is kept per id.
        /// </summary>
        IDictionary<string, SnmpEndPointInfo> _occupiedEndPoints = new Dictionary<string, SnmpEndPointInfo>();

        SnmpPortsContainer _cachePortsContainer;
        SnmpPortsContainer _clientPortsContainer;
        SnmpPortsContainer _bridgePortsContainer;
        SnmpPortsContainer _bridgedCachePortsContainer;

        object _mutex = new object();

        /// <summary>
        /// The category is stored with the endpoint so that a release returns the port to the
        /// container it came from.
        /// </summary>
        private struct SnmpEndPointInfo
        {
            public Publisher Category;
            public IPEndPoint EndPoint;
        }

        public IPEndPoint GetNextAvailableSnmpEndPoint(string instanceId, Publisher category)
        {
            // One lock guards the endpoint map and the lazy creation of containers; each container
            // also has its own lock.
            lock (_mutex)
            {
                int port = 0;

                switch (category)
                {
                    case Publisher.Caches:
                    case Publisher.PartitionOfReplica:
                    case Publisher.PartitionReplica:

                        // Each container is created on its category's first request, so a category
                        // that is never used never probes ports.
                        if (_cachePortsContainer == null)
                        {
                            _cachePortsContainer = new SnmpPortsContainer(cachesSnmpStartingPort);
                        }

                        port = _cachePortsContainer.GetNextAvailablePort();

                        break;
                    case Publisher.Clients:
                        if (_clientPortsContainer == null)
                        {
                            _clientPortsContainer = new SnmpPortsContainer(clientsSnmpStartingPort);
                        }

                        port = _clientPortsContainer.GetNextAvailablePort();

                        break;
                    case Publisher.Bridges:
                        if (_bridgePortsContainer == null)
                        {
                            _bridgePortsContainer = new SnmpPortsContainer(bridgesSnmpStartingPort);
                        }

                        port = _bridgePortsContainer.GetNextAvailablePort();

                        break;
                    case Publisher.BridgeSources:
                        if (_bridgedCachePortsContainer == null)
                        {
                            _bridgedCachePortsContainer = new SnmpPortsContainer(bridgedCachesSnmpStartingPort);
                        }

                        port = _bridgedCachePortsContainer.GetNextAvailablePort();

                        break;
                    // Any other category leaves port at 0, so the returned endpoint has port 0.
                    default:
                        break;
                }

                // IPAddress.Any makes the endpoint cover every local interface.
                var endPoint = new IPEndPoint(IPAddress.Any, port);

                var endPointInfo = new SnmpEndPointInfo()
                {
                    Category = category,
                    EndPoint = endPoint
                };

                // If the id is already recorded, the earlier entry stays, and the port just drawn
                // is returned without being recorded.
                if (!_occupiedEndPoints.ContainsKey(instanceId))
                {
                    _occupiedEndPoints.Add(instanceId, endPointInfo);
                }

                return endPoint;
            }
        }

        public bool TryGetSnmpEndPoint(string instanceId, out IPEndPoint endPoint)
        {
            lock (_mutex)
            {
                // On a miss, the out value is null and the method returns false.
                endPoint = null;

                SnmpEndPointInfo endPointInfo;

                if (_occupiedEndPoints.TryGetValue(instanceId, out endPointInfo))
                {
                    endPoint = endPointInfo.EndPoint;
                    return true;
                }

                return false;
            }
        }

        public void ReleaseSnmpEndPoint(string instanceId)
        {
            lock (_mutex)
            {
                SnmpEndPointInfo endPointInfo;

                // An unknown id does nothing; for a known id, the port is handed back before the
                // entry is dropped.
                if (_occupiedEndPoints.TryGetValue(instanceId, out endPointInfo))
                {
                    AddToReleasedPorts(endPointInfo.Category, endPointInfo.EndPoint.Port);
                    _occupiedEndPoints.Remove(instanceId);
                }
            }
        }

        private void AddToReleasedPorts(Publisher publisher, int port)
        {
            lock (_mutex)
            {
                switch (publisher)
                {
                    case Publisher.Caches:
                    case Publisher.PartitionOfReplica:
                    case Publisher.PartitionReplica:
                        // The container exists here because allocating an endpoint of this
                        // category created it.
                        _cachePortsContainer.AddToReleasedPorts(port);
                        break;
                    case Publisher.Clients:
                        _clientPortsContainer.AddToReleasedPorts(port);
                        break;
                    case Publisher.Bridges:
                        _bridgePortsContainer.AddToReleasedPorts(port);
                        break;
                    case Publisher.BridgeSources:
                        _bridgedCachePortsContainer.AddToReleasedPorts(port);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
