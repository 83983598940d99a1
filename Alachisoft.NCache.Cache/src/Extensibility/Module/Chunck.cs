/*
 * Carries one piece of a file's bytes between nodes by compact serialization. Each piece is tagged
 * with its file and index names, its offset and the full file length. Serialize and Deserialize
 * handle the same eight fields in the same order, so a change to either must be made to both.
 */
using System.Collections.Concurrent;

using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class Chunck : ICompactSerializable
    {
        
        public long Position { get; set; } 
        public string FileName { get; set; }
        public string IndexName { get; set; }
        public long ActualFileLength { get; set; }
        public byte[] Data { get; set; }
        public bool FullyTransfered { get; set; }
        public bool FullyReceieved { get; set; }
        public bool IsTaxonomy { get; set; }
       

        public void Deserialize(CompactReader reader)
        {
            Position = reader.ReadInt64();
            FileName = reader.ReadObject() as string;
            IndexName = reader.ReadObject() as string;
            // The as casts leave a property null if the object read is of another type.
            Data = reader.ReadObject() as byte[];
            FullyTransfered = reader.ReadBoolean();
            FullyReceieved = reader.ReadBoolean();
            // ActualFileLength is read after the two flags, not where it is declared, to match the
            // order Serialize writes it.
            ActualFileLength = reader.ReadInt64();
            IsTaxonomy = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Position);
            writer.WriteObject(FileName);
            writer.WriteObject(IndexName);
            writer.WriteObject(Data);
            writer.Write(FullyTransfered);
            writer.Write(FullyReceieved);
            writer.Write(ActualFileLength);
            writer.Write(IsTaxonomy);
        } 
    }
}
