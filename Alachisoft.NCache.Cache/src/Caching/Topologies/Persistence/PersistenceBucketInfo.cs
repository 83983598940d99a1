/*
 * Extends BucketInfo with a handler that tracks operations seen during data loading. Clear empties
 * the base bucket data, drops the tracked keys and returns the load state to NotInitialized, so a
 * cleared bucket starts over.
 */
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    internal class PersistenceBucketInfo : BucketInfo
    {
        private IOpsDuringLoadHandler _opsDuringLoadHandler;

        public IOpsDuringLoadHandler OpsDuringLoadHandler => _opsDuringLoadHandler;

        public PersistenceBucketInfo(int bucketId) : base(bucketId)
        {
            _opsDuringLoadHandler = new OpsDuringLoadHandler();
        }


        internal override void Clear()
        {
            base.Clear();
            _opsDuringLoadHandler.ClearOpsWhileLoading();
            _opsDuringLoadHandler.DataLoadState = DataLoadState.NotInitialized;
        }
    }
}
