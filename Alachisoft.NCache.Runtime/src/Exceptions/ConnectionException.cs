using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// A connection to a server could not be made or was lost.
    /// </summary>
    public class ConnectionException : CacheException
    {
        public ConnectionException(string message) : base(message)
        {
        }

        public ConnectionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
