/*
 * Base for operations on a data structure, keyed by the structure's name so they fall in that
 * name's bucket, with a one-byte operation type serialized after the base fields. Each subclass
 * turns itself into storage changes in PopulateResult. Entries to write go into itemsToStore and
 * keys to delete into keysToRemove, and both collections may already hold changes made by earlier
 * operations.
 */
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal abstract class DSPersistenceOperationBase : AbstractPersistenceOperation
    {
        public DSPersistenceOperationType OperationType { get; set; }
        public override int InMemorySize => base.InMemorySize + sizeof(byte);


        public DSPersistenceOperationBase(string datastructureName) : base(datastructureName)
        {

        }

        public abstract void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove);


        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (DSPersistenceOperationType)reader.ReadByte();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
        }
    }
}
