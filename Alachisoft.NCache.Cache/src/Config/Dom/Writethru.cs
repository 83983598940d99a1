using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The write-through providers of a cache.</summary>
    [Serializable]
    public class Writethru
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationSection("provider")]
        public Provider[] Providers { get; set; } = new Provider[0];

        /// <summary>How writes queued for the data source are sent on; none for the defaults.</summary>
        [ConfigurationSection("write-behind")]
        public WriteBehind WriteBehind { get; set; }
    }

    /// <summary>The write-behind queue: "batch" or "non-batch", its rate, and what happens to failed writes.</summary>
    [Serializable]
    public class WriteBehind
    {
        [ConfigurationAttribute("mode")]
        public string Mode { get; set; }

        [ConfigurationAttribute("throttling")]
        public string Throttling { get; set; }

        [ConfigurationAttribute("failed-operations-queue-limit")]
        public string RequeueLimit { get; set; }

        [ConfigurationAttribute("failed-operations-eviction-ratio")]
        public string Eviction { get; set; }

        [ConfigurationSection("batch-config")]
        public BatchConfig BatchConfig { get; set; }
    }

    /// <summary>The batch mode's delay before a write and interval between two batches.</summary>
    [Serializable]
    public class BatchConfig
    {
        [ConfigurationAttribute("batch-interval")]
        public string BatchInterval { get; set; }

        [ConfigurationAttribute("operation-delay")]
        public string OperationDelay { get; set; }
    }
}
