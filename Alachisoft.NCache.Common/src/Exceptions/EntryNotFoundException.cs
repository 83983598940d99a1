using System;

namespace Alachisoft.NCache.Common.Exceptions
{
    /// <summary>Raised when the cache no longer holds the entry an operation was logged for.</summary>
    public class EntryNotFoundException : Exception
    {
        public EntryNotFoundException() : base("The entry was not found in the cache.") { }
    }
}
