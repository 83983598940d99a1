using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Pooling.Stats
{
    /// <summary>Asks a node for the stats of the pools of one cache.</summary>
    [Serializable]
    public class PoolStatsRequest : ICompactSerializable
    {
        public string CacheId { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(CacheId);
        }

        public void Deserialize(CompactReader reader)
        {
            CacheId = reader.ReadString();
        }
    }

    /// <summary>The kinds of object pool a pool manager keeps; the engine's <see cref="PoolManager"/> keeps none.</summary>
    public enum ObjectPoolType
    {
    }

    /// <summary>The kinds of array pool a pool manager keeps; the engine's <see cref="PoolManager"/> keeps none.</summary>
    public enum ArrayPoolType
    {
    }

    /// <summary>The stats of every pool of a cache's pool managers.</summary>
    public class PoolStats
    {
        public StringPoolStats StringPoolStats { get; set; } = new StringPoolStats();

        public Dictionary<ObjectPoolType, ObjectPoolStats> ObjectPoolStats { get; } = new Dictionary<ObjectPoolType, ObjectPoolStats>();

        public Dictionary<ArrayPoolType, ArrayPoolStats> ArrayPoolStats { get; } = new Dictionary<ArrayPoolType, ArrayPoolStats>();

        public Dictionary<ObjectPoolType, ObjectPoolStats> SimpleObjectPoolStats { get; } = new Dictionary<ObjectPoolType, ObjectPoolStats>();
    }

    public class StringPoolStats
    {
        public long StringsPooled { get; set; }
    }

    /// <summary>One pool: the objects it holds (Count) out of its Capacity, and how its requests were served.</summary>
    public class ObjectPoolStats
    {
        public long Count { get; set; }

        public long Capacity { get; set; }

        public long Hits { get; set; }

        public long Misses { get; set; }

        public long TotalRequests { get; set; }

        /// <summary>The share of hits below which the pool grows.</summary>
        public float ServingCapabilityBorderline { get; set; }
    }

    /// <summary>An array pool: the pool of its wrappers and one pool per bucket (array length).</summary>
    public class ArrayPoolStats : IEnumerable<KeyValuePair<int, ObjectPoolStats>>
    {
        public ObjectPoolStats WrapperPoolStats { get; set; }

        public Dictionary<int, ObjectPoolStats> BucketStats { get; } = new Dictionary<int, ObjectPoolStats>();

        public IEnumerator<KeyValuePair<int, ObjectPoolStats>> GetEnumerator()
        {
            return BucketStats.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
