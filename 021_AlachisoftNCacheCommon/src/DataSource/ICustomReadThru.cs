namespace Alachisoft.NCache.Common.DataSource
{
    /// <summary>Marks a read-through provider the cache ships itself (the client cache's), as against a user's.</summary>
    public interface ICustomReadThru
    {
    }

    /// <summary>Marks a write-through provider the cache ships itself (the client cache's), as against a user's.</summary>
    public interface ICustomWriteThru
    {
    }
}
