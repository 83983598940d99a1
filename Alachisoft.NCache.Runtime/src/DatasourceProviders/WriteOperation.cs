using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// An item added, updated or removed, to be written to the data source.
    /// </summary>
    public class WriteOperation : WriteOperationBase
    {
        public WriteOperation(string key, ProviderCacheItem providerItem, WriteOperationType operationType, int retryCount)
            : base(key, retryCount)
        {
            ProviderItem = providerItem;
            OperationType = operationType;
        }

        public ProviderCacheItem ProviderItem { get; }

        public WriteOperationType OperationType { get; }
    }
}
