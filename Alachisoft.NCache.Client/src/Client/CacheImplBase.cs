using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Client
{
    /// <summary>What a cache keeps of its connection: the id the client connected with, and its object pool.</summary>
    public sealed class CacheImplBase
    {
        internal CacheImplBase(string clientId)
        {
            ClientID = clientId;
        }

        public string ClientID { get; }

        public PoolManager PoolManager { get; } = new PoolManager();
    }
}
