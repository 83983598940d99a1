using System;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// An item as the cache keeps it: the value with its flags, kind, expiration, version and lock.
    /// </summary>
    [Serializable]
    public partial class CacheEntry : ICloneable, ICompactSerializable
    {
        private object _value;
        private BitSet _flag;
        private EntryType _type = EntryType.CacheItem;
        private ExpirationHint _expirationHint;
        private ulong _version;
        private DateTime _creationTime;
        private DateTime _lastModifiedTime;

        private object _lockId;
        private DateTime _lockDate;
        private LockExpiration _lockExpiration;

        public CacheEntry()
        {
            _creationTime = _lastModifiedTime = DateTime.UtcNow;
        }

        public static CacheEntry CreateCacheEntry(PoolManager poolManager)
        {
            return new CacheEntry();
        }

        public static CacheEntry CreateCacheEntry(PoolManager poolManager, object value, ExpirationHint expiryHint)
        {
            CacheEntry entry = new CacheEntry();
            entry._value = value;
            entry._expirationHint = expiryHint;
            return entry;
        }

        public override object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public BitSet Flag
        {
            get { return _flag; }
            set { _flag = value; }
        }

        /// <summary>True when the flag marks the value as stored compressed.</summary>
        public bool IsCompressed
        {
            get { return _flag != null && _flag.IsAnyBitSet(2); }
        }

        public EntryType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public ExpirationHint ExpirationHint
        {
            get { return _expirationHint; }
            set { _expirationHint = value; }
        }

        /// <summary>Sets the hint; the hint it replaces is simply dropped.</summary>
        public void SetExpirationHintWithoutReturnToPool(ExpirationHint hint)
        {
            _expirationHint = hint;
        }

        /// <summary>True when a hint other than the time-based ones ties the entry to something outside the cache.</summary>
        public bool HasExternalDependency
        {
            get { return IsDependency(_expirationHint); }
        }

        private static bool IsDependency(ExpirationHint hint)
        {
            if (hint is AggregateExpirationHint aggregate)
            {
                foreach (ExpirationHint inner in aggregate.Hints)
                    if (IsDependency(inner)) return true;
                return false;
            }
            return hint != null && !(hint is FixedExpiration) && !(hint is IdleExpiration);
        }

        public ulong Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public DateTime CreationTime
        {
            get { return _creationTime; }
            set { _creationTime = value; }
        }

        public DateTime LastModifiedTime
        {
            get { return _lastModifiedTime; }
            set { _lastModifiedTime = value; }
        }

        private long _dataSize = -1;

        /// <summary>The bytes the value takes, as far as the cache can tell, unless a size was given.</summary>
        public long DataSize
        {
            set { _dataSize = value; }
            get
            {
                if (_dataSize >= 0) return _dataSize;
                object value = _value;
                if (value is byte[]) return ((byte[])value).Length;
                if (value is ISizable) return ((ISizable)value).InMemorySize;
                if (value is UserBinaryObject)
                {
                    byte[] data = ((UserBinaryObject)value).GetInternalArray();
                    return data == null ? 0 : data.Length;
                }
                if (value is string) return ((string)value).Length * sizeof(char);
                return 0;
            }
        }

        /// <summary>When the operation that stored the entry happened, for the bridge; null when not sent to one.</summary>
        public DateTime? BridgeOpTimeStamp { get; set; }

        /// <summary>The bytes the value takes (<see cref="DataSize"/>).</summary>
        public int Size
        {
            get { return (int)DataSize; }
        }

        #region Locking

        public object LockId
        {
            get { return _lockId; }
            set { _lockId = value; }
        }

        public DateTime LockDate
        {
            get { return _lockDate; }
        }

        public LockExpiration LockExpiration
        {
            get { return _lockExpiration; }
        }

        /// <summary>
        /// True while a lock is held on the item; a lock whose time has run out is released here.
        /// </summary>
        public bool IsItemLocked()
        {
            lock (this)
            {
                if (_lockId == null)
                    return false;
                if (_lockExpiration != null && _lockExpiration.HasExpired())
                {
                    ReleaseLock();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Takes the lock with the given id. When the item is already locked the holder's id and
        /// date are handed back and false is returned.
        /// </summary>
        public bool Lock(LockExpiration lockExpiration, ref object lockId, ref DateTime lockDate)
        {
            lock (this)
            {
                if (IsItemLocked())
                {
                    lockId = _lockId;
                    lockDate = _lockDate;
                    return false;
                }
                _lockExpiration = lockExpiration;
                if (_lockExpiration != null)
                    _lockExpiration.Set();
                _lockId = lockId;
                _lockDate = lockDate;
                return true;
            }
        }

        public void ReleaseLock()
        {
            lock (this)
            {
                _lockId = null;
                _lockDate = DateTime.MinValue;
                _lockExpiration = null;
            }
        }

        /// <summary>True when the item is not locked, or is locked with <paramref name="lockId"/>.</summary>
        public bool CompareLock(object lockId)
        {
            lock (this)
            {
                if (!IsItemLocked())
                    return true;
                return lockId != null && _lockId.Equals(lockId);
            }
        }

        #endregion

        /// <summary>A copy of the entry with its own metadata; the value itself is shared.</summary>
        public CacheEntry DeepClone(PoolManager poolManager, bool cloneLockInfo)
        {
            CacheEntry clone = (CacheEntry)MemberwiseClone();
            if (_flag != null)
                clone._flag = new BitSet(_flag.Data);
            if (!cloneLockInfo)
            {
                clone._lockId = null;
                clone._lockDate = DateTime.MinValue;
                clone._lockExpiration = null;
            }
            return clone;
        }

        public object Clone()
        {
            return DeepClone(null, true);
        }

        /// <summary>Entries travel to other members (replicas, bucket transfers) with their metadata and lock.</summary>
        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_value);
            writer.Write(_flag != null ? _flag.Data : (byte)0);
            writer.Write((byte)_type);
            writer.WriteObject(_expirationHint);
            writer.Write(_version);
            writer.Write(_creationTime);
            writer.Write(_lastModifiedTime);
            writer.WriteObject(_lockId);
            writer.Write(_lockDate);
            writer.WriteObject(_lockExpiration);
        }

        public virtual void Deserialize(CompactReader reader)
        {
            _value = reader.ReadObject();
            _flag = new BitSet(reader.ReadByte());
            _type = (EntryType)reader.ReadByte();
            _expirationHint = reader.ReadObject() as ExpirationHint;
            _version = reader.ReadUInt64();
            _creationTime = reader.ReadDateTime();
            _lastModifiedTime = reader.ReadDateTime();
            _lockId = reader.ReadObject();
            _lockDate = reader.ReadDateTime();
            _lockExpiration = reader.ReadObject() as LockExpiration;
        }
    }
}
