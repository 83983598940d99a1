namespace Alachisoft.NCache.Caching
{
    /// <summary>How an operation's change reaches the data source behind the cache.</summary>
    public enum DataSourceUpdateOptions
    {
        None,
        /// <summary>Written after the change is made, in the background.</summary>
        WriteBehind
    }
}
