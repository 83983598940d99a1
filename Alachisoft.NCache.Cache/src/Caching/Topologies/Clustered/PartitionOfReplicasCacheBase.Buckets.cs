using System.Collections;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal abstract partial class PartitionOfReplicasCacheBase
    {
        /// <summary>Answers that a replica holds its copies of buckets; the rest as a clustered cache does.</summary>
        public override object HandleClusterMessage(Address src, Function func)
        {
            if (func.Opcode == (byte)OpCodes.ReplicaBucketsCopied)
            {
                lock (_releasedBuckets)
                {
                    foreach (int bucketId in (ArrayList)func.Operand) _copiedBuckets[bucketId] = src;
                    DistributionMgr.ReleaseReplicaBuckets((ArrayList)func.Operand, src);
                }
                return null;
            }
            return base.HandleClusterMessage(src, func);
        }

        /// <summary>Counts, into the store's statistics, the items of each bucket this member owns under the installed map.</summary>
        protected void UpdateLocalBuckets()
        {
            HashedLocalCache store = _internalCache as HashedLocalCache;
            if (store == null || DistributionMgr == null) return;
            Hashtable localBuckets = new Hashtable();
            foreach (int bucketId in DistributionMgr.GetBucketIdOwnedbyMe())
                localBuckets[bucketId] = new BucketStatistics { Count = store.GetKeyList(bucketId).Count };
            store.Statistics.LocalBuckets = localBuckets;
        }

        /// <summary>
        /// Enumerates keys gathered from the members; a value is read only when asked for, from this
        /// member's store for keys of <paramref name="address"/> when the keys are local, otherwise
        /// from the member that owns the key.
        /// </summary>
        internal class LazyPartitionedKeysetEnumerator : IDictionaryEnumerator
        {
            private readonly PartitionOfReplicasCacheBase _cache;
            private readonly object[] _keys;
            private readonly bool _isLocal;
            private int _index = -1;

            public LazyPartitionedKeysetEnumerator(PartitionOfReplicasCacheBase cache, object[] keys, Address address, bool isLocal)
            {
                _cache = cache;
                _keys = keys ?? new object[0];
                _isLocal = isLocal;
            }

            public object Key => _keys[_index];

            public object Value
            {
                get
                {
                    OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                    return (_isLocal ? _cache.InternalCache : _cache).Get(Key, context);
                }
            }

            public DictionaryEntry Entry => new DictionaryEntry(Key, Value);

            public object Current => Entry;

            public bool MoveNext()
            {
                return ++_index < _keys.Length;
            }

            public void Reset()
            {
                _index = -1;
            }
        }
    }
}
