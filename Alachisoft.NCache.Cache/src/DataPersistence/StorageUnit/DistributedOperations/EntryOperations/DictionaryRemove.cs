/*
 * Removes dictionary fields from the persistence store by reusing the inherited removal unchanged.
 * Each field key becomes Key$field, is dropped from pending writes and is queued for deletion.
 */
using System.Collections.Generic;
using System.Collections;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal class DictionaryRemove : DataTypeEntryRemoveOperationBase
    {
        public DictionaryRemove(string dataStructureName, ICollection keys) : base(dataStructureName, keys)
        {

        }
    }
}
