using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The product's licence could not be verified or does not allow the operation.
    /// </summary>
    public class LicensingException : CacheException
    {
        public LicensingException()
        {
        }

        public LicensingException(string message) : base(message)
        {
        }

        public LicensingException(string message, Exception inner) : base(message, inner)
        {
        }

        public LicensingException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }
}
