/*
 * A keyed cache-item persistence operation that adds an operation type to the base fields and
 * serializes it as a single byte after them.
 */
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal class CacheItemPersistenceOperation : AbstractPersistenceOperation
    {
        public CacheItemOpType OperationType { get; set; }

        /// <summary>
        /// One extra byte, matching the byte the operation type is serialized as.
        /// </summary>
        public override int InMemorySize => base.InMemorySize + sizeof(byte);

        public CacheItemPersistenceOperation(string key, CacheItemOpType operationType) : base(key)
        {
            OperationType = operationType;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // Read after the base fields, in the same order Serialize writes them.
            OperationType = (CacheItemOpType)reader.ReadByte();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
        }
    }
}
