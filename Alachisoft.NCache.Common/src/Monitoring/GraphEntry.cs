using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a web dashboard poll hands over for one node and counter: the values buffered since
    /// the last poll.
    /// </summary>
    [Serializable]
    public class GraphEntry
    {
        public string CounterName { get; set; }
        public string NodeIp { get; set; }
        public List<object> Values { get; set; }
    }
}
