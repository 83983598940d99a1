/*
 * Binds a connection to a cache running in this process. It looks the cache up, replaces the
 * client's command executer with one on that cache, records the client's id and kind, and tells
 * the cache a client connected. The reply is an INIT value response with found set, plus the store
 * type configured for the cache. Any failure is sent back as an exception response. A failure
 * before the executer is replaced leaves the client's previous executer in place.
 */
using System;
using System.Net;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Connects the client to a cache this service runs; a cache that does not run here is an error.</summary>
    internal class InitializeCommand : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                InitCommand init = command.initCommand;
                CacheServer server = CacheProvider.Provider;
                // isDotNetClient is passed once as is and once negated. When there is no cache
                // provider, there is no cache, and the check below fails.
                Caching.Cache cache = server == null ? null : server.GetCacheInstanceIgnoreReplica(init.cacheId, null, null, init.isDotNetClient, !init.isDotNetClient, false, init.clientId, false);
                if (cache == null || !cache.IsRunning)
                    throw new OperationFailedException("Cache '" + init.cacheId + "' is not running on this server.");

                // A client that initializes again has its previous executer disposed before it
                // gets the new one.
                clientManager.CmdExecuter?.Dispose();
                clientManager.ClientID = init.clientId;
                clientManager.IsDotNetClient = init.isDotNetClient;
                clientManager.CmdExecuter = new NCache(cache, clientManager);
                // The cache lists its clients (the monitor's client processes).
                IPAddress address;
                // An IP that does not parse gives a null address instead of failing. The last
                // argument counts this client, because ConnectedClients is read before the cache
                // is told.
                cache.OnClientConnected(init.clientId, init.cacheId, new ClientInfo
                {
                    ClientID = init.clientId,
                    AppName = "NCache client",
                    IPAddress = IPAddress.TryParse(clientManager.ClientIP, out address) ? address : null,
                    MachineName = init.clientMachineName,
                    ProcessID = init.clientProcessId,
                    Status = ConnectivityStatus.Connected
                }, cache.ConnectedClients.Count + 1);

                // A cache configured without a store is a plain distributed cache.
                string store = CacheConfigManager.GetConfiguredCache(init.cacheId)?.Store;
                // Built as a full Response so storeType can sit next to the value; found set to
                // true marks a successful connection.
                _serializedResponsePackets.Add(ResponseHelper.SerializeResponse(new Response
                {
                    value = new ValueResponse { found = true },
                    requestId = command.requestID,
                    commandID = command.commandID,
                    responseType = Response.Type.INIT,
                    storeType = string.IsNullOrEmpty(store) ? "distributed-cache" : store
                }));
            }
            catch (System.Exception e)
            {
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
        }
    }
}
