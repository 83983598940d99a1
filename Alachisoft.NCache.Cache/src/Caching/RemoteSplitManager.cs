/*
 * Stands in for a split manager on another server, named by cache and server. Each supported
 * operation forwards to the CacheRenderer along with both names and returns the renderer's result.
 * HasHealthyCacheCluster, Initilaize and ReplicateJudgment throw NotSupportedException. Compact
 * serialization carries only the port, cache name and server name, so a deserialized instance
 * needs Renderer assigned before its forwarding members are used.
 */
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Net;

using System.Net;
using Alachisoft.NCache.Common.Topologies.Clustered;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCache.Caching
{
    internal sealed class RemoteSplitManager : IClusterSplitManager,ICompactSerializable
    {
        /// <summary>
        /// Copied from the renderer at construction and stays 0 when no renderer is given;
        /// Deserialize restores it.
        /// </summary>
        int _port;
        string _cacheName;
        string _serverName;
        Address _address;
        /// <summary>
        /// Renderer may be null here, but WeightedScore, Members and the forwarding operations
        /// dereference it later.
        /// </summary>
        internal RemoteSplitManager(string cacheName, string serverName, CacheRenderer cacheRenderer)
        {
            _cacheName = cacheName;
            _serverName = serverName;
            Renderer = cacheRenderer;

            if (Renderer != null)
                _port = Renderer.Port;
        }

        public bool HasHealthyCacheCluster
        {
            get { throw new System.NotSupportedException(); }
        }

        public double WeightedScore
        {
            get { return Renderer.GetWeightedScore(_cacheName, _serverName); }
        }

        /// <summary>
        /// Built on first use from _serverName, which must be an IP literal for IPAddress.Parse to
        /// succeed. The result is cached but not serialized, so it is rebuilt after
        /// deserialization.
        /// </summary>
        public Address Address
        {
            get
            {
                if (_address != null) return _address;

                return _address = new Address(IPAddress.Parse(_serverName), _port);
            }
        }

        public IList<Address> Members
        {
            get
            {
                return Renderer.GetMembers(_cacheName, _serverName);
            }
        }


        /// <summary>
        /// Not serialized, so it must be assigned again after deserialization.
        /// </summary>
        public CacheRenderer Renderer { get; set; }

        public void Initilaize()
        {
            throw new System.NotSupportedException();
        }

        public bool ReplicateJudgment(ReplicateJudgmentOperation operation)
        {
            throw new System.NotSupportedException();
        }

        public bool ProcessMergeJudgment(MergeJudgment judgment, string source, OperationType operation)
        {
            return Renderer.ProcessMergeJudgment(_cacheName, _serverName, source, judgment,operation);
        }
        public bool AcqurieClusterMergeLock(MergeLock lockInst, string source)
        {
            return Renderer.AcqurieClusterMergeLock(_cacheName,_serverName, source, lockInst);
        }

        public bool ReleaseClusterMergeLock(MergeLock lockInst, string source)
        {
            return Renderer.ReleaseClusterMergeLock(_cacheName, _serverName, source, lockInst);
        }

        public bool ProcessPing(MergeLock lockInst)
        {
            return Renderer.Ping(_cacheName, _serverName, lockInst);
        }

        public bool Restart(MergeLock lockInst)
        {
            return Renderer.RestartCache(_cacheName, _serverName,lockInst);
        }

        public bool PerformMergeFeasibilityChecks(IEnumerable members, bool isServerToServerTlsEnabled)
        {
            return Renderer.PerformMergeFeasibilityChecks(_cacheName, _serverName, members, isServerToServerTlsEnabled);
        }
        
        public void Dispose()
        {
        }

        /// <summary>
        /// Reads in the same order Serialize writes: port, cache name, server name. The as casts
        /// yield null for any non-string object.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            _port = reader.ReadInt32();
            _cacheName = reader.ReadObject() as string;
            _serverName = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_port);
            writer.WriteObject(_cacheName);
            writer.WriteObject(_serverName);
        }

       
    }
}
