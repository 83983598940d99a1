/*
 * Describes a memory dump a node is taking: the id of the writing process and the dump's file
 * name. Both are sent across the management connection by compact serialization, in the same order
 * in both directions.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>A memory dump a node is taking: the process that writes it.</summary>
    [Serializable]
    public class MemoryDumpMetainfo : ICompactSerializable
    {
        public int DumpProcessId { get; set; }

        public string FileName { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(DumpProcessId);
            writer.Write(FileName);
        }

        public void Deserialize(CompactReader reader)
        {
            DumpProcessId = reader.ReadInt32();
            FileName = reader.ReadString();
        }
    }
}
