using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// An operation on the cache could not be carried out.
    /// </summary>
    public class OperationFailedException : CacheException
    {
        public OperationFailedException()
        {
        }

        public OperationFailedException(string message) : base(message)
        {
        }

        public OperationFailedException(string message, Exception inner) : base(message, inner)
        {
        }

        public OperationFailedException(int errorCode, string message) : base(errorCode, message)
        {
        }

        public OperationFailedException(int errorCode, string message, Exception inner) : base(errorCode, message, inner)
        {
        }
    }
}
