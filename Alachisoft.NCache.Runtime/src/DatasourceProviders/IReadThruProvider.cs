/*
 * Contract for a read-through provider: Init receives configuration parameters and the cache id,
 * and the LoadFromSource overloads fetch one item, a batch keyed by key, or a whole distributed
 * data type. Disposal comes from IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// Loads what the cache misses from a data source.
    /// </summary>
    public interface IReadThruProvider : IDisposable
    {
        void Init(IDictionary parameters, string cacheId);

        ProviderCacheItem LoadFromSource(string key);

        IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys);

        ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string key, DistributedDataType dataType);
    }
}
