namespace Alachisoft.NCache.Runtime.Events
{
    /// <summary>
    /// How much of a data structure change an event carries: nothing beyond the notice, or the
    /// affected items. The numbers are the wire codes 0 and 1.
    /// </summary>
    public enum DataTypeEventDataFilter
    {
        None = 0,
        DataAffected = 1
    }
}
