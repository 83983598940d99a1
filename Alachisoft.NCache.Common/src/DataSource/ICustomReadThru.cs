namespace Alachisoft.NCache.Common.DataSource
{
    /// <summary>Marks a read-through provider the cache ships itself (the client cache's), as against a user's.</summary>
    public interface ICustomReadThru
    {
        /// <summary>The caller's read mode, asked of the cache behind with the load that follows on this thread.</summary>
        Alachisoft.NCache.Runtime.Caching.ReadMode ReadMode { get; set; }

        /// <summary>The caller's read-through provider, asked of the cache behind; null for its default.</summary>
        string ProviderName { get; set; }
    }

    /// <summary>Marks a write-through provider the cache ships itself (the client cache's), as against a user's.</summary>
    public interface ICustomWriteThru
    {
    }
}
