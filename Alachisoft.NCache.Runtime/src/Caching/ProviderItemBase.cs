using System;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// What a data source provider gives or receives with an item besides its value: group, tags,
    /// named tags, priority, expiration, dependency and resync options.
    /// </summary>
    [Serializable]
    public abstract class ProviderItemBase
    {
        public string Group { get; set; }

        public Tag[] Tags { get; set; }

        public NamedTagsDictionary NamedTags { get; set; }

        public CacheItemPriority ItemPriority { get; set; } = CacheItemPriority.Default;

        public Expiration Expiration { get; set; }

        public CacheDependency Dependency { get; set; }

        public ResyncOptions ResyncOptions { get; set; }

        /// <summary>
        /// Set when the item was loaded by a Java provider.
        /// </summary>
        public bool IsJavaReadThrough { get; set; }

        public bool ResyncItemOnExpiration => ResyncOptions != null && ResyncOptions.ResyncOnExpiration;

        public string ResyncProviderName => ResyncOptions?.ProviderName;
    }
}
