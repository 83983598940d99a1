using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring.APILogging;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// API log entries one publisher sends in a single call.
    /// </summary>
    [Serializable]
    public class APILogDataCollection
    {
        public List<APIRuntimeLogItem> Values { get; set; } = new List<APIRuntimeLogItem>();
    }
}
