/*
 * Marks that a data structure is stored, carrying only its name and the
 * DistributedStructureStorage operation type.
 */
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.StructureOperations
{
    internal class DistributedStructureStorage : DSPersistenceOperationBase
    {
        public DistributedStructureStorage(string dataStructureName) : base(dataStructureName)
        {
            OperationType = DSPersistenceOperationType.DistributedStructureStorage;
        }

        /// <summary>
        /// Adds nothing to itemsToStore or keysToRemove; this operation contributes only its type.
        /// </summary>
        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
        }
    }
}
