namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// An index or queue that can tell how many bytes it holds in memory.
    /// </summary>
    public interface ISizableIndex
    {
        long IndexInMemorySize { get; }
    }
}
