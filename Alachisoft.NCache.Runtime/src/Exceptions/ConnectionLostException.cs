using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The connection a request went out on was lost before its reply came.
    /// </summary>
    public class ConnectionLostException : ConnectionException
    {
        public ConnectionLostException(string message) : base(message)
        {
        }
    }
}
