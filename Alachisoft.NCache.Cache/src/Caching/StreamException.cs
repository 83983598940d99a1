using System;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching
{
    /// <summary>A stream call the item's stream state refuses: a lock held by another, a handle not opened, an item that is no stream.</summary>
    [Serializable]
    public class StreamException : CacheException
    {
        public StreamException(string reason) : base(reason)
        {
        }
    }
}
