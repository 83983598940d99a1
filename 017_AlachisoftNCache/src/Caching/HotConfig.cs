namespace Alachisoft.NCache.Caching
{
    /// <summary>Settings of a running cache that change without a restart; the callers only pass it on.</summary>
    public class HotConfig
    {
    }
}
