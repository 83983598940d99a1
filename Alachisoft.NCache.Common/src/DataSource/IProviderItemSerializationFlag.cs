namespace Alachisoft.NCache.Common.DataSource
{
    /// <summary>
    /// A provider item that carries the serialization flags of its value.
    /// </summary>
    public interface IProviderItemSerializationFlag
    {
        BitSet Flags { get; }
    }
}
