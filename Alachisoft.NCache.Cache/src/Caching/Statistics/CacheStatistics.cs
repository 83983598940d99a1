using System;
using System.Threading;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// A cache's running figures: how many items it holds, how large it may grow, and how its
    /// reads fared since it started.
    /// </summary>
    [Serializable]
    public class CacheStatistics : ICompactSerializable
    {
        private long _count;
        private long _maxSize;
        private long _hitCount;
        private long _missCount;
        private DateTime _upTime;

        public CacheStatistics()
        {
            _upTime = DateTime.Now;
        }

        public long Count
        {
            get { return Interlocked.Read(ref _count); }
            set { Interlocked.Exchange(ref _count, value); }
        }

        /// <summary>The largest size, in bytes, the cache may take.</summary>
        public long MaxSize
        {
            get { return _maxSize; }
            set { _maxSize = value; }
        }

        public long HitCount
        {
            get { return Interlocked.Read(ref _hitCount); }
            set { Interlocked.Exchange(ref _hitCount, value); }
        }

        public long MissCount
        {
            get { return Interlocked.Read(ref _missCount); }
            set { Interlocked.Exchange(ref _missCount, value); }
        }

        /// <summary>When the cache started.</summary>
        public DateTime UpTime
        {
            get { return _upTime; }
            set { _upTime = value; }
        }

        /// <summary>The buckets of a member of a partitioned cache (bucket id to BucketStatistics); null where the store counts none.</summary>
        public System.Collections.Hashtable LocalBuckets { get; set; }

        /// <summary>The caching modules' buckets of this member, by bucket id; null until a module counts them.</summary>
        public BucketStatistics[] ModuleLocalBuckets { get; set; }

        public void BumpHitCount()
        {
            Interlocked.Increment(ref _hitCount);
        }

        public void BumpMissCount()
        {
            Interlocked.Increment(ref _missCount);
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Count);
            writer.Write(_maxSize);
            writer.Write(HitCount);
            writer.Write(MissCount);
            writer.Write(_upTime);
        }

        public void Deserialize(CompactReader reader)
        {
            _count = reader.ReadInt64();
            _maxSize = reader.ReadInt64();
            _hitCount = reader.ReadInt64();
            _missCount = reader.ReadInt64();
            _upTime = reader.ReadDateTime();
        }
    }
}
