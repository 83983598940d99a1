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

        /// <summary><paramref name="isTracable"/>: whether the failure is worth a trace in the log.</summary>
        public OperationFailedException(int errorCode, string message, bool isTracable) : base(errorCode, message)
        {
            IsTracable = isTracable;
        }

        public bool IsTracable { get; }
    }
}
