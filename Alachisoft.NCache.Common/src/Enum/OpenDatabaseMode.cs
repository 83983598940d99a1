namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// How a store opens its database files: read only, or for writing under any of the names the
    /// callers use for it.
    /// </summary>
    public enum OpenDatabaseMode
    {
        None,
        ReadOnly,
        Read = ReadOnly,
        Write,
        ReadWrite = Write,
        SharedReadWrite = Write,
        OpenDatabase = Write,
        CreateStoreOrUseExisting = Write
    }
}
