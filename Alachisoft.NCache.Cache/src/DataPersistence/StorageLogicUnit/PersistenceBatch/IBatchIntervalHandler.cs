using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceBatch
{
    /// <summary>
    /// Chooses how long the store waits between two persisted batches.
    /// </summary>
    internal interface IBatchIntervalHandler
    {
        int BatchInterval { get; }

        void OnBatchApplied(IList<System.Exception> exceptions);
    }
}
