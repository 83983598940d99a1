using System;

namespace Alachisoft.NCache.Common.Exceptions
{
    /// <summary>Raised when a bucket's data is worked on before the bucket has been fully received.</summary>
    public class BucketNotTransferedException : Exception
    {
        public BucketNotTransferedException(string message) : base(message) { }
    }
}
