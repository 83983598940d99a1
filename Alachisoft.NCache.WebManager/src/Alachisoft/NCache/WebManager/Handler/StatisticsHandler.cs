/*
 * Holds the resource file paths, counter category names and keys that statistics code uses, and
 * builds one counter entry as a JSON object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.WebManager.State;

namespace Alachisoft.NCache.WebManager.Handler
{
    public class StatisticsHandler
    {
        /// <summary>
        /// Relative paths to JSON resource files. They are public static fields rather than
        /// constants, so any code can reassign them at runtime.
        /// </summary>
        public static string DEFAULT_CLUSTERED_COUNTERS_PATH = "Resources/ClusteredStatisticsDefaultCounters.json";
        public static string DEFAULT_LUCENE_COUNTERS_PATH = "Resources/LuceneStatisticsDefaultCounters.json";
        public static string DEFAULT_PERSISTENCE_COUNTERS_PATH = "Resources/PersistenceStatisticsDefaultCounters.json";
        public static string DEFAULT_PUBSUB_COUNTERS_PATH = "Resources/PubSubStatisticsDefaultCounters.json";
        public static string SERVER_JSON_SCREEN_PATH = "Resources/ServerDashboardScreens.json";
        public static string CLIENT_JSON_SCREEN_PATH = "Resources/ClientDashboardScreens.json";
        public static string BRIDGE_JSON_SCREEN_PATH = "Resources/BridgeStatisticsDefaultCounters.json";

        public const string Persistence_CATEGORY_NAME = "NCache Persistence";
        public const string LUCENE_CATEGORY_NAME = "NCache Lucene";
        public const string NCache_CATEGORY_NAME = "NCache";
        public const string PUBSUB_CATEGORY_NAME = "PubSub";

        public const string NCache_BRIDGE_CATEGORY_NAME = "NCache Bridge";

        /// <summary>
        /// Each key string equals its own field name.
        /// </summary>
        public static string DEFAULT_LUCENE_COUNTERS_KEY = "DEFAULT_LUCENE_COUNTERS_KEY";
        public static string DEFAULT_PUBSUB_COUNTERS_KEY = "DEFAULT_PUBSUB_COUNTERS_KEY";
        public static string DEFAULT_PERSISTENCE_COUNTERS_KEY = "DEFAULT_PERSISTENCE_COUNTERS_KEY";
        public static string DEFAULT_DIST_COUNTERS_KEY = "DEFAULT_DIST_COUNTERS_KEY";
        public static string DEFAULT_BRIDGE_COUNTERS_KEY = "DEFAULT_BRIDGE_COUNTERS_KEY";

        /// <summary>
        /// Property names of the entries CreateJObject builds. They are read on each call, so
        /// changing one renames that property in entries built afterwards but not in ones already
        /// built.
        /// </summary>
        public static string CounterKey { get; set; } = "Counter";
        public static string CategoryKey { get; set; } = "Category";
        public static string ValueKey { get; set; } = "Value";

        /// <summary>
        /// With the default keys, ("NCache", "Hits") gives
        /// {"Category":"NCache","Counter":"Hits","Value":0}. The value always starts as the integer
        /// 0.
        /// </summary>
        public static JObject CreateJObject(string category, string counter)
        {
            return new JObject
            {
                { CategoryKey, category },
                { CounterKey, counter },
                { ValueKey, 0 }
            };
        }
    }

}
