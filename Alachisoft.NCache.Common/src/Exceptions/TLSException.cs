using System;

namespace Alachisoft.NCache.Common.Exceptions
{
    /// <summary>Raised when TLS certificate material cannot be read or used.</summary>
    public class TLSException : Exception
    {
        public TLSException(string message) : base(message) { }

        public TLSException(string message, Exception innerException) : base(message, innerException) { }
    }
}
