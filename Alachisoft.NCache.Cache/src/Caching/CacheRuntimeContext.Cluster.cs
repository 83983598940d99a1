namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The clients of a clustered cache by member; null for a cache kept by one member.</summary>
        public ConnectedClientsRegistry ConnectedClients { get; set; }
    }
}
