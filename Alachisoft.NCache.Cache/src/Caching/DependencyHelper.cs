using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching
{
    /// <summary>The hints of the dependencies an item comes with into a client cache.</summary>
    public static class DependencyHelper
    {
        /// <summary>Null for an item without a dependency; the cache keeps no hints for the other kinds.</summary>
        public static ExpirationHint GetExpirationHint(PoolManager poolManager, CacheDependency dependency, string key)
        {
            if (dependency == null)
                return null;
            throw new OperationFailedException("The item '" + key + "' names a " + dependency.DependencyType + ", which this cache does not support.");
        }
    }
}
