/*
 * CounterIDMap numbers counters by Name in list order. An entry with a null Name is skipped and
 * gets no id.
 */
using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Description of one published counter.
    /// </summary>
    [Serializable]
    public class CounterMetadata
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public CounterType Type { get; set; }

        public Publisher Category { get; set; }
    }
}
