namespace Alachisoft.NCache.Caching
{
    /// <summary>The mode a cache's members run in; the callers only pass it on.</summary>
    public enum OperationMode
    {
    }
}
