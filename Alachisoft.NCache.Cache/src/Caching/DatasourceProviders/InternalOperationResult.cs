using System;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>How a write of the cache's own write-through provider went, with the version the item got.</summary>
    public class InternalOperationResult : OperationResult
    {
        public InternalOperationResult(WriteOperation operation, Status status)
            : base(operation, status)
        {
        }

        public InternalOperationResult(WriteOperation operation, Status status, Exception exception)
            : base(operation, status)
        {
            Exception = exception;
        }

        public ulong ItemVersion { get; set; }
    }
}
