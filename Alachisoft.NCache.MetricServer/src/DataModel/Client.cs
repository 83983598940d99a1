/*
 * Data-model record for client metadata with a key, a session id and metric sessions.
 * FromClientMetaData copies only the bind IP, cache name and cache config id, so SessionId, Id and
 * Metrics stay unset.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    public class Client : ClientMetaData
    {
        public int Id { get; set; }

        public string SessionId { get; set; }

        public virtual List<MetricsDBSession> Metrics { set; get; }

        internal static Client FromClientMetaData(ClientMetaData clientMeta)
        {
            return new Client
            {
                BindIP = clientMeta.BindIP,
                CacheName = clientMeta.CacheName,
                CacheConfigId = clientMeta.CacheConfigId
            };
        }
    }
}
