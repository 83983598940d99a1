/*
 * Base for operations that write member entries of a data structure. It holds the entries table
 * and a caller-supplied size used in the in-memory estimate. Only the table is serialized, after
 * the base fields.
 */
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal abstract class DataTypeEntryStoreOperationBase : DSPersistenceOperationBase
    {
        protected Hashtable _storageEntries;
        protected int _storageEntriesSize;

        /// <summary>
        /// The estimate adds the caller's entriesSize plus 4. For entriesSize 100, that is the base
        /// plus 104.
        /// </summary>
        public override int InMemorySize => base.InMemorySize + _storageEntriesSize + 4;

        public DataTypeEntryStoreOperationBase(string dataStructureName, Hashtable storageEntries, int entriesSize) : base(dataStructureName)
        {
            OperationType = DSPersistenceOperationType.EntryStorage;
            _storageEntries = storageEntries;
            _storageEntriesSize = entriesSize;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _storageEntries = reader.ReadObject() as Hashtable;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(_storageEntries);
        }
    }
}
