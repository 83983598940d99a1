/*
 * Names the kinds of cache change and defines the callback that receives a hook, the cache manager
 * and the change kind.
 */
using Alachisoft.NCache.PremiseProvider.Hook;

namespace Alachisoft.NCache.PremiseProvider
{
    public enum CacheChangeType : byte
    {
        Added = 0,
        Updated,
        Removed,
        // The names another version's callers use.
        Add = Added,
        Update = Updated,
        Remove = Removed,
        /// <summary>
        /// AddCache and RemoveCache share values with Added and Removed, so they compare equal to
        /// them.
        /// </summary>
        AddCache = Added,
        RemoveCache = Removed
    }

    public delegate void CacheChanged(ICacheUpdateOperationHook managementOperationDataDelegator, CacheManagerBase manager, CacheChangeType changeType);
}
