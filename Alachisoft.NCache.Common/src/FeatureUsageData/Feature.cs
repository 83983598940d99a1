using System;

namespace Alachisoft.NCache.Common.FeatureUsageData
{
    /// <summary>
    /// A feature and when it was last used.
    /// </summary>
    public class Feature
    {
        public Feature(FeatureEnum name, FeatureEnum parent)
        {
            Name = name;
            Parent = parent;
        }

        public FeatureEnum Name { get; private set; }

        public FeatureEnum Parent { get; private set; }

        /// <summary>UTC time of the last use; DateTime.MinValue while unused.</summary>
        public DateTime LastUsageTime { get; private set; }

        public void UpdateUsageTime()
        {
            LastUsageTime = DateTime.UtcNow;
        }
    }
}
