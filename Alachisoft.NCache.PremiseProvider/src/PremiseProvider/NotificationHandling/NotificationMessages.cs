/*
 * Maps string notification codes to message text taken from NotificationResource properties, so
 * callers can pass a code instead of the text itself. The static constructor fills one shared
 * dictionary a single time, before the class is first used. After that, GetNotificationMessage
 * only reads from it. A lookup returns the stored text as is, or as a format string filled from
 * the caller's parameters. An unknown code does not throw; it returns a fallback sentence that
 * names the code. Most codes come in _SUCCESS and _FAILURE pairs, but some have only one side.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.NotificationHandling
{
    /// <summary>
    /// Holds only static state and static members, so no instance is ever needed. Every caller in
    /// the process shares the same map.
    /// </summary>
    public class NotificationMessages
    {
        /// <summary>
        /// Written only by the static constructor and read only by GetNotificationMessage. Because
        /// it is typed as IDictionary, lookups go through the interface's TryGetValue rather than
        /// anything specific to HashVector.
        /// </summary>
        static IDictionary<string, string> s_notificationMessageMap;

        /// <summary>
        /// The C# runtime runs a static constructor once, before the first access to a static
        /// member. The map is therefore complete before any lookup. If any line here threw, for
        /// example while reading a resource property, the runtime would wrap the error in a
        /// TypeInitializationException. Every later use of the class would then fail, not just the
        /// one lookup.
        /// </summary>
        static NotificationMessages()
        {
            // The map is empty until the Add calls below run. All entries are in place by the time
            // the constructor returns.
            s_notificationMessageMap = new HashVector<string, string>();

            // Each key is the literal code string a caller passes to GetNotificationMessage. The
            // value is the NotificationResource property of the same name. Every code in this
            // constructor appears exactly once, so a new entry needs a key not used elsewhere
            // here.
            s_notificationMessageMap.Add("ADD_BRIDGE_CACHE_SUCCESS", NotificationResource.ADD_BRIDGE_CACHE_SUCCESS);
            s_notificationMessageMap.Add("ADD_BRIDGE_CACHE_FAILURE", NotificationResource.ADD_BRIDGE_CACHE_FAILURE);

            s_notificationMessageMap.Add("ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS", NotificationResource.ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS);
            s_notificationMessageMap.Add("ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE", NotificationResource.ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE);

            s_notificationMessageMap.Add("ADD_NODE_IN_BRIDGE_SUCCESS", NotificationResource.ADD_NODE_IN_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("ADD_NODE_IN_BRIDGE_FAILURE", NotificationResource.ADD_NODE_IN_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("ADD_NODE_IN_CLUSTERCACHE_SUCCESS", NotificationResource.ADD_NODE_IN_CLUSTERCACHE_SUCCESS);
            s_notificationMessageMap.Add("ADD_NODE_IN_CLUSTERCACHE_FAILURE", NotificationResource.ADD_NODE_IN_CLUSTERCACHE_FAILURE);

            // The bridge, cluster and local variants are separate codes. A caller must pick the
            // one that matches the kind of target it acted on, because no lookup falls back from
            // one variant to another.
            s_notificationMessageMap.Add("APPLY_CONFIGURATION_BRIDGE_SUCCESS", NotificationResource.APPLY_CONFIGURATION_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("APPLY_CONFIGURATION_BRIDGE_FAILURE", NotificationResource.APPLY_CONFIGURATION_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("APPLY_CONFIGURATION_CLUSTER_SUCCESS", NotificationResource.APPLY_CONFIGURATION_CLUSTER_SUCCESS);
            s_notificationMessageMap.Add("APPLY_CONFIGURATION_CLUSTER_FAILURE", NotificationResource.APPLY_CONFIGURATION_CLUSTER_FAILURE);

            s_notificationMessageMap.Add("APPLY_CONFIGURATION_LOCAL_SUCCESS", NotificationResource.APPLY_CONFIGURATION_LOCAL_SUCCESS);
            s_notificationMessageMap.Add("APPLY_CONFIGURATION_LOCAL_FAILURE", NotificationResource.APPLY_CONFIGURATION_LOCAL_FAILURE);

            s_notificationMessageMap.Add("APPLY_CONFIG_ON_CLIENTNODE_SUCCESS", NotificationResource.APPLY_CONFIG_ON_CLIENTNODE_SUCCESS);
            s_notificationMessageMap.Add("APPLY_CONFIG_ON_CLIENTNODE_FAILURE", NotificationResource.APPLY_CONFIG_ON_CLIENTNODE_FAILURE);

            s_notificationMessageMap.Add("APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS", NotificationResource.APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS);
            s_notificationMessageMap.Add("APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE", NotificationResource.APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE);

            s_notificationMessageMap.Add("APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS", NotificationResource.APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS);
            s_notificationMessageMap.Add("APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE", NotificationResource.APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE);

            // Codes such as this one are matched character for character. A caller passing a
            // differently spelled or differently cased string gets the fallback text rather than
            // this entry.
            s_notificationMessageMap.Add("CHANGE_BRIDGE_CACHE_ROLE_SUCCESS", NotificationResource.CHANGE_BRIDGE_CACHE_ROLE_SUCCESS);
            s_notificationMessageMap.Add("CHANGE_BRIDGE_CACHE_ROLE_FAILURE", NotificationResource.CHANGE_BRIDGE_CACHE_ROLE_FAILURE);

            s_notificationMessageMap.Add("CREATE_BRIDGE_SUCCESS", NotificationResource.CREATE_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("CREATE_BRIDGE_FAILURE", NotificationResource.CREATE_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("CREATE_CLUSTER_CACHE_SUCCESS", NotificationResource.CREATE_CLUSTER_CACHE_SUCCESS);
            s_notificationMessageMap.Add("CREATE_CLUSTER_CACHE_FAILURE", NotificationResource.CREATE_CLUSTER_CACHE_FAILURE);

            s_notificationMessageMap.Add("CREATE_LOCAL_CACHE_SUCCESS", NotificationResource.CREATE_LOCAL_CACHE_SUCCESS);
            s_notificationMessageMap.Add("CREATE_LOCAL_CACHE_FAILURE", NotificationResource.CREATE_LOCAL_CACHE_FAILURE);

            s_notificationMessageMap.Add("DEPLOY_PROVIDER_SUCCESS", NotificationResource.DEPLOY_PROVIDER_SUCCESS);
            s_notificationMessageMap.Add("DEPLOY_PROVIDER_FAILURE", NotificationResource.DEPLOY_PROVIDER_FAILURE);

            s_notificationMessageMap.Add("EXIT_MAINTENANCE_MODE_SUCCESS", NotificationResource.EXIT_MAINTENANCE_MODE_SUCCESS);
            s_notificationMessageMap.Add("EXIT_MAINTENANCE_MODE_FAILURE", NotificationResource.EXIT_MAINTENANCE_MODE_FAILURE);

            s_notificationMessageMap.Add("NIC_CHANGE_SUCCESS", NotificationResource.NIC_CHANGE_SUCCESS);
            s_notificationMessageMap.Add("NIC_CHANGE_FAILURE", NotificationResource.NIC_CHANGE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_BRIDGE_SUCCESS", NotificationResource.REMOVE_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_BRIDGE_FAILURE", NotificationResource.REMOVE_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_BRIDGE_CACHE_SUCCESS", NotificationResource.REMOVE_BRIDGE_CACHE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_BRIDGE_CACHE_FAILURE", NotificationResource.REMOVE_BRIDGE_CACHE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_BRIDGE_NODE_SUCCESS", NotificationResource.REMOVE_BRIDGE_NODE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_BRIDGE_NODE_FAILURE", NotificationResource.REMOVE_BRIDGE_NODE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_CLIENTNODE_SUCCESS", NotificationResource.REMOVE_CLIENTNODE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_CLIENTNODE_FAILURE", NotificationResource.REMOVE_CLIENTNODE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_CLUSTER_CACHE_SUCCESS", NotificationResource.REMOVE_CLUSTER_CACHE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_CLUSTER_CACHE_FAILURE", NotificationResource.REMOVE_CLUSTER_CACHE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_LOCAL_CACHE_SUCCESS", NotificationResource.REMOVE_LOCAL_CACHE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_LOCAL_CACHE_FAILURE", NotificationResource.REMOVE_LOCAL_CACHE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_NODE_SUCCESS", NotificationResource.REMOVE_NODE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_NODE_FAILURE", NotificationResource.REMOVE_NODE_FAILURE);

            // Restart codes exist separately for cluster caches, local caches, nodes and, further
            // down, bridges. Each pair points to its own resource text.
            s_notificationMessageMap.Add("RESTART_CLUSTER_CACHE_SUCCESS", NotificationResource.RESTART_CLUSTER_CACHE_SUCCESS);
            s_notificationMessageMap.Add("RESTART_CLUSTER_CACHE_FAILURE", NotificationResource.RESTART_CLUSTER_CACHE_FAILURE);

            s_notificationMessageMap.Add("RESTART_LOCAL_CACHE_SUCCESS", NotificationResource.RESTART_LOCAL_CACHE_SUCCESS);
            s_notificationMessageMap.Add("RESTART_LOCAL_CACHE_FAILURE", NotificationResource.RESTART_LOCAL_CACHE_FAILURE);

            s_notificationMessageMap.Add("RESTART_NODE_SUCCESS", NotificationResource.RESTART_NODE_SUCCESS);
            s_notificationMessageMap.Add("RESTART_NODE_FAILURE", NotificationResource.RESTART_NODE_FAILURE);

            s_notificationMessageMap.Add("SAVE_PERFMON_LOG_SUCCESS", NotificationResource.SAVE_PERFMON_LOG_SUCCESS);
            s_notificationMessageMap.Add("SAVE_PERFMON_LOG_FAILURE", NotificationResource.SAVE_PERFMON_LOG_FAILURE);

            // SAVE_PERFMON_LOG and SAVE_NODE_PERFMON_LOG are distinct keys with distinct resource
            // values. One does not prefix-match the other.
            s_notificationMessageMap.Add("SAVE_NODE_PERFMON_LOG_SUCCESS", NotificationResource.SAVE_NODE_PERFMON_LOG_SUCCESS);
            s_notificationMessageMap.Add("SAVE_NODE_PERFMON_LOG_FAILURE", NotificationResource.SAVE_NODE_PERFMON_LOG_FAILURE);

            s_notificationMessageMap.Add("START_BRIDGE_SUCCESS", NotificationResource.START_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("START_BRIDGE_FAILURE", NotificationResource.START_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS", NotificationResource.START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS);
            s_notificationMessageMap.Add("START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE", NotificationResource.START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE);

            s_notificationMessageMap.Add("START_BRIDGE_NODE_SUCCESS", NotificationResource.START_BRIDGE_NODE_SUCCESS);
            s_notificationMessageMap.Add("START_BRIDGE_NODE_FAILURE", NotificationResource.START_BRIDGE_NODE_FAILURE);

            s_notificationMessageMap.Add("START_CLUSTER_CACHE_SUCCESS", NotificationResource.START_CLUSTER_CACHE_SUCCESS);
            s_notificationMessageMap.Add("START_CLUSTER_CACHE_FAILURE", NotificationResource.START_CLUSTER_CACHE_FAILURE);

            s_notificationMessageMap.Add("START_LOCAL_CACHE_SUCCESS", NotificationResource.START_LOCAL_CACHE_SUCCESS);
            s_notificationMessageMap.Add("START_LOCAL_CACHE_FAILURE", NotificationResource.START_LOCAL_CACHE_FAILURE);

            s_notificationMessageMap.Add("START_NODE_SUCCESS", NotificationResource.START_NODE_SUCCESS);
            s_notificationMessageMap.Add("START_NODE_FAILURE", NotificationResource.START_NODE_FAILURE);

            s_notificationMessageMap.Add("STOP_BRIDGE_SUCCESS", NotificationResource.STOP_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("STOP_BRIDGE_FAILURE", NotificationResource.STOP_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("STOP_BRIDGE_NODE_SUCCESS", NotificationResource.STOP_BRIDGE_NODE_SUCCESS);
            s_notificationMessageMap.Add("STOP_BRIDGE_NODE_FAILURE", NotificationResource.STOP_BRIDGE_NODE_FAILURE);

            s_notificationMessageMap.Add("STOP_CLUSTER_CACHE_SUCCESS", NotificationResource.STOP_CLUSTER_CACHE_SUCCESS);
            s_notificationMessageMap.Add("STOP_CLUSTER_CACHE_FAILURE", NotificationResource.STOP_CLUSTER_CACHE_FAILURE);

            s_notificationMessageMap.Add("STOP_LOCAL_CACHE_SUCCESS", NotificationResource.STOP_LOCAL_CACHE_SUCCESS);
            s_notificationMessageMap.Add("STOP_LOCAL_CACHE_FAILURE", NotificationResource.STOP_LOCAL_CACHE_FAILURE);

            // The three STOP_NODE codes (for maintenance, gracefully, and plain) are separate
            // keys. Each resolves to its own text.
            s_notificationMessageMap.Add("STOP_NODE_FOR_MAINTENANCE_SUCCESS", NotificationResource.STOP_NODE_FOR_MAINTENANCE_SUCCESS);
            s_notificationMessageMap.Add("STOP_NODE_FOR_MAINTENANCE_FAILURE", NotificationResource.STOP_NODE_FOR_MAINTENANCE_FAILURE);

            s_notificationMessageMap.Add("STOP_NODE_GRACEFULLY_SUCCESS", NotificationResource.STOP_NODE_GRACEFULLY_SUCCESS);
            s_notificationMessageMap.Add("STOP_NODE_GRACEFULLY_FAILURE", NotificationResource.STOP_NODE_GRACEFULLY_FAILURE);

            s_notificationMessageMap.Add("STOP_NODE_SUCCESS", NotificationResource.STOP_NODE_SUCCESS);
            s_notificationMessageMap.Add("STOP_NODE_FAILURE", NotificationResource.STOP_NODE_FAILURE);

            s_notificationMessageMap.Add("CLEAR_CACHE_SUCCESS", NotificationResource.CLEAR_CACHE_SUCCESS);
            s_notificationMessageMap.Add("CLEAR_CACHE_FAILURE", NotificationResource.CLEAR_CACHE_FAILURE);

            // This key has no _SUCCESS partner, and its value comes from a property whose name
            // differs from the key (Cannot_Remove_Cache). The key string and the property name
            // cannot be assumed to match here.
            s_notificationMessageMap.Add("CANNOT_REMOVE_CACHE_FAILURE", NotificationResource.Cannot_Remove_Cache);

            s_notificationMessageMap.Add("REMOVE_CLIENT_CACHE_SUCCESS", NotificationResource.REMOVE_CLIENT_CACHE_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_CLIENT_CACHE_FAILURE", NotificationResource.REMOVE_CLIENT_CACHE_FAILURE);

            s_notificationMessageMap.Add("ENABLE_CLIENT_CACHE_SUCCESS", NotificationResource.ENABLE_CLIENT_CACHE_SUCCESS);
            s_notificationMessageMap.Add("ENABLE_CLIENT_CACHE_FAILURE", NotificationResource.ENABLE_CLIENT_CACHE_FAILURE);

            s_notificationMessageMap.Add("DISABLE_CLIENT_CACHE_SUCCESS", NotificationResource.DISABLE_CLIENT_CACHE_SUCCESS);
            s_notificationMessageMap.Add("DISABLE_CLIENT_CACHE_FAILURE", NotificationResource.DISABLE_CLIENT_CACHE_FAILURE);

            s_notificationMessageMap.Add("APPLY_TLS_CONFIGURATION_SUCCESS", NotificationResource.APPLY_TLS_CONFIGURATION_SUCCESS);
            s_notificationMessageMap.Add("APPLY_TLS_CONFIGURATION_FAILURE", NotificationResource.APPLY_TLS_CONFIGURATION_FAILURE);

            // Only a failure code is registered for running cache status. Asking for a success
            // counterpart would return the fallback text.
            s_notificationMessageMap.Add("RUNNING_CACHE_STATUS_FAILURE", NotificationResource.RUNNING_CACHE_STATUS_FAILURE);

            s_notificationMessageMap.Add("MAKE_ACTIVE_SERVER_NODE_SUCCESS", NotificationResource.MAKE_ACTIVE_SERVER_NODE_SUCCESS);
            s_notificationMessageMap.Add("MAKE_ACTIVE_SERVER_NODE_FAILURE", NotificationResource.MAKE_ACTIVE_SERVER_NODE_FAILURE);

            s_notificationMessageMap.Add("RESTART_BRIDGE_SUCCESS", NotificationResource.RESTART_BRIDGE_SUCCESS);
            s_notificationMessageMap.Add("RESTART_BRIDGE_FAILURE", NotificationResource.RESTART_BRIDGE_FAILURE);

            s_notificationMessageMap.Add("LEAVE_BRIDGE_CACHE_SUCCESS", NotificationResource.LEAVE_BRIDGE_CACHE_SUCCESS);
            s_notificationMessageMap.Add("LEAVE_BRIDGE_CACHE_FAILURE", NotificationResource.LEAVE_BRIDGE_CACHE_FAILURE);

            s_notificationMessageMap.Add("START_TEST_STRESS_SUCCESS", NotificationResource.START_TEST_STRESS_SUCCESS);
            s_notificationMessageMap.Add("START_TEST_STRESS_FAILURE", NotificationResource.START_TEST_STRESS_FAILURE);

            // The PERSISTANCE keys and the PERSISTENCE key further down are spelled differently.
            // Callers must use the exact spelling stored here.
            s_notificationMessageMap.Add("TEST_PERSISTANCE_STORE_SUCCESS", NotificationResource.TEST_PERSISTANCE_STORE_SUCCESS);
            s_notificationMessageMap.Add("TEST_PERSISTANCE_STORE_FAILURE", NotificationResource.TEST_PERSISTANCE_STORE_FAILURE);

            s_notificationMessageMap.Add("CREATE_PERSISTANCE_STORE_SUCCESS", NotificationResource.CREATE_PERSISTANCE_STORE_SUCCESS);
            s_notificationMessageMap.Add("CREATE_PERSISTANCE_STORE_FAILURE", NotificationResource.CREATE_PERSISTANCE_STORE_FAILURE);

            s_notificationMessageMap.Add("REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS", NotificationResource.REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS);
            s_notificationMessageMap.Add("REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE", NotificationResource.REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE);

            s_notificationMessageMap.Add("VALIDATE_INDEX_PATH_SUCCESS", NotificationResource.VALIDATE_INDEX_PATH_SUCCESS);
            s_notificationMessageMap.Add("VALIDATE_INDEX_PATH_FAILURE", NotificationResource.VALIDATE_INDEX_PATH_FAILURE);

            // The failure entry comes before the success entry in this group. Insertion order has
            // no effect on lookups, which go by key alone.
            s_notificationMessageMap.Add("REGISTER_NCACHE_EVAL_FAILURE", NotificationResource.REGISTER_NCACHE_EVAL_FAILURE);
            s_notificationMessageMap.Add("REGISTER_NCACHE_EVAL_SUCCESS", NotificationResource.REGISTER_NCACHE_EVAL_SUCCESS);
            s_notificationMessageMap.Add("REGISTER_NCACHE_EXT_FAILURE", NotificationResource.REGISTER_NCACHE_EXT_FAILURE);
            s_notificationMessageMap.Add("REGISTER_NCACHE_EXT_SUCCESS", NotificationResource.REGISTER_NCACHE_EXT_SUCCESS);
            s_notificationMessageMap.Add("REGISTER_NCACHE_FAILURE", NotificationResource.REGISTER_NCACHE_FAILURE);
            s_notificationMessageMap.Add("REGISTER_NCACHE_SUCCESS", NotificationResource.REGISTER_NCACHE_SUCCESS);

            s_notificationMessageMap.Add("UPDATE_SECURITY_CONFIG_FAILURE", NotificationResource.UPDATE_SECURITY_CONFIG_FAILURE);
            s_notificationMessageMap.Add("UPDATE_SECURITY_CONFIG_SUCCESS", NotificationResource.UPDATE_SECURITY_CONFIG_SUCCESS);

            // TAKE_CACHE_DUMP and TAKE_DUMP are two independent pairs. Neither is derived from the
            // other.
            s_notificationMessageMap.Add("TAKE_CACHE_DUMP_SUCCESS", NotificationResource.TAKE_CACHE_DUMP_SUCCESS);
            s_notificationMessageMap.Add("TAKE_CACHE_DUMP_FAILURE", NotificationResource.TAKE_CACHE_DUMP_FAILURE);
            s_notificationMessageMap.Add("TAKE_DUMP_SUCCESS", NotificationResource.TAKE_DUMP_SUCCESS);
            s_notificationMessageMap.Add("TAKE_DUMP_FAILURE", NotificationResource.TAKE_DUMP_FAILURE);

            // These two codes, and DECRYPT_FAILURE below, are registered with no success
            // counterpart. Only their failure text can be looked up.
            s_notificationMessageMap.Add("GET_KEK_FAILURE", NotificationResource.GET_KEK_FAILURE);
            s_notificationMessageMap.Add("GET_CEK_FAILURE", NotificationResource.GET_CEK_FAILURE);
            // The key carries a _FAILURE suffix, but the value is read from a resource property
            // named DECRYPT without one.
            s_notificationMessageMap.Add("DECRYPT_FAILURE", NotificationResource.DECRYPT);
            // This is the only code in the map registered with a success side alone.
            s_notificationMessageMap.Add("GET_PROVIDER_SUCCESS", NotificationResource.GET_PROVIDER_SUCCESS);
        }

        /// <summary>
        /// Returns notification message for notification code.
        /// </summary>
        /// <param name="notificationCode">Notification code.</param>
        /// <param name="parameters">Array of parameters</param>
        public static string GetNotificationMessage(string notificationCode, string[] parameters = null)
        {
            // Stays unassigned in meaning unless TryGetValue finds the code. It is only used
            // inside the branch where the lookup succeeded.
            string notificationMessage;
            // A single lookup both checks that the code exists and fetches its text. This avoids a
            // separate contains check followed by an indexer read.
            if(s_notificationMessageMap.TryGetValue(notificationCode, out notificationMessage))
            {
                // When parameters is null, the stored text is returned unchanged, so any braces in
                // it stay literal. Otherwise the string[] is passed to string.Format as its object
                // array. Element 0 fills {0}, element 1 fills {1}, and so on. For example, stored
                // text "Cache {0} stopped on {1}" with ["demo", "node1"] gives "Cache demo stopped
                // on node1". string.Format throws a FormatException if the text refers to an index
                // beyond the last parameter. An empty but non-null array still goes through
                // formatting.
                return parameters == null ? notificationMessage : string.Format(notificationMessage, parameters);
            }           
            // An unknown code is reported in the returned text instead of by an exception, so the
            // caller still gets a string to show. For example, code "XYZ" yields "Missing error
            // message for code (XYZ) in error to exception map". This path ignores parameters
            // entirely.
            return string.Format("Missing error message for code ({0}) in error to exception map", notificationCode);
        }
    }
}
