namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// An object that can tell how many bytes it takes.
    /// </summary>
    public interface ISizable
    {
        int Size { get; }

        int InMemorySize { get; }
    }
}
