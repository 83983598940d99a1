using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Runtime.Serialization
{
    /// <summary>
    /// A type that writes and reads its own fields through the compact writer and reader; the
    /// reader recreates the object from its recorded type and then calls Deserialize on it.
    /// </summary>
    public interface ICompactSerializable
    {
        void Serialize(CompactWriter writer);

        void Deserialize(CompactReader reader);
    }
}
