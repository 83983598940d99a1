using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>A counter category of the monitoring settings: whether it is published, and which of its counters are.</summary>
    public class Category
    {
        public string Name { get; set; }
        public bool Publish { get; set; }
        public List<Counter> Counters { get; set; } = new List<Counter>();
    }

    /// <summary>One counter of a <see cref="Category"/>, by its performance counter name.</summary>
    public class Counter
    {
        public string Name { get; set; }
        public bool Publish { get; set; }
    }
}
