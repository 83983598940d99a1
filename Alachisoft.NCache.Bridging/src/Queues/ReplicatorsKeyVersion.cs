/*
 * Per operation key, the replicator ids that still need the operation and the cache version it was
 * stored with. Queue deletes the key once the list empties.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Bridging.Queues
{
    class ReplicatorsKeyVersion
    {
        private List<int> _replicators = new List<int>();
        private ulong _itemVersion;

        public List<int> Replicators
        {
            get { return _replicators; }
            set { _replicators = value; }
        }
        public ulong ItemVersion
        {
            get { return _itemVersion; }
            set { _itemVersion = value; }
        }
    }
}
