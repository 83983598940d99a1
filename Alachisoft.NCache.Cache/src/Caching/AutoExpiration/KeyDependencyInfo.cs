using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>A key one item depends on (or, in the table of a key, an item depending on it), with what the dependency watches.</summary>
    public class KeyDependencyInfo : ICompactSerializable
    {
        public KeyDependencyInfo()
        {
        }

        public KeyDependencyInfo(string key, KeyDependencyType keyDependencyType)
        {
            Key = key;
            KeyDependencyType = keyDependencyType;
        }

        public string Key { get; private set; }

        public KeyDependencyType KeyDependencyType { get; private set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Key);
            writer.Write((int)KeyDependencyType);
        }

        public void Deserialize(CompactReader reader)
        {
            Key = reader.ReadObject() as string;
            KeyDependencyType = (KeyDependencyType)reader.ReadInt32();
        }
    }
}
