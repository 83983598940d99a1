/*
 * Holds UI identifiers and short notification texts as string constants. Several notification
 * texts are fragments meant to be combined with other text, not full sentences.
 */
namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class UIConstants
    {
        /// <summary>
        /// Control identifier for the add-classes button.
        /// </summary>
        public const string btn_AddClasses = "btnAddClasses";
    }

    public class Notifications
    {
        /// <summary>
        /// These two texts end in a space, so text appended directly after them is separated by it.
        /// </summary>
        public const string ADD_NODE_SUCCESS = "Node added to ";
        public const string REMOVE_NODE_SUCCESS = "Node removed from ";
        public const string NODE_STARTED_SUCCESS = "started on node";
        public const string NODE_STOPPED_SUCCESS = "stopped on node";
        public const string NODE_RESTARTED_SUCCESS = "restarted on node";
        /// <summary>
        /// `TAKE_DUMP_SUCCESS` and `TAKE_CACHE_DUMP_SUCCESS` have identical text, so the resulting
        /// message does not tell the two cases apart.
        /// </summary>
        public const string TAKE_DUMP_SUCCESS = "dump taken on node";
        public const string TAKE_CACHE_DUMP_SUCCESS = "dump taken on node";
        public const string TAKE_CACHE_DUMP_FAILURE = "failed to take dump";
        public const string TAKE_DUMP_FAILURE = "dump failure no process";
        public const string CACHE_STARTED_SUCCESS = "cache started";
        public const string SERVICE_STARTED_ON_NODE_SUCCESS = "service started";
        public const string SERVICE_STOPPED_ON_NODE_SUCCESS = "service stopped";
        public const string SERVICE_RESTARTED_ON_NODE_SUCCESS = "service restarted";
        /// <summary>
        /// Ends in a space, like the add and remove node texts.
        /// </summary>
        public const string CACHE_REMOVED_FROM_BRIDGE_SUCCESS = "cache successfully removed from bridge ";
        public const string BRIDGE_IS_RUNNING_ERROR = "bridge is running. Stop bridge and then try to add/remove cache from it.";
        /// <summary>
        /// Full sentences for bridge errors, unlike the fragment texts above.
        /// </summary>
        public const string BRIDGE_MIN_TWOCACHE_REQUIRED = "Minimum two caches are required to start the bridge.";
    }

}
