using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.JSON
{
    /// <summary>
    /// Base of the values a data structure holds; each kind writes and reads its own content.
    /// </summary>
    public abstract class ExtendedJsonValueBase : ICompactSerializable
    {
        /// <summary>Id the collection holding the value gave it.</summary>
        public int Id { get; set; }

        public abstract JsonValueType JsonType { get; }

        /// <summary>Bytes of the content.</summary>
        public abstract int Size { get; }

        /// <summary>Bytes the value takes in memory.</summary>
        public virtual int InMemorySize
        {
            get { return Size; }
        }

        public abstract string ToJson();

        public abstract UserBinaryObject ToUserBinaryObject();

        public abstract void Serialize(CompactWriter writer);

        public abstract void Deserialize(CompactReader reader);
    }
}
