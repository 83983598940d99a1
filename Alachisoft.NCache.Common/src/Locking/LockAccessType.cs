namespace Alachisoft.NCache.Common.Locking
{
    /// <summary>
    /// How an operation treats the lock and version of the item it works on.
    /// </summary>
    public enum LockAccessType : byte
    {
        IGNORE_LOCK = 1,
        ACQUIRE,
        DONT_ACQUIRE,
        DONT_CHECK_ACQUIRE,
        DISREGARD_LOCK,
        GET,
        DEFAULT,
        MATCH_VERSION,
        PRESERVE_VERSION,
        DONT_VERSION,
    }
}
