using System;
using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>How a write-behind write of an item to the data source went.</summary>
    public class WriteBehindOpResult
    {
        public OperationResult.Status Status { get; set; }

        public Exception Exception { get; set; }
    }
}
