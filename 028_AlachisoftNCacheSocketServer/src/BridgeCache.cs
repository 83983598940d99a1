using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// A bridge's connection to one target cache, through the client API: replays the bridge's
    /// operations there. A server named "host:port" is reached on that port, any other on the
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
            get { return _cache != null; }
        }

        /// <summary>Connects to the first of the servers, in order of priority, that serves the cache.</summary>
        public void initialize()
        {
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

        /// <summary>Runs each operation on the target cache.</summary>
        /// <returns>The operations that failed, each with its exception.</returns>
        public Hashtable Replicate(BridgeOperation[] operations, bool compress)
        {
            Hashtable failed = new Hashtable();
            foreach (BridgeOperation operation in operations)
            {
                try
                {
                    switch (operation.OpCode)
                    {
                        case BridgeOpCodes.Insert:
                            _cache.Insert(operation.Key, new CacheItem(operation.Data));
                            break;
                        case BridgeOpCodes.Remove:
                            _cache.Remove(operation.Key);
                            break;
                        case BridgeOpCodes.ClearOperation:
                            _cache.Clear();
                            break;
                        default:
                            throw new NotSupportedException("Operation " + operation.OpCode + " is not replayed on a target cache.");
                    }
                }
                catch (Exception e)
                {
                    failed[operation] = e;
                }
            }
            return failed;
        }

        public void Clear()
        {
            _cache.Clear();
        }

        /// <summary>A round trip to the target cache: its item count.</summary>
        public object HeartBeat()
        {
            try
            {
                return _cache.Count;
            }
            catch (Exception)
            {
                TargetCacheStopped stopped = TargetCacheStoppedEvent;
                if (stopped != null) stopped();
                throw;
            }
        }

        /// <summary>The caches reached through the client API keep no bridge role, so there is none to change.</summary>
        public void MakeTargetCacheActivePassive(bool makeActive)
        {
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
