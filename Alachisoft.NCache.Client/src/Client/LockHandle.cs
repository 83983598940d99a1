using System;

namespace Alachisoft.NCache.Client
{
    /// <summary>The lock a client holds on an item: the lock id the server gave and when it was taken.</summary>
    public class LockHandle
    {
        public LockHandle()
        {
        }

        public LockHandle(string lockId, DateTime lockDate)
        {
            LockId = lockId;
            LockDate = lockDate;
        }

        public string LockId { get; set; }

        public DateTime LockDate { get; set; }
    }

    /// <summary>The version of an item; each write of the item on the server gives it a new one.</summary>
    public class CacheItemVersion
    {
        public CacheItemVersion(ulong version)
        {
            Version = version;
        }

        public ulong Version { get; set; }
    }
}
