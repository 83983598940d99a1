namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Whether a change also goes to the data source, and when.
    /// </summary>
    public enum WriteMode : byte
    {
        None,
        WriteThru,
        WriteBehind
    }
}
