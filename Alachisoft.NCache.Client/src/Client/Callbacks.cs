using System.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>Why an item left the cache.</summary>
    public enum CacheItemRemovedReason
    {
        DependencyChanged,
        Expired,
        Removed,
        Underused
    }

    public delegate void CacheItemUpdatedCallback(string key);

    public delegate void CacheItemRemovedCallback(string key, object value, CacheItemRemovedReason reason);

    public delegate void CacheClearedCallback();

    public delegate void CacheStoppedCallback(string cacheName);

    public delegate void CustomEventCallback(object notifId, object data);

    /// <summary>Called when a write-behind write of the key to the data source is done.</summary>
    public delegate void DataSourceModifiedCallBack(string key, WriteBehindOpResult result);

    public delegate void MemberJoinedCallback(NodeInfo nodeInfo);

    public delegate void MemberLeftCallback(NodeInfo nodeInfo);

    public delegate void QueryDataNotificationCallback(string key, CQEventArg arg);

    public delegate void ContinuousQueryItemAddedCallback(string key);

    public delegate void ContinuousQueryItemUpdatedCallback(string key);

    public delegate void ContinuousQueryItemRemovedCallback(string key);

    public delegate void ContinuousQueryClearCallback();

    /// <summary>A server of the cache's cluster.</summary>
    public class NodeInfo
    {
        public NodeInfo(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        public IPAddress IpAddress { get; }

        public int Port { get; }
    }

    /// <summary>What happened to an item of a continuous query's result set.</summary>
    public class CQEventArg : CacheEventArg
    {
        public CQEventArg(string cacheName, EventType eventType) : base(cacheName, eventType)
        {
        }
    }
}
