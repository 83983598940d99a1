using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    internal partial class ClientCache
    {
        internal partial class OutprocDataFormatService
        {
            /// <summary>The value as the cache keeps it, as the type asked for; values of every kind are kept alike here.</summary>
            public object GetCacheData<T>(object data, BitSet flags, UserObjectType userObjectType, IBackingSourceEnvironment backingSourceEnvironment)
            {
                return GetCacheData(data, flags);
            }
        }
    }
}
