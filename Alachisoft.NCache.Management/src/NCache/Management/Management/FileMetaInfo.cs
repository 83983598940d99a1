using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.Management
{
    /// <summary>A file of a node (log file, memory dump): its name, creation time and size in bytes.</summary>
    [Serializable]
    public class FileMetaInfo : ICompactSerializable
    {
        public string FileName { get; set; }
        public string DateCreated { get; set; }
        public long Size { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(FileName);
            writer.Write(DateCreated);
            writer.Write(Size);
        }

        public void Deserialize(CompactReader reader)
        {
            FileName = reader.ReadString();
            DateCreated = reader.ReadString();
            Size = reader.ReadInt64();
        }
    }
}
