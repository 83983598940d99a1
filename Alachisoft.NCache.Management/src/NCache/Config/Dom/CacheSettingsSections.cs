using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary><c>&lt;eviction-policy&gt;</c> of a cache's settings: whether and how items are evicted when the cache is full.</summary>
    [Serializable]
    public class EvictionPolicy
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>"lru", "lfu" or "priority".</summary>
        [ConfigurationAttribute("policy")]
        public string Policy { get; set; }

        [ConfigurationAttribute("default-priority")]
        public string DefaultPriority { get; set; }

        /// <summary>The percentage of the items evicted at a time.</summary>
        [ConfigurationAttribute("eviction-ratio", "%")]
        public decimal EvictionRatio { get; set; }
    }

    /// <summary><c>&lt;compression&gt;</c>: items larger than the threshold are stored compressed.</summary>
    [Serializable]
    public class Compression
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>In KB.</summary>
        [ConfigurationAttribute("threshold", "kb")]
        public long Threshold { get; set; }
    }

    /// <summary><c>&lt;synchronization&gt;</c> of a client cache: seconds between its polls of the server cache.</summary>
    [Serializable]
    public class SynchronizationStrategy
    {
        [ConfigurationAttribute("interval")]
        public int Interval { get; set; }
    }

    /// <summary><c>&lt;sql-dependency&gt;</c>: whether SQL notifications use the database's default service and queue.</summary>
    [Serializable]
    public class SQLDependencyConfig
    {
        [ConfigurationAttribute("use-default")]
        public bool UseDefault { get; set; }
    }

    /// <summary><c>&lt;encryption&gt;</c>: whether items are kept encrypted, under which key (itself encrypted).</summary>
    [Serializable]
    public class EncryptionInfo
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationAttribute("key")]
        public string Key { get; set; }

        /// <summary>The encryption algorithm's provider, such as AES.</summary>
        [ConfigurationAttribute("provider")]
        public string Provider { get; set; }
    }

    /// <summary><c>&lt;perf-counters&gt;</c>: whether the cache publishes its counters.</summary>
    [Serializable]
    public class PerfCounters
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }
    }
}
