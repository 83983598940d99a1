namespace Alachisoft.NCache.Common.Pooling
{
    /// <summary>
    /// Hands out reusable objects. Entries, hints and results are created through it, so that
    /// a pooling manager can be put in its place.
    /// </summary>
    public class PoolManager
    {
    }
}
