using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The buckets a state transfer is to pull next and the member that holds them; <see cref="end"/> when none is left.</summary>
    internal class BucketTxfrInfo
    {
        public ArrayList bucketIds;
        public Address owner;
        public bool end;

        public BucketTxfrInfo(bool end)
        {
            this.end = end;
        }

        public BucketTxfrInfo(ArrayList bucketIds, bool end, Address owner)
        {
            this.bucketIds = bucketIds;
            this.end = end;
            this.owner = owner;
        }
    }

    /// <summary>The ids of the buckets a state transfer still pulls from one member. Packs are equal by owner.</summary>
    internal class BucketsPack
    {
        private readonly ArrayList _bucketIds;
        private readonly Address _owner;

        public BucketsPack(ArrayList bucketIds, Address owner)
        {
            _bucketIds = bucketIds ?? new ArrayList();
            _owner = owner;
        }

        public ArrayList BucketIds => _bucketIds;

        public Address Owner => _owner;

        public override bool Equals(object obj)
        {
            BucketsPack other = obj as BucketsPack;
            return other != null && Equals(_owner, other._owner);
        }

        public override int GetHashCode()
        {
            return _owner == null ? 0 : _owner.GetHashCode();
        }
    }

    /// <summary>How the coordinator answered a request to lock buckets for their transfer.</summary>
    public enum BucketLockResult
    {
        /// <summary>The buckets are now under transfer to the member that asked.</summary>
        LockAcquired,
        /// <summary>The buckets no longer go to the member that asked.</summary>
        OwnerChanged,
        /// <summary>A caching module's lock: the buckets locked for the member that asked.</summary>
        Success,
        /// <summary>A caching module's lock: buckets that go to another member, whose mirror is told.</summary>
        NotifyTargetMirror,
        /// <summary>A caching module's lock: buckets marked under transfer for the member that asked.</summary>
        NotifyOwnerMirror,
        Acquired = Success,
        AlreadyMarked = NotifyOwnerMirror
    }
}
