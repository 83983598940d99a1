namespace Alachisoft.NCache.Common.DataPersistence.FileLocking
{
    /// <summary>
    /// State recorded in a lock file.
    /// </summary>
    public enum FileLockStatus
    {
        Unlocked,
        Locked
    }
}
