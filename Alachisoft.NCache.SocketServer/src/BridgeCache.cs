using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// A bridge's connection to one target cache, through the client API and its command path:
    /// hands the bridge's operations to the target's bridge handler. A server named "host:port" is reached on that port, any other on the
    /// port given.
    /// </summary>
    public class BridgeCache : IBridgeCache
    {
        private readonly string _cacheId;
        private readonly string _environment;
        private readonly BridgeServerInfo[] _servers;
        private readonly int _port;
        private ICache _cache;

        public event TargetCacheStopped TargetCacheStoppedEvent;

        public BridgeCache(string cacheId, string environment, BridgeServerInfo[] servers, int port)
        {
            _cacheId = cacheId;
            _environment = environment;
            _servers = servers ?? new BridgeServerInfo[0];
            _port = port;
        }

        public string UniqueID
        {
            get { return _cacheId + "." + _environment; }
        }

        public bool IsInitialized
        {
            get { return _cache != null && ((Alachisoft.NCache.Client.Cache)_cache).IsConnected; }
        }

        /// <summary>Connects to the first of the servers, in order of priority, that serves the cache (again, once its connection was lost).</summary>
        public void initialize()
        {
            _cache?.Dispose();
            List<BridgeServerInfo> servers = new List<BridgeServerInfo>(_servers);
            servers.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            CacheConnectionOptions options = new CacheConnectionOptions { ServerList = new List<ServerInfo>() };
            foreach (BridgeServerInfo server in servers)
            {
                string name = server.ServerName;
                int port = _port;
                int colon = name.LastIndexOf(':');
                if (colon > 0 && int.TryParse(name.Substring(colon + 1), out port))
                    name = name.Substring(0, colon);
                else port = _port;
                options.ServerList.Add(new ServerInfo(name, port));
            }
            _cache = CacheManager.GetCache(_cacheId, options);
        }

        /// <summary>
        /// Sends the operations to the target cache in one bridge batch, through the client
        /// protocol's command path: the target's bridge handler applies them as the bridge's, so
        /// that the target sends none of them back to its own bridge.
        /// </summary>
        /// <returns>The operations that failed, each with its exception.</returns>
        public Hashtable Replicate(BridgeOperation[] operations, bool compress)
        {
            if (!IsInitialized) initialize();
            Alachisoft.NCache.Client.Cache cache = (Alachisoft.NCache.Client.Cache)_cache;
            long requestId = cache.NewRequestId();
            Common.Protobuf.HybridBulkCommand bulk = new Common.Protobuf.HybridBulkCommand { requestId = requestId };
            bulk.data.Add(CompactBinaryFormatter.ToByteBuffer(operations, null));
            Common.Protobuf.Response response = cache.Send(new Common.Protobuf.Command
            {
                type = Common.Protobuf.Command.Type.HYBRID_BULK,
                requestID = requestId,
                hybridBulkCommand = bulk
            });
            return CompactBinaryFormatter.FromByteBuffer(response.hybridBulkResponse.binaryResult, null) as Hashtable ?? new Hashtable();
        }

        /// <summary>Empties the target cache as the bridge's clear, which the target sends back to no bridge.</summary>
        public void Clear()
        {
            Replicate(new[] { new BridgeOperation(BridgeOpCodes.ClearOperation, null, DateTime.UtcNow) }, false);
        }

        /// <summary>A round trip to the target cache: its item count.</summary>
        public object HeartBeat()
        {
            try
            {
                if (!IsInitialized) initialize();
                return _cache.Count;
            }
            catch (Exception)
            {
                TargetCacheStopped stopped = TargetCacheStoppedEvent;
                if (stopped != null) stopped();
                throw;
            }
        }

        /// <summary>Makes the target cache active (it sends its own writes to its bridge) or the bridge's passive target.</summary>
        public void MakeTargetCacheActivePassive(bool makeActive)
        {
            if (!IsInitialized) initialize();
            ((Alachisoft.NCache.Client.Cache)_cache).Send(new Common.Protobuf.Command
            {
                type = Common.Protobuf.Command.Type.BRIDGE_MAKE_TARGET_ACTIVE_PASSIVE,
                bridgeTargetRoleCommand = new Common.Protobuf.BridgeTargetRoleCommand { makeActive = makeActive }
            });
        }

        public bool IsRunning()
        {
            if (_cache == null) return false;
            try
            {
                HeartBeat();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _cache?.Dispose();
            _cache = null;
        }
    }
}
