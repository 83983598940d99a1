using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Client
{
    /// <summary>Opens the caches of the service for a client.</summary>
    public static class CacheManager
    {
        private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(90);

        /// <summary>As <see cref="GetCache(string, CacheConnectionOptions)"/>; this client keeps no client cache, so one named here is refused.</summary>
        public static ICache GetCache(string cacheName, CacheConnectionOptions cacheConnectionOptions, string clientCacheName, CacheConnectionOptions clientCacheConnectionOptions)
        {
            if (!string.IsNullOrEmpty(clientCacheName))
                throw new OperationFailedException("Client cache '" + clientCacheName + "' cannot be used: this client connects to the cache on its servers only.");
            return GetCache(cacheName, cacheConnectionOptions);
        }

        /// <summary>
        /// Connects to the named cache on the first of the options' servers that answers (this
        /// machine's client port when none is given).
        /// </summary>
        public static ICache GetCache(string cacheName, CacheConnectionOptions cacheConnectionOptions = null)
        {
            if (string.IsNullOrEmpty(cacheName)) throw new ArgumentNullException("cacheName");

            CacheConnectionOptions options = cacheConnectionOptions ?? new CacheConnectionOptions();
            IList<ServerInfo> servers = options.ServerList != null && options.ServerList.Count > 0
                ? options.ServerList
                : new List<ServerInfo> { new ServerInfo("127.0.0.1") };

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

                try
                {
                    connection.Send(new Command
                    {
                        type = Command.Type.INIT,
                        initCommand = new InitCommand { cacheId = cacheName, clientId = Guid.NewGuid().ToString(), isDotNetClient = true }
                    });
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return new Cache(cacheName, connection);
            }
            throw failure;
        }
    }
}
