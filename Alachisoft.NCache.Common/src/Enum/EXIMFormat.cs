namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>File format of persisted data export and import.</summary>
    public enum EXIMFormat
    {
        None,
        JSON,
        CSV,
        Binary
    }
}
