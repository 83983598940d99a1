/*
 * Picks the DependencyType code of a dependency by testing its runtime type in turn and returning
 * the first match as an int.
 */
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Caching.Util
{
    /// <summary>The <see cref="DependencyType"/> code a dependency is written under.</summary>
    public static class DependencyUtil
    {
        public static int GetDependencyTypeInfo(CacheDependency dependency)
        {
            if (dependency is KeyDependency) return (int)DependencyType.KEY_DEPENDENCY;
            if (dependency is FileDependency) return (int)DependencyType.FILE_DEPENDENCY;
            if (dependency is AggregateCacheDependency) return (int)DependencyType.AGGREGATE_CACHE_DEPENDENCY;
            if (dependency is SqlCacheDependency) return (int)DependencyType.SQL_CACHE_DEPENDENCY;
            if (dependency is OracleCacheDependency) return (int)DependencyType.ORACLE_CACHE_DEPENDENCY;
            if (dependency is DBCacheDependency) return (int)DependencyType.DB_CACHE_DEPENDENCY;
            // Any other dependency falls back to the plain CacheDependency code; so does null,
            // since an is test on null is false.
            return (int)DependencyType.CacheDependency;
        }
    }
}
