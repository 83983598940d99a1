using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// A write the cache hands its own write-through provider (the client cache's): with how the
    /// write was asked for and the provider named, and the version the cache written to gave the item.
    /// </summary>
    public class InternalWriteOperation : WriteOperation
    {
        public enum WriteOption
        {
            None,
            WriteThru,
            WriteBehind
        }

        public InternalWriteOperation(string key, ProviderCacheItem providerItem, WriteOperationType operationType, int retryCount,
            WriteOption writeOption, string providerName)
            : base(key, providerItem, operationType, retryCount)
        {
            OperationWriteOption = writeOption;
            ProviderName = providerName;
        }

        public WriteOption OperationWriteOption { get; }

        public string ProviderName { get; }

        /// <summary>The version the written item has in the cache behind the client cache.</summary>
        public ulong L2CacheItemVersion { get; set; }
    }
}
