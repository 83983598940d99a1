using System;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Client
{
    /// <summary>Opens the caches of the service for a client.</summary>
    public static class CacheManager
    {
        private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(90);

        /// <summary>The servers of each cache a client cache was opened in front of, for its own connections to it.</summary>
        private static readonly Dictionary<string, IList<ServerInfo>> s_serversBehindClientCaches = new Dictionary<string, IList<ServerInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// As <see cref="GetCache(string, CacheConnectionOptions)"/>, with the client cache of the
        /// name (a cache of topology client-cache in this machine's config.ncconf) in front: reads
        /// are served from it and load from the cache on a miss, writes go through it to the cache,
        /// and a copy is dropped when another client changes the item.
        /// </summary>
        public static ICache GetCache(string cacheName, CacheConnectionOptions cacheConnectionOptions, string clientCacheName, CacheConnectionOptions clientCacheConnectionOptions)
        {
            Cache cache = GetCache(cacheName, cacheConnectionOptions);
            if (string.IsNullOrEmpty(clientCacheName) || (cacheConnectionOptions?.IgnoreClientCache ?? false))
                return cache;
            try
            {
                cache.ClientCache = OpenClientCache(clientCacheName, cacheName, cacheConnectionOptions);
            }
            catch
            {
                cache.Dispose();
                throw;
            }
            return cache;
        }

        /// <summary>
        /// Connects to the named cache on the first of the options' servers that answers (this
        /// machine's client port when none is given).
        /// </summary>
        public static Cache GetCache(string cacheName, CacheConnectionOptions cacheConnectionOptions = null)
        {
            if (string.IsNullOrEmpty(cacheName)) throw new ArgumentNullException("cacheName");

            CacheConnectionOptions options = cacheConnectionOptions ?? new CacheConnectionOptions();
            IList<ServerInfo> servers = options.ServerList;
            if ((servers == null || servers.Count == 0) && options.FromClientCache)
                lock (s_serversBehindClientCaches)
                    s_serversBehindClientCaches.TryGetValue(cacheName, out servers);
            if (servers == null || servers.Count == 0)
            {
                // This machine's client port is its install's NCacheServer.Port (9800 without an install).
                Common.Util.ServiceConfiguration.EnsureLoaded();
                servers = new List<ServerInfo> { new ServerInfo("127.0.0.1", Common.Util.ServiceConfiguration.Port) };
            }

            System.Exception failure = null;
            foreach (ServerInfo server in servers)
            {
                Connection connection;
                try
                {
                    connection = Connection.Connect(server.Name, server.Port, options.ConnectionTimeout ?? DefaultConnectionTimeout,
                        options.ClientRequestTimeOut ?? DefaultRequestTimeout);
                }
                catch (OperationFailedException e)
                {
                    failure = e;
                    continue;
                }

                string clientId = Guid.NewGuid().ToString();
                Response init;
                try
                {
                    init = connection.Send(new Command
                    {
                        type = Command.Type.INIT,
                        initCommand = new InitCommand { cacheId = cacheName, clientId = clientId, isDotNetClient = true, clientProcessId = System.Diagnostics.Process.GetCurrentProcess().Id, clientMachineName = Environment.MachineName }
                    });
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return new Cache(cacheName, connection, clientId, init.storeType);
            }
            throw failure;
        }

        /// <summary>As <see cref="GetCache(string, CacheConnectionOptions)"/>, for the client cache's own connections to the cache behind it.</summary>
        internal static Cache GetCache(string cacheName, CacheConnectionOptions cacheConnectionOptions, bool isClientCache, bool isInProc)
        {
            return GetCache(cacheName, cacheConnectionOptions);
        }

        /// <summary>Starts the client cache of the name with its read-through and write-through providers over <paramref name="cacheName"/>.</summary>
        private static Caching.Cache OpenClientCache(string clientCacheName, string cacheName, CacheConnectionOptions options)
        {
            Caching.Cache clientCache = Caching.Cache.CreateFromConfigFile(Path.Combine(AppUtil.InstallDir, "config", "config.ncconf"), clientCacheName);
            if (clientCache.Configuration.CacheType != "client-cache")
                throw new OperationFailedException("Cache '" + clientCacheName + "' is not a client cache.");

            if (options != null && options.ServerList != null && options.ServerList.Count > 0)
                lock (s_serversBehindClientCaches)
                    s_serversBehindClientCaches[cacheName] = options.ServerList;

            Parameter[] parameters = { new Parameter { Name = "ServerCache", ParamValue = cacheName }, new Parameter { Name = "InProc", ParamValue = "True" } };
            clientCache.Configuration.BackingSource = new BackingSource
            {
                Readthru = new Readthru { Enabled = true, Providers = new[] { Provider("ClientCacheReadThru", typeof(ClientCacheReadThru), parameters) } },
                Writethru = new Writethru { Enabled = true, Providers = new[] { Provider("ClientCacheWriteThru", typeof(ClientCacheWriteThru), parameters) } }
            };
            clientCache.Context.SyncCache = new SyncCache(cacheName, null, 0, true);
            clientCache.Start();
            return clientCache;
        }

        private static Provider Provider(string providerName, Type type, Parameter[] parameters)
        {
            return new Provider
            {
                ProviderName = providerName,
                AssemblyName = type.Assembly.GetName().Name,
                ClassName = type.FullName,
                FullProviderName = type.Assembly.GetName().Name + ".dll",
                IsDefaultProvider = true,
                Parameters = parameters
            };
        }
    }
}
