/*
 * Shared names for dashboard statistics: relative paths to JSON resource files holding default
 * counters and screens, keys for those defaults, the property names used in counter objects, and
 * performance category names. CreateJObject builds a counter entry from the current property
 * names.
 */
using Alachisoft.NCache.WebManager.Pages.Console;
using Alachisoft.NCache.WebManager.State.Utility;
using Newtonsoft.Json.Linq;


namespace Alachisoft.NCache.WebManager.Handler
{
    /// <summary>
    /// Encapsulate neat control on external class
    /// </summary>
    public class StatisticsHandler
    {
        #region [ Builders ]
        /// <summary>
        /// Builds an entry such as {Category: "NCache", Counter: "x", Value: 0}. Value always
        /// starts at zero. The property names are read from CategoryKey, CounterKey and ValueKey at
        /// call time, so reassigning those changes entries built afterwards.
        /// </summary>
        public static JObject CreateJObject(string category, string counter)
        {
            return new JObject(new JProperty(CategoryKey, category),
                               new JProperty(CounterKey, counter),
                               new JProperty(ValueKey, 0));
        }
        #endregion

        #region[ Paths ]

        /// <summary>
        /// Relative paths to JSON resource files. As non-readonly statics, any caller can reassign
        /// them at run time.
        /// </summary>
        public static string DEFAULT_CLUSTERED_COUNTERS_PATH = "Resources/ClusteredStatisticsDefaultCounters.json";
        public static string DEFAULT_LUCENE_COUNTERS_PATH = "Resources/LuceneStatisticsDefaultCounters.json";
        public static string DEFAULT_PERSISTENCE_COUNTERS_PATH = "Resources/PersistenceStatisticsDefaultCounters.json";
        public static string DEFAULT_PUBSUB_COUNTERS_PATH = "Resources/PubSubStatisticsDefaultCounters.json";
        public static string SERVER_JSON_SCREEN_PATH = "Resources/ServerDashboardScreens.json";
        public static string CLIENT_JSON_SCREEN_PATH = "Resources/ClientDashboardScreens.json";
        public static string BRIDGE_JSON_SCREEN_PATH = "Resources/BridgeStatisticsDefaultCounters.json";

        #endregion
        #region [ Keys ]

        /// <summary>
        /// Each key's value equals its own field name.
        /// </summary>
        public static string DEFAULT_LUCENE_COUNTERS_KEY = "DEFAULT_LUCENE_COUNTERS_KEY";
        public static string DEFAULT_PUBSUB_COUNTERS_KEY = "DEFAULT_PUBSUB_COUNTERS_KEY";
        public static string DEFAULT_PERSISTENCE_COUNTERS_KEY = "DEFAULT_PERSISTENCE_COUNTERS_KEY";
        public static string DEFAULT_DIST_COUNTERS_KEY = "DEFAULT_DIST_COUNTERS_KEY";
        public static string DEFAULT_BRIDGE_COUNTERS_KEY = "DEFAULT_BRIDGE_COUNTERS_KEY";

        #endregion

        #region [ Props ]

        public static string CounterKey { get; set; } = "Counter";

        public static string CategoryKey { get; set; } = "Category";

        public static string ValueKey { get; set; } = "Value";
        #endregion


        /// <summary>
        /// Category names are fixed constants, unlike the settable paths and keys above.
        /// </summary>
        public const string Persistence_CATEGORY_NAME = "NCache Persistence";
        public const string LUCENE_CATEGORY_NAME = "NCache Lucene";
        public const string NCache_CATEGORY_NAME = "NCache";
        public const string PUBSUB_CATEGORY_NAME = "PubSub";
        public const string NCache_BRIDGE_CATEGORY_NAME = "NCache Bridge";
    }
}
