/*
 * Defines named string codes for the success or failure of operations on caches, bridges, nodes,
 * client caches, persistence stores and related settings, as the values spell out. Most operations
 * get a pair of codes, one ending in _SUCCESS and one in _FAILURE, and each code's value is the
 * same text as its constant name. The two suffix constants at the top match the tail of every
 * other code, so a code can be split into, or built from, an operation prefix and a suffix. Every
 * member is const, so its value is compiled into any code that reads it, and changing a value
 * means recompiling those callers.
 */
namespace Alachisoft.NCache.PremiseProvider.NotificationHandling
{
    /// <summary>
    /// Holds only public const strings and no instance state. It is not static, so it can be
    /// instantiated, but each member is read through the type name, as
    /// NotificationCodes.START_NODE_SUCCESS.
    /// </summary>
    public class NotificationCodes
    {
        /// <summary>
        /// Suffix shared by every failure code in this class. For example, CREATE_BRIDGE_FAILURE
        /// ends with exactly these eight characters, so an EndsWith test against FAILURE separates
        /// failure codes from success codes.
        /// </summary>
        public const string FAILURE = "_FAILURE";
        /// <summary>
        /// Suffix shared by every success code. The prefix "CREATE_BRIDGE" followed by SUCCESS
        /// gives "CREATE_BRIDGE_SUCCESS", the same text as CREATE_BRIDGE_SUCCESS. A code built this
        /// way therefore compares equal to the constant with ==, which for strings checks content
        /// and is case-sensitive.
        /// </summary>
        public const string SUCCESS = "_SUCCESS";
        /// <summary>
        /// From here on, each value repeats its constant name letter for letter, so a received
        /// value can be read back as the name. Changing a name without changing its value, or the
        /// reverse, breaks that one-to-one match.
        /// </summary>
        public const string ADD_BRIDGE_CACHE_SUCCESS = "ADD_BRIDGE_CACHE_SUCCESS";
        public const string ADD_BRIDGE_CACHE_FAILURE = "ADD_BRIDGE_CACHE_FAILURE";
        /// <summary>
        /// The CLIENTNODE codes are separate strings from the plain NODE codes below. Equality
        /// tests therefore never confuse adding a client node with adding a server node to a
        /// cluster cache.
        /// </summary>
        public const string ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS = "ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS";
        public const string ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE = "ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE";
        public const string ADD_NODE_IN_BRIDGE_SUCCESS = "ADD_NODE_IN_BRIDGE_SUCCESS";
        public const string ADD_NODE_IN_BRIDGE_FAILURE = "ADD_NODE_IN_BRIDGE_FAILURE";
        public const string ADD_NODE_IN_CLUSTERCACHE_SUCCESS = "ADD_NODE_IN_CLUSTERCACHE_SUCCESS";
        public const string ADD_NODE_IN_CLUSTERCACHE_FAILURE = "ADD_NODE_IN_CLUSTERCACHE_FAILURE";
        /// <summary>
        /// The APPLY_CONFIGURATION codes come in three scopes, BRIDGE, CLUSTER and LOCAL, each with
        /// its own pair. APPLY_CONFIG_ON_CLIENTNODE below shortens the word to CONFIG, so a
        /// StartsWith("APPLY_CONFIGURATION") test does not match it.
        /// </summary>
        public const string APPLY_CONFIGURATION_BRIDGE_SUCCESS = "APPLY_CONFIGURATION_BRIDGE_SUCCESS";
        public const string APPLY_CONFIGURATION_BRIDGE_FAILURE = "APPLY_CONFIGURATION_BRIDGE_FAILURE";
        public const string APPLY_CONFIGURATION_CLUSTER_SUCCESS = "APPLY_CONFIGURATION_CLUSTER_SUCCESS";
        public const string APPLY_CONFIGURATION_CLUSTER_FAILURE = "APPLY_CONFIGURATION_CLUSTER_FAILURE";
        public const string APPLY_CONFIGURATION_LOCAL_SUCCESS = "APPLY_CONFIGURATION_LOCAL_SUCCESS";
        public const string APPLY_CONFIGURATION_LOCAL_FAILURE = "APPLY_CONFIGURATION_LOCAL_FAILURE";
        public const string APPLY_CONFIG_ON_CLIENTNODE_SUCCESS = "APPLY_CONFIG_ON_CLIENTNODE_SUCCESS";
        public const string APPLY_CONFIG_ON_CLIENTNODE_FAILURE = "APPLY_CONFIG_ON_CLIENTNODE_FAILURE";
        /// <summary>
        /// These begin with APPLY_ but not with APPLY_CONFIGURATION, so prefix matching on the
        /// configuration codes above leaves the APPLY_HOTCONFIGURATIONS pairs out.
        /// </summary>
        public const string APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS = "APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS";
        public const string APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE = "APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE";
        public const string APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS = "APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS";
        public const string APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE = "APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE";
        public const string CHANGE_BRIDGE_CACHE_ROLE_SUCCESS = "CHANGE_BRIDGE_CACHE_ROLE_SUCCESS";
        public const string CHANGE_BRIDGE_CACHE_ROLE_FAILURE = "CHANGE_BRIDGE_CACHE_ROLE_FAILURE";
        public const string CREATE_BRIDGE_SUCCESS = "CREATE_BRIDGE_SUCCESS";
        public const string CREATE_BRIDGE_FAILURE = "CREATE_BRIDGE_FAILURE";
        public const string CREATE_CLUSTER_CACHE_SUCCESS = "CREATE_CLUSTER_CACHE_SUCCESS";
        public const string CREATE_CLUSTER_CACHE_FAILURE = "CREATE_CLUSTER_CACHE_FAILURE";
        public const string CREATE_LOCAL_CACHE_SUCCESS = "CREATE_LOCAL_CACHE_SUCCESS";
        public const string CREATE_LOCAL_CACHE_FAILURE = "CREATE_LOCAL_CACHE_FAILURE";
        public const string DEPLOY_PROVIDER_SUCCESS = "DEPLOY_PROVIDER_SUCCESS";
        public const string DEPLOY_PROVIDER_FAILURE = "DEPLOY_PROVIDER_FAILURE";
        public const string EXIT_MAINTENANCE_MODE_SUCCESS = "EXIT_MAINTENANCE_MODE_SUCCESS";
        public const string EXIT_MAINTENANCE_MODE_FAILURE = "EXIT_MAINTENANCE_MODE_FAILURE";
        public const string NIC_CHANGE_SUCCESS = "NIC_CHANGE_SUCCESS";
        public const string NIC_CHANGE_FAILURE = "NIC_CHANGE_FAILURE";
        public const string REMOVE_BRIDGE_SUCCESS = "REMOVE_BRIDGE_SUCCESS";
        public const string REMOVE_BRIDGE_FAILURE = "REMOVE_BRIDGE_FAILURE";
        public const string REMOVE_BRIDGE_CACHE_SUCCESS = "REMOVE_BRIDGE_CACHE_SUCCESS";
        public const string REMOVE_BRIDGE_CACHE_FAILURE = "REMOVE_BRIDGE_CACHE_FAILURE";
        public const string REMOVE_BRIDGE_NODE_SUCCESS = "REMOVE_BRIDGE_NODE_SUCCESS";
        public const string REMOVE_BRIDGE_NODE_FAILURE = "REMOVE_BRIDGE_NODE_FAILURE";
        public const string REMOVE_CLIENTNODE_SUCCESS = "REMOVE_CLIENTNODE_SUCCESS";
        public const string REMOVE_CLIENTNODE_FAILURE = "REMOVE_CLIENTNODE_FAILURE";
        public const string REMOVE_CLUSTER_CACHE_SUCCESS = "REMOVE_CLUSTER_CACHE_SUCCESS";
        public const string REMOVE_CLUSTER_CACHE_FAILURE = "REMOVE_CLUSTER_CACHE_FAILURE";
        public const string REMOVE_LOCAL_CACHE_SUCCESS = "REMOVE_LOCAL_CACHE_SUCCESS";
        public const string REMOVE_LOCAL_CACHE_FAILURE = "REMOVE_LOCAL_CACHE_FAILURE";
        /// <summary>
        /// REMOVE_NODE shares no prefix with REMOVE_BRIDGE_NODE or REMOVE_CLIENTNODE, so each
        /// removal outcome can be told apart by exact match as well as by prefix.
        /// </summary>
        public const string REMOVE_NODE_SUCCESS = "REMOVE_NODE_SUCCESS";
        public const string REMOVE_NODE_FAILURE = "REMOVE_NODE_FAILURE";
        public const string RESTART_CLUSTER_CACHE_SUCCESS = "RESTART_CLUSTER_CACHE_SUCCESS";
        public const string RESTART_CLUSTER_CACHE_FAILURE = "RESTART_CLUSTER_CACHE_FAILURE";
        public const string RESTART_LOCAL_CACHE_SUCCESS = "RESTART_LOCAL_CACHE_SUCCESS";
        public const string RESTART_LOCAL_CACHE_FAILURE = "RESTART_LOCAL_CACHE_FAILURE";
        public const string RESTART_NODE_SUCCESS = "RESTART_NODE_SUCCESS";
        public const string RESTART_NODE_FAILURE = "RESTART_NODE_FAILURE";
        public const string SAVE_PERFMON_LOG_SUCCESS = "SAVE_PERFMON_LOG_SUCCESS";
        public const string SAVE_PERFMON_LOG_FAILURE = "SAVE_PERFMON_LOG_FAILURE";
        /// <summary>
        /// This is a separate pair from SAVE_PERFMON_LOG above, because the NODE word comes before
        /// PERFMON. StartsWith("SAVE_PERFMON") matches only the first pair.
        /// </summary>
        public const string SAVE_NODE_PERFMON_LOG_SUCCESS = "SAVE_NODE_PERFMON_LOG_SUCCESS";
        public const string SAVE_NODE_PERFMON_LOG_FAILURE = "SAVE_NODE_PERFMON_LOG_FAILURE";
        public const string START_BRIDGE_SUCCESS = "START_BRIDGE_SUCCESS";
        public const string START_BRIDGE_FAILURE = "START_BRIDGE_FAILURE";
        public const string START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS = "START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS";
        public const string START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE = "START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE";
        public const string START_BRIDGE_NODE_SUCCESS = "START_BRIDGE_NODE_SUCCESS";
        public const string START_BRIDGE_NODE_FAILURE = "START_BRIDGE_NODE_FAILURE";
        public const string START_CLUSTER_CACHE_SUCCESS = "START_CLUSTER_CACHE_SUCCESS";
        public const string START_CLUSTER_CACHE_FAILURE = "START_CLUSTER_CACHE_FAILURE";
        public const string START_LOCAL_CACHE_SUCCESS = "START_LOCAL_CACHE_SUCCESS";
        public const string START_LOCAL_CACHE_FAILURE = "START_LOCAL_CACHE_FAILURE";
        public const string START_NODE_SUCCESS = "START_NODE_SUCCESS";
        public const string START_NODE_FAILURE = "START_NODE_FAILURE";
        public const string STOP_BRIDGE_SUCCESS = "STOP_BRIDGE_SUCCESS";
        public const string STOP_BRIDGE_FAILURE = "STOP_BRIDGE_FAILURE";
        public const string STOP_BRIDGE_NODE_SUCCESS = "STOP_BRIDGE_NODE_SUCCESS";
        public const string STOP_BRIDGE_NODE_FAILURE = "STOP_BRIDGE_NODE_FAILURE";
        public const string STOP_CLUSTER_CACHE_SUCCESS = "STOP_CLUSTER_CACHE_SUCCESS";
        public const string STOP_CLUSTER_CACHE_FAILURE = "STOP_CLUSTER_CACHE_FAILURE";
        public const string STOP_LOCAL_CACHE_SUCCESS = "STOP_LOCAL_CACHE_SUCCESS";
        public const string STOP_LOCAL_CACHE_FAILURE = "STOP_LOCAL_CACHE_FAILURE";
        /// <summary>
        /// "STOP_NODE_" is a prefix of the MAINTENANCE, GRACEFULLY and plain STOP_NODE codes alike.
        /// A StartsWith("STOP_NODE") test matches all three pairs, while an equality test tells
        /// them apart.
        /// </summary>
        public const string STOP_NODE_FOR_MAINTENANCE_SUCCESS = "STOP_NODE_FOR_MAINTENANCE_SUCCESS";
        public const string STOP_NODE_FOR_MAINTENANCE_FAILURE = "STOP_NODE_FOR_MAINTENANCE_FAILURE";
        public const string STOP_NODE_GRACEFULLY_SUCCESS = "STOP_NODE_GRACEFULLY_SUCCESS";
        public const string STOP_NODE_GRACEFULLY_FAILURE = "STOP_NODE_GRACEFULLY_FAILURE";
        public const string STOP_NODE_SUCCESS = "STOP_NODE_SUCCESS";
        public const string STOP_NODE_FAILURE = "STOP_NODE_FAILURE";
        /// <summary>
        /// This code names no scope, unlike the START/STOP codes, which split into CLUSTER and
        /// LOCAL variants.
        /// </summary>
        public const string CLEAR_CACHE_SUCCESS = "CLEAR_CACHE_SUCCESS";
        public const string CLEAR_CACHE_FAILURE = "CLEAR_CACHE_FAILURE";
        /// <summary>
        /// Has no _SUCCESS partner; only the failure outcome of this check is named.
        /// </summary>
        public const string RUNNING_CACHE_STATUS_FAILURE = "RUNNING_CACHE_STATUS_FAILURE";
        public const string REMOVE_CLIENT_CACHE_SUCCESS = "REMOVE_CLIENT_CACHE_SUCCESS";
        public const string REMOVE_CLIENT_CACHE_FAILURE = "REMOVE_CLIENT_CACHE_FAILURE";
        public const string ENABLE_CLIENT_CACHE_SUCCESS = "ENABLE_CLIENT_CACHE_SUCCESS";
        public const string ENABLE_CLIENT_CACHE_FAILURE = "ENABLE_CLIENT_CACHE_FAILURE";
        public const string DISABLE_CLIENT_CACHE_SUCCESS = "DISABLE_CLIENT_CACHE_SUCCESS";
        public const string DISABLE_CLIENT_CACHE_FAILURE = "DISABLE_CLIENT_CACHE_FAILURE";
        /// <summary>
        /// TLS configuration has its own pair, distinct from every APPLY_CONFIGURATION code, even
        /// though both start with APPLY_.
        /// </summary>
        public const string APPLY_TLS_CONFIGURATION_SUCCESS = "APPLY_TLS_CONFIGURATION_SUCCESS";
        public const string APPLY_TLS_CONFIGURATION_FAILURE = "APPLY_TLS_CONFIGURATION_FAILURE";
        /// <summary>
        /// Another failure-only code with no matching success value. It is separate from the
        /// REMOVE_*_CACHE_FAILURE codes, so an equality test against those never matches it.
        /// </summary>
        public const string CANNOT_REMOVE_CACHE_FAILURE = "CANNOT_REMOVE_CACHE_FAILURE";
        public const string MAKE_ACTIVE_SERVER_NODE_SUCCESS = "MAKE_ACTIVE_SERVER_NODE_SUCCESS";
        public const string MAKE_ACTIVE_SERVER_NODE_FAILURE = "MAKE_ACTIVE_SERVER_NODE_FAILURE";
        public const string RESTART_BRIDGE_SUCCESS = "RESTART_BRIDGE_SUCCESS";
        public const string RESTART_BRIDGE_FAILURE = "RESTART_BRIDGE_FAILURE";
        public const string LEAVE_BRIDGE_CACHE_SUCCESS = "LEAVE_BRIDGE_CACHE_SUCCESS";
        public const string LEAVE_BRIDGE_CACHE_FAILURE = "LEAVE_BRIDGE_CACHE_FAILURE";
        public const string START_TEST_STRESS_SUCCESS = "START_TEST_STRESS_SUCCESS";
        public const string START_TEST_STRESS_FAILURE = "START_TEST_STRESS_FAILURE";
        /// <summary>
        /// TEST_ and CREATE_PERSISTANCE_STORE use this spelling in both name and value, while
        /// REMOVE_PERSISTENCE_STORE_OWNER_INFO below uses PERSISTENCE. Exact string comparison
        /// treats the two spellings as different text.
        /// </summary>
        public const string TEST_PERSISTANCE_STORE_SUCCESS = "TEST_PERSISTANCE_STORE_SUCCESS";
        public const string TEST_PERSISTANCE_STORE_FAILURE = "TEST_PERSISTANCE_STORE_FAILURE";
        public const string CREATE_PERSISTANCE_STORE_SUCCESS = "CREATE_PERSISTANCE_STORE_SUCCESS";
        public const string CREATE_PERSISTANCE_STORE_FAILURE = "CREATE_PERSISTANCE_STORE_FAILURE";
        public const string REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS = "REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS";
        public const string REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE = "REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE";
        /// <summary>
        /// From here through UPDATE_SECURITY_CONFIG, each pair lists FAILURE before SUCCESS. Member
        /// order carries no meaning for const fields, so this changes nothing.
        /// </summary>
        public const string VALIDATE_INDEX_PATH_FAILURE = "VALIDATE_INDEX_PATH_FAILURE";
        public const string VALIDATE_INDEX_PATH_SUCCESS = "VALIDATE_INDEX_PATH_SUCCESS";
        /// <summary>
        /// REGISTER_NCACHE is a prefix of the _EXT and _EVAL codes that follow.
        /// StartsWith("REGISTER_NCACHE") matches all three pairs, while == tells them apart.
        /// </summary>
        public const string REGISTER_NCACHE_FAILURE = "REGISTER_NCACHE_FAILURE";
        public const string REGISTER_NCACHE_SUCCESS = "REGISTER_NCACHE_SUCCESS";
        public const string REGISTER_NCACHE_EXT_FAILURE = "REGISTER_NCACHE_EXT_FAILURE";
        public const string REGISTER_NCACHE_EXT_SUCCESS = "REGISTER_NCACHE_EXT_SUCCESS";
        public const string REGISTER_NCACHE_EVAL_FAILURE = "REGISTER_NCACHE_EVAL_FAILURE";
        public const string REGISTER_NCACHE_EVAL_SUCCESS = "REGISTER_NCACHE_EVAL_SUCCESS";
        public const string UPDATE_SECURITY_CONFIG_FAILURE = "UPDATE_SECURITY_CONFIG_FAILURE";
        public const string UPDATE_SECURITY_CONFIG_SUCCESS = "UPDATE_SECURITY_CONFIG_SUCCESS";
        /// <summary>
        /// TAKE_CACHE_DUMP and TAKE_DUMP below are distinct pairs. Neither string is a prefix of
        /// the other, so prefix and equality tests both keep them separate.
        /// </summary>
        public const string TAKE_CACHE_DUMP_SUCCESS = "TAKE_CACHE_DUMP_SUCCESS";
        public const string TAKE_CACHE_DUMP_FAILURE = "TAKE_CACHE_DUMP_FAILURE";
        public const string TAKE_DUMP_SUCCESS = "TAKE_DUMP_SUCCESS";
        public const string TAKE_DUMP_FAILURE = "TAKE_DUMP_FAILURE";
        /// <summary>
        /// GET_KEK, GET_CEK and DECRYPT have only failure codes here. Any success for them has no
        /// named code in this class.
        /// </summary>
        public const string GET_KEK_FAILURE = "GET_KEK_FAILURE";
        public const string GET_CEK_FAILURE = "GET_CEK_FAILURE";
        public const string DECRYPT_FAILURE = "DECRYPT_FAILURE";
        /// <summary>
        /// The only code with a success value and no matching _FAILURE constant. It still ends with
        /// SUCCESS, so the suffix test classifies it as a success.
        /// </summary>
        public const string GET_PROVIDER_SUCCESS = "GET_PROVIDER_SUCCESS";
    }
}
