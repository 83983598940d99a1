/*
 * Carries the result of a persistence queue operation: whether it succeeded, and the queue mark
 * that goes with it.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common
{
    /// <remarks>
    /// Scope: Internal
    /// </remarks>
    internal class QueuePersistenceOpResult
    {
        public bool IsOperationSuccessful { get; set; }

        public PersistenceQueueMark QueueMark { get; set; }
    }
}
