using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.JSON
{
    /// <summary>
    /// Base of the values a data structure holds; each kind writes and reads its own content.
    /// </summary>
    public abstract class ExtendedJsonValueBase : ICompactSerializable
    {
        public abstract void Serialize(CompactWriter writer);

        public abstract void Deserialize(CompactReader reader);
    }
}
