using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// A change to a distributed data type, to be written to the data source.
    /// </summary>
    public class DataTypeWriteOperation : WriteOperationBase
    {
        public DataTypeWriteOperation(string key, ProviderItemBase providerItem, DatastructureOperationType operationType, int retryCount)
            : base(key, retryCount)
        {
            ProviderItem = providerItem;
            OperationType = operationType;
        }

        public ProviderItemBase ProviderItem { get; }

        public DatastructureOperationType OperationType { get; }
    }
}
