using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The answer one member gave to a call made on the others.</summary>
    internal class ClusteredOperationResult
    {
        public ClusteredOperationResult(Address sender, object result)
        {
            Sender = sender;
            Result = result;
        }

        public Address Sender { get; }

        public object Result { get; }
    }
}
