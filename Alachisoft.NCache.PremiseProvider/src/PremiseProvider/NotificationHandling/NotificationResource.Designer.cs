namespace Alachisoft.NCache.PremiseProvider.NotificationHandling {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class NotificationResource {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal NotificationResource() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Alachisoft.NCache.PremiseProvider.NotificationHandling.NotificationResource", typeof(NotificationResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string ADD_BRIDGE_CACHE_FAILURE {get {return ResourceManager.GetString("ADD_BRIDGE_CACHE_FAILURE", resourceCulture);}}
        internal static string ADD_BRIDGE_CACHE_SUCCESS {get {return ResourceManager.GetString("ADD_BRIDGE_CACHE_SUCCESS", resourceCulture);}}
        internal static string ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE {get {return ResourceManager.GetString("ADD_CLIENTNODE_IN_CLUSTERCACHE_FAILURE", resourceCulture);}}
        internal static string ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS {get {return ResourceManager.GetString("ADD_CLIENTNODE_IN_CLUSTERCACHE_SUCCESS", resourceCulture);}}
        internal static string ADD_NODE_IN_BRIDGE_FAILURE {get {return ResourceManager.GetString("ADD_NODE_IN_BRIDGE_FAILURE", resourceCulture);}}
        internal static string ADD_NODE_IN_BRIDGE_SUCCESS {get {return ResourceManager.GetString("ADD_NODE_IN_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string ADD_NODE_IN_CLUSTERCACHE_FAILURE {get {return ResourceManager.GetString("ADD_NODE_IN_CLUSTERCACHE_FAILURE", resourceCulture);}}
        internal static string ADD_NODE_IN_CLUSTERCACHE_SUCCESS {get {return ResourceManager.GetString("ADD_NODE_IN_CLUSTERCACHE_SUCCESS", resourceCulture);}}
        internal static string APPLY_CONFIG_ON_CLIENTNODE_FAILURE {get {return ResourceManager.GetString("APPLY_CONFIG_ON_CLIENTNODE_FAILURE", resourceCulture);}}
        internal static string APPLY_CONFIG_ON_CLIENTNODE_SUCCESS {get {return ResourceManager.GetString("APPLY_CONFIG_ON_CLIENTNODE_SUCCESS", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_BRIDGE_FAILURE {get {return ResourceManager.GetString("APPLY_CONFIGURATION_BRIDGE_FAILURE", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_BRIDGE_SUCCESS {get {return ResourceManager.GetString("APPLY_CONFIGURATION_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_CLUSTER_FAILURE {get {return ResourceManager.GetString("APPLY_CONFIGURATION_CLUSTER_FAILURE", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_CLUSTER_SUCCESS {get {return ResourceManager.GetString("APPLY_CONFIGURATION_CLUSTER_SUCCESS", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_LOCAL_FAILURE {get {return ResourceManager.GetString("APPLY_CONFIGURATION_LOCAL_FAILURE", resourceCulture);}}
        internal static string APPLY_CONFIGURATION_LOCAL_SUCCESS {get {return ResourceManager.GetString("APPLY_CONFIGURATION_LOCAL_SUCCESS", resourceCulture);}}
        internal static string APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE {get {return ResourceManager.GetString("APPLY_HOTCONFIGURATIONS_CLUSTER_FAILURE", resourceCulture);}}
        internal static string APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS {get {return ResourceManager.GetString("APPLY_HOTCONFIGURATIONS_CLUSTER_SUCCESS", resourceCulture);}}
        internal static string APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE {get {return ResourceManager.GetString("APPLY_HOTCONFIGURATIONS_LOCAL_FAILURE", resourceCulture);}}
        internal static string APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS {get {return ResourceManager.GetString("APPLY_HOTCONFIGURATIONS_LOCAL_SUCCESS", resourceCulture);}}
        internal static string Cannot_Remove_Cache {get {return ResourceManager.GetString("Cannot_Remove_Cache", resourceCulture);}}
        internal static string CHANGE_BRIDGE_CACHE_ROLE_FAILURE {get {return ResourceManager.GetString("CHANGE_BRIDGE_CACHE_ROLE_FAILURE", resourceCulture);}}
        internal static string CHANGE_BRIDGE_CACHE_ROLE_SUCCESS {get {return ResourceManager.GetString("CHANGE_BRIDGE_CACHE_ROLE_SUCCESS", resourceCulture);}}
        internal static string CLEAR_CACHE_FAILURE {get {return ResourceManager.GetString("CLEAR_CACHE_FAILURE", resourceCulture);}}
        internal static string CLEAR_CACHE_SUCCESS {get {return ResourceManager.GetString("CLEAR_CACHE_SUCCESS", resourceCulture);}}
        internal static string CREATE_BRIDGE_FAILURE {get {return ResourceManager.GetString("CREATE_BRIDGE_FAILURE", resourceCulture);}}
        internal static string CREATE_BRIDGE_SUCCESS {get {return ResourceManager.GetString("CREATE_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string CREATE_CLUSTER_CACHE_FAILURE {get {return ResourceManager.GetString("CREATE_CLUSTER_CACHE_FAILURE", resourceCulture);}}
        internal static string CREATE_CLUSTER_CACHE_SUCCESS {get {return ResourceManager.GetString("CREATE_CLUSTER_CACHE_SUCCESS", resourceCulture);}}
        internal static string CREATE_LOCAL_CACHE_FAILURE {get {return ResourceManager.GetString("CREATE_LOCAL_CACHE_FAILURE", resourceCulture);}}
        internal static string CREATE_LOCAL_CACHE_SUCCESS {get {return ResourceManager.GetString("CREATE_LOCAL_CACHE_SUCCESS", resourceCulture);}}
        internal static string CREATE_PERSISTANCE_STORE_FAILURE {get {return ResourceManager.GetString("CREATE_PERSISTANCE_STORE_FAILURE", resourceCulture);}}
        internal static string CREATE_PERSISTANCE_STORE_SUCCESS {get {return ResourceManager.GetString("CREATE_PERSISTANCE_STORE_SUCCESS", resourceCulture);}}
        internal static string DECRYPT {get {return ResourceManager.GetString("DECRYPT", resourceCulture);}}
        internal static string DEPLOY_PROVIDER_FAILURE {get {return ResourceManager.GetString("DEPLOY_PROVIDER_FAILURE", resourceCulture);}}
        internal static string DEPLOY_PROVIDER_SUCCESS {get {return ResourceManager.GetString("DEPLOY_PROVIDER_SUCCESS", resourceCulture);}}
        internal static string EXIT_MAINTENANCE_MODE_FAILURE {get {return ResourceManager.GetString("EXIT_MAINTENANCE_MODE_FAILURE", resourceCulture);}}
        internal static string EXIT_MAINTENANCE_MODE_SUCCESS {get {return ResourceManager.GetString("EXIT_MAINTENANCE_MODE_SUCCESS", resourceCulture);}}
        internal static string GET_CEK_FAILURE {get {return ResourceManager.GetString("GET_CEK_FAILURE", resourceCulture);}}
        internal static string GET_KEK_FAILURE {get {return ResourceManager.GetString("GET_KEK_FAILURE", resourceCulture);}}
        internal static string GET_PROVIDER_SUCCESS {get {return ResourceManager.GetString("GET_PROVIDER_SUCCESS", resourceCulture);}}
        internal static string LEAVE_BRIDGE_CACHE_FAILURE {get {return ResourceManager.GetString("LEAVE_BRIDGE_CACHE_FAILURE", resourceCulture);}}
        internal static string LEAVE_BRIDGE_CACHE_SUCCESS {get {return ResourceManager.GetString("LEAVE_BRIDGE_CACHE_SUCCESS", resourceCulture);}}
        internal static string MAKE_ACTIVE_SERVER_NODE_FAILURE {get {return ResourceManager.GetString("MAKE_ACTIVE_SERVER_NODE_FAILURE", resourceCulture);}}
        internal static string MAKE_ACTIVE_SERVER_NODE_SUCCESS {get {return ResourceManager.GetString("MAKE_ACTIVE_SERVER_NODE_SUCCESS", resourceCulture);}}
        internal static string NIC_CHANGE_FAILURE {get {return ResourceManager.GetString("NIC_CHANGE_FAILURE", resourceCulture);}}
        internal static string NIC_CHANGE_SUCCESS {get {return ResourceManager.GetString("NIC_CHANGE_SUCCESS", resourceCulture);}}
        internal static string REGISTER_NCACHE_EVAL_FAILURE {get {return ResourceManager.GetString("REGISTER_NCACHE_EVAL_FAILURE", resourceCulture);}}
        internal static string REGISTER_NCACHE_EVAL_SUCCESS {get {return ResourceManager.GetString("REGISTER_NCACHE_EVAL_SUCCESS", resourceCulture);}}
        internal static string REGISTER_NCACHE_EXT_FAILURE {get {return ResourceManager.GetString("REGISTER_NCACHE_EXT_FAILURE", resourceCulture);}}
        internal static string REGISTER_NCACHE_EXT_SUCCESS {get {return ResourceManager.GetString("REGISTER_NCACHE_EXT_SUCCESS", resourceCulture);}}
        internal static string REGISTER_NCACHE_FAILURE {get {return ResourceManager.GetString("REGISTER_NCACHE_FAILURE", resourceCulture);}}
        internal static string REGISTER_NCACHE_SUCCESS {get {return ResourceManager.GetString("REGISTER_NCACHE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_BRIDGE_CACHE_FAILURE {get {return ResourceManager.GetString("REMOVE_BRIDGE_CACHE_FAILURE", resourceCulture);}}
        internal static string REMOVE_BRIDGE_CACHE_SUCCESS {get {return ResourceManager.GetString("REMOVE_BRIDGE_CACHE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_BRIDGE_FAILURE {get {return ResourceManager.GetString("REMOVE_BRIDGE_FAILURE", resourceCulture);}}
        internal static string REMOVE_BRIDGE_NODE_FAILURE {get {return ResourceManager.GetString("REMOVE_BRIDGE_NODE_FAILURE", resourceCulture);}}
        internal static string REMOVE_BRIDGE_NODE_SUCCESS {get {return ResourceManager.GetString("REMOVE_BRIDGE_NODE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_BRIDGE_SUCCESS {get {return ResourceManager.GetString("REMOVE_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_CLIENT_CACHE_FAILURE {get {return ResourceManager.GetString("REMOVE_CLIENT_CACHE_FAILURE", resourceCulture);}}
        internal static string REMOVE_CLIENT_CACHE_SUCCESS {get {return ResourceManager.GetString("REMOVE_CLIENT_CACHE_SUCCESS", resourceCulture);}}
        internal static string ENABLE_CLIENT_CACHE_SUCCESS {get {return ResourceManager.GetString("ENABLE_CLIENT_CACHE_SUCCESS", resourceCulture);}}
        internal static string ENABLE_CLIENT_CACHE_FAILURE {get {return ResourceManager.GetString("ENABLE_CLIENT_CACHE_FAILURE", resourceCulture);}}
        internal static string DISABLE_CLIENT_CACHE_SUCCESS {get {return ResourceManager.GetString("DISABLE_CLIENT_CACHE_SUCCESS", resourceCulture);}}
        internal static string DISABLE_CLIENT_CACHE_FAILURE {get {return ResourceManager.GetString("DISABLE_CLIENT_CACHE_FAILURE", resourceCulture);}}
        internal static string REMOVE_CLIENTNODE_FAILURE {get {return ResourceManager.GetString("REMOVE_CLIENTNODE_FAILURE", resourceCulture);}}
        internal static string REMOVE_CLIENTNODE_SUCCESS {get {return ResourceManager.GetString("REMOVE_CLIENTNODE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_CLUSTER_CACHE_FAILURE {get {return ResourceManager.GetString("REMOVE_CLUSTER_CACHE_FAILURE", resourceCulture);}}
        internal static string REMOVE_CLUSTER_CACHE_SUCCESS {get {return ResourceManager.GetString("REMOVE_CLUSTER_CACHE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_LOCAL_CACHE_FAILURE {get {return ResourceManager.GetString("REMOVE_LOCAL_CACHE_FAILURE", resourceCulture);}}
        internal static string REMOVE_LOCAL_CACHE_SUCCESS {get {return ResourceManager.GetString("REMOVE_LOCAL_CACHE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_NODE_FAILURE {get {return ResourceManager.GetString("REMOVE_NODE_FAILURE", resourceCulture);}}
        internal static string REMOVE_NODE_SUCCESS {get {return ResourceManager.GetString("REMOVE_NODE_SUCCESS", resourceCulture);}}
        internal static string REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE {get {return ResourceManager.GetString("REMOVE_PERSISTENCE_STORE_OWNER_INFO_FAILURE", resourceCulture);}}
        internal static string REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS {get {return ResourceManager.GetString("REMOVE_PERSISTENCE_STORE_OWNER_INFO_SUCCESS", resourceCulture);}}
        internal static string RESTART_BRIDGE_FAILURE {get {return ResourceManager.GetString("RESTART_BRIDGE_FAILURE", resourceCulture);}}
        internal static string RESTART_BRIDGE_SUCCESS {get {return ResourceManager.GetString("RESTART_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string RESTART_CLUSTER_CACHE_FAILURE {get {return ResourceManager.GetString("RESTART_CLUSTER_CACHE_FAILURE", resourceCulture);}}
        internal static string RESTART_CLUSTER_CACHE_SUCCESS {get {return ResourceManager.GetString("RESTART_CLUSTER_CACHE_SUCCESS", resourceCulture);}}
        internal static string RESTART_LOCAL_CACHE_FAILURE {get {return ResourceManager.GetString("RESTART_LOCAL_CACHE_FAILURE", resourceCulture);}}
        internal static string RESTART_LOCAL_CACHE_SUCCESS {get {return ResourceManager.GetString("RESTART_LOCAL_CACHE_SUCCESS", resourceCulture);}}
        internal static string RESTART_NODE_FAILURE {get {return ResourceManager.GetString("RESTART_NODE_FAILURE", resourceCulture);}}
        internal static string RESTART_NODE_SUCCESS {get {return ResourceManager.GetString("RESTART_NODE_SUCCESS", resourceCulture);}}
        internal static string RUNNING_CACHE_STATUS_FAILURE {get {return ResourceManager.GetString("RUNNING_CACHE_STATUS_FAILURE", resourceCulture);}}
        internal static string SAVE_NODE_PERFMON_LOG_FAILURE {get {return ResourceManager.GetString("SAVE_NODE_PERFMON_LOG_FAILURE", resourceCulture);}}
        internal static string SAVE_NODE_PERFMON_LOG_SUCCESS {get {return ResourceManager.GetString("SAVE_NODE_PERFMON_LOG_SUCCESS", resourceCulture);}}
        internal static string SAVE_PERFMON_LOG_FAILURE {get {return ResourceManager.GetString("SAVE_PERFMON_LOG_FAILURE", resourceCulture);}}
        internal static string SAVE_PERFMON_LOG_SUCCESS {get {return ResourceManager.GetString("SAVE_PERFMON_LOG_SUCCESS", resourceCulture);}}
        internal static string START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE {get {return ResourceManager.GetString("START_BRIDGE_CACHE_STATE_TRANSFER_FAILURE", resourceCulture);}}
        internal static string START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS {get {return ResourceManager.GetString("START_BRIDGE_CACHE_STATE_TRANSFER_SUCCESS", resourceCulture);}}
        internal static string START_BRIDGE_FAILURE {get {return ResourceManager.GetString("START_BRIDGE_FAILURE", resourceCulture);}}
        internal static string START_BRIDGE_NODE_FAILURE {get {return ResourceManager.GetString("START_BRIDGE_NODE_FAILURE", resourceCulture);}}
        internal static string START_BRIDGE_NODE_SUCCESS {get {return ResourceManager.GetString("START_BRIDGE_NODE_SUCCESS", resourceCulture);}}
        internal static string START_BRIDGE_SUCCESS {get {return ResourceManager.GetString("START_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string START_CLUSTER_CACHE_FAILURE {get {return ResourceManager.GetString("START_CLUSTER_CACHE_FAILURE", resourceCulture);}}
        internal static string START_CLUSTER_CACHE_SUCCESS {get {return ResourceManager.GetString("START_CLUSTER_CACHE_SUCCESS", resourceCulture);}}
        internal static string START_LOCAL_CACHE_FAILURE {get {return ResourceManager.GetString("START_LOCAL_CACHE_FAILURE", resourceCulture);}}
        internal static string START_LOCAL_CACHE_SUCCESS {get {return ResourceManager.GetString("START_LOCAL_CACHE_SUCCESS", resourceCulture);}}
        internal static string START_NODE_FAILURE {get {return ResourceManager.GetString("START_NODE_FAILURE", resourceCulture);}}
        internal static string START_NODE_SUCCESS {get {return ResourceManager.GetString("START_NODE_SUCCESS", resourceCulture);}}
        internal static string START_TEST_STRESS_FAILURE {get {return ResourceManager.GetString("START_TEST_STRESS_FAILURE", resourceCulture);}}
        internal static string START_TEST_STRESS_SUCCESS {get {return ResourceManager.GetString("START_TEST_STRESS_SUCCESS", resourceCulture);}}
        internal static string STOP_BRIDGE_FAILURE {get {return ResourceManager.GetString("STOP_BRIDGE_FAILURE", resourceCulture);}}
        internal static string STOP_BRIDGE_NODE_FAILURE {get {return ResourceManager.GetString("STOP_BRIDGE_NODE_FAILURE", resourceCulture);}}
        internal static string STOP_BRIDGE_NODE_SUCCESS {get {return ResourceManager.GetString("STOP_BRIDGE_NODE_SUCCESS", resourceCulture);}}
        internal static string STOP_BRIDGE_SUCCESS {get {return ResourceManager.GetString("STOP_BRIDGE_SUCCESS", resourceCulture);}}
        internal static string STOP_CLUSTER_CACHE_FAILURE {get {return ResourceManager.GetString("STOP_CLUSTER_CACHE_FAILURE", resourceCulture);}}
        internal static string STOP_CLUSTER_CACHE_SUCCESS {get {return ResourceManager.GetString("STOP_CLUSTER_CACHE_SUCCESS", resourceCulture);}}
        internal static string STOP_LOCAL_CACHE_FAILURE {get {return ResourceManager.GetString("STOP_LOCAL_CACHE_FAILURE", resourceCulture);}}
        internal static string STOP_LOCAL_CACHE_SUCCESS {get {return ResourceManager.GetString("STOP_LOCAL_CACHE_SUCCESS", resourceCulture);}}
        internal static string STOP_NODE_FAILURE {get {return ResourceManager.GetString("STOP_NODE_FAILURE", resourceCulture);}}
        internal static string STOP_NODE_FOR_MAINTENANCE_FAILURE {get {return ResourceManager.GetString("STOP_NODE_FOR_MAINTENANCE_FAILURE", resourceCulture);}}
        internal static string STOP_NODE_FOR_MAINTENANCE_SUCCESS {get {return ResourceManager.GetString("STOP_NODE_FOR_MAINTENANCE_SUCCESS", resourceCulture);}}
        internal static string STOP_NODE_GRACEFULLY_FAILURE {get {return ResourceManager.GetString("STOP_NODE_GRACEFULLY_FAILURE", resourceCulture);}}
        internal static string STOP_NODE_GRACEFULLY_SUCCESS {get {return ResourceManager.GetString("STOP_NODE_GRACEFULLY_SUCCESS", resourceCulture);}}
        internal static string STOP_NODE_SUCCESS {get {return ResourceManager.GetString("STOP_NODE_SUCCESS", resourceCulture);}}
        internal static string TAKE_CACHE_DUMP_FAILURE {get {return ResourceManager.GetString("TAKE_CACHE_DUMP_FAILURE", resourceCulture);}}
        internal static string TAKE_CACHE_DUMP_SUCCESS {get {return ResourceManager.GetString("TAKE_CACHE_DUMP_SUCCESS", resourceCulture);}}
        internal static string TAKE_DUMP_FAILURE {get {return ResourceManager.GetString("TAKE_DUMP_FAILURE", resourceCulture);}}
        internal static string TAKE_DUMP_SUCCESS {get {return ResourceManager.GetString("TAKE_DUMP_SUCCESS", resourceCulture);}}
        internal static string TEST_PERSISTANCE_STORE_FAILURE {get {return ResourceManager.GetString("TEST_PERSISTANCE_STORE_FAILURE", resourceCulture);}}
        internal static string TEST_PERSISTANCE_STORE_SUCCESS {get {return ResourceManager.GetString("TEST_PERSISTANCE_STORE_SUCCESS", resourceCulture);}}
        internal static string UPDATE_SECURITY_CONFIG_FAILURE {get {return ResourceManager.GetString("UPDATE_SECURITY_CONFIG_FAILURE", resourceCulture);}}
        internal static string UPDATE_SECURITY_CONFIG_SUCCESS {get {return ResourceManager.GetString("UPDATE_SECURITY_CONFIG_SUCCESS", resourceCulture);}}
        internal static string VALIDATE_INDEX_PATH_FAILURE {get {return ResourceManager.GetString("VALIDATE_INDEX_PATH_FAILURE", resourceCulture);}}
        internal static string VALIDATE_INDEX_PATH_SUCCESS {get {return ResourceManager.GetString("VALIDATE_INDEX_PATH_SUCCESS", resourceCulture);}}
        internal static string APPLY_TLS_CONFIGURATION_SUCCESS {get {return ResourceManager.GetString("APPLY_TLS_CONFIGURATION_SUCCESS", resourceCulture);}}
        internal static string APPLY_TLS_CONFIGURATION_FAILURE {get {return ResourceManager.GetString("APPLY_TLS_CONFIGURATION_FAILURE", resourceCulture);}}
    }
}
