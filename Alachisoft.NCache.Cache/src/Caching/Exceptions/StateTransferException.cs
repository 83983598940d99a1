using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Exceptions
{
    /// <summary>The bucket a call is for is being handed to another member; the call is made again once it is there.</summary>
    public class StateTransferException : CacheException
    {
        public StateTransferException(string message) : base(message)
        {
        }
    }
}
