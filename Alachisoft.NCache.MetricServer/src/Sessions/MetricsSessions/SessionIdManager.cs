/*
 * Builds the key under which a publisher's metrics session is kept, from a base session id and the
 * publisher's metadata or data. Cache-type publishers get ":replica" appended for replica data.
 * Clients, bridges and bridged caches get their instance name, IP or cache id appended, and most
 * of these keys are lowercased.
 */
using Alachisoft.NCache.Common.Monitoring;
using System;

namespace Alachisoft.NCache.MetricServer.Sessions.MetricsSessions
{
   public class SessionIdManager
    {
        string replica = "replica";

        public string GetSessionId(string sessionId, CounterMetadataCollection counterMeta)
        {
            string newSessionId = sessionId;

            // Example with base "S1": cache data from a replica gives "S1:replica", with case
            // kept. A client with instance "Web-01" gives "s1:web-01", the whole key lowercased.
            // Node and other categories return the base id unchanged.
            switch (counterMeta.Category)
            {
                case Publisher.Cache:
                case Publisher.BridgeSource:
                case Publisher.BridgeDestination:
                    if (counterMeta.FromReplica)
                    {
                        newSessionId = sessionId + ":" + replica;
                    }
                    break;
                case Publisher.Client:
                case Publisher.BridgedCache:
                case Publisher.Bridge:
                    newSessionId = (sessionId + ":" + counterMeta.InstanceName).ToLower();
                    break;
            }
          
            return newSessionId;
        }

        /// <summary>
        /// Applies the same rules as the metadata overload, so metadata and later data from one
        /// publisher map to the same key.
        /// </summary>
        public string GetSessionId(string sessionId, CounterDataCollection counterdata)
        {
            string newSessionId = sessionId;
            switch (counterdata.Category)
            {
                case Publisher.Cache:
                case Publisher.BridgeSource:
                case Publisher.BridgeDestination:
                    if (counterdata.FromReplica)
                    {
                        newSessionId = sessionId + ":" + replica;
                    }
                    break;
                case Publisher.Client:
                case Publisher.BridgedCache:
                case Publisher.Bridge:
                    newSessionId = (sessionId + ":" + counterdata.InstanceName).ToLower();
                    break;
            }
            return newSessionId;
        }

        public string GetSessionId(string sessionId,CacheMetaData cacheMeta)
        {

            // A null id becomes empty. In the replica case, null concatenates as empty too, giving
            // ":replica".
            string newSessionId = sessionId ?? "";
            if (cacheMeta.FromReplica)
            {
                newSessionId = sessionId + ":" + replica;
            }
           
            return newSessionId;
        }

        public string GetSessionId(string sessionId, BridgeCacheMetaData bridgecache)
        {
            return (sessionId + ":" + bridgecache.CacheId).ToLower();

        }
        public string GetSessionId(string sessionId, BridgeMetaData bridge)
        {
           return (sessionId + ":" + bridge.BridgeName).ToLower();
           
        }

        public string GetSessionId(string sessionId, ClientMetaData client)
        {
            return (sessionId + ":" + client.BindIP).ToLower();
        }

        /// <summary>
        /// Unlike the client overload, the result is not lowercased.
        /// </summary>
        public string GetSessionId(string sessionId, string nodeIP)
        {
            return sessionId + ":" + nodeIP ;
        }

        /// <summary>
        /// A call with two strings resolves to the nodeIP overload, because C# prefers the
        /// candidate that needs no default values; this overload needs all three arguments. Only
        /// the appended id is lowercased, and cacheId takes precedence over bridgeId when given.
        /// </summary>
        public string GetSessionId(string bridgeId, string sessionId, string cacheId = null)
        {
            if (cacheId == null)
            {
                return sessionId + ":" + bridgeId.ToLower();

            }

     
            return sessionId + ":" + cacheId.ToLower();
        }

    }
}
