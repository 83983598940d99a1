namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Whether a client is connected to a cache.
    /// </summary>
    public enum ConnectivityStatus : byte
    {
        Connected,
        Disconnected
    }
}
