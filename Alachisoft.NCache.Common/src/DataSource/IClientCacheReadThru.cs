using System;

namespace Alachisoft.NCache.Common.DataSource
{
    /// <summary>
    /// The read-through provider of a client cache: besides loading items, it takes and checks
    /// locks on the cache the client cache stands in front of.
    /// </summary>
    public interface IClientCacheReadThru
    {
        /// <summary>Locks the key on the server cache; false, with the holder's id and date, when another holds it.</summary>
        bool Lock(object key, ref object lockId, ref DateTime lockDate, TimeSpan lockTimeout);

        /// <summary>Whether the key is locked on the server cache, with the holder's id and date.</summary>
        bool IsLocked(object key, ref object lockId, ref DateTime lockDate);
    }
}
