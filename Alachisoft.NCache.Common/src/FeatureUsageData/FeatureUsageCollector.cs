using System.Collections.Concurrent;

namespace Alachisoft.NCache.Common.FeatureUsageData
{
    /// <summary>
    /// The process's record of which features were used.
    /// </summary>
    public class FeatureUsageCollector
    {
        private readonly ConcurrentDictionary<(FeatureEnum, FeatureEnum), Feature> _features = new ConcurrentDictionary<(FeatureEnum, FeatureEnum), Feature>();

        public static FeatureUsageCollector Instance { get; } = new FeatureUsageCollector();

        /// <summary>The feature under <paramref name="parent"/>, recorded on first ask.</summary>
        public Feature GetFeature(FeatureEnum feature, FeatureEnum parent = FeatureEnum.None)
        {
            return _features.GetOrAdd((feature, parent), key => new Feature(key.Item1, key.Item2));
        }
    }
}
