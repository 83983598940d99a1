using Alachisoft.NCache.Runtime.Events;
using DataSourceProviders = Alachisoft.NCache.Caching.DatasourceProviders;

namespace Alachisoft.NCache.Client
{
    internal partial class ClientCacheWriteThru
    {
        /// <summary>
        /// The cache's write operation. The client id, callback ids and data filters of the client
        /// that made the change are left as they are: the cache's operations carry none.
        /// </summary>
        private DataSourceProviders.InternalWriteOperation GetWriteOperation(Runtime.DatasourceProviders.WriteOperation operation, ref string clientId,
            ref short removeCallbackId, ref short updateCallbackId, ref short dsCallbackId, ref EventDataFilter updateDataFilter, ref EventDataFilter removeDataFilter)
        {
            return operation as DataSourceProviders.InternalWriteOperation;
        }
    }
}
