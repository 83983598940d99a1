/*
 * Reads operation texts from resources embedded in this assembly. Every property goes through the
 * ResourceManager property, which creates one ResourceManager on first use and returns that same
 * instance afterwards. Each getter asks that instance for the string whose key is written inside
 * it, passing resourceCulture as the culture. Nothing is cached in this class, so each property
 * read is a fresh lookup, and a key with no entry in the resources gives null rather than an
 * exception.
 */
namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Names of the operations the managers report. Each text is the operation's notification code
    /// without its _SUCCESS/_FAILURE ending: AsyncOperation looks its message up by Name + "_SUCCESS"
    /// or Name + "_FAILURE" (see NotificationMessages).
    /// </summary>
    internal class LocalizedText
    {
        /// <summary>
        /// Null until the ResourceManager getter first runs; after that the getter returns this
        /// same object.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        /// <summary>
        /// Passed to every GetString call; while it is null, the lookup uses the reading thread's
        /// CurrentUICulture. A culture with no satellite resources falls back through its parent
        /// cultures to the neutral resources in this assembly.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// Internal, so code elsewhere in this assembly can call GetString on it for keys that have
        /// no property here, under the same culture rule.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The base name has to equal the namespace-qualified name of the embedded resource
                // set, without a .resources ending. If no set by that name exists, the first
                // GetString throws MissingManifestResourceException instead of returning null.
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("Alachisoft.NCache.PremiseProvider.LocalizedText", typeof(LocalizedText).Assembly);
                // Later reads reuse this instance, and it keeps the resource sets it has already
                // loaded, so repeated property reads don't load the resources again.
                return resourceMan;
            }
        }

        /// <summary>
        /// The key string inside each getter, not the property name, must match a resource entry.
        /// Renaming a property alone leaves its lookup unchanged, but editing a key without editing
        /// the resources makes that getter return null.
        /// </summary>
        internal static string Add_Bridge_Cache { get { return ResourceManager.GetString("Add_Bridge_Cache", resourceCulture); } }
        internal static string Add_Node_In_Bridge_Action { get { return ResourceManager.GetString("Add_Node_In_Bridge_Action", resourceCulture); } }
        internal static string Add_Node_In_ClusterCache_Action { get { return ResourceManager.GetString("Add_Node_In_ClusterCache_Action", resourceCulture); } }
        internal static string Apply_bridge_config_action { get { return ResourceManager.GetString("Apply_bridge_config_action", resourceCulture); } }
        internal static string Apply_cluster_cache_config_action { get { return ResourceManager.GetString("Apply_cluster_cache_config_action", resourceCulture); } }
        internal static string Apply_config_on_client_node { get { return ResourceManager.GetString("Apply_config_on_client_node", resourceCulture); } }
        /// <summary>
        /// The key is looked up exactly as written, spelling included, so correcting it here only
        /// works if the resource entry is renamed too.
        /// </summary>
        internal static string Apply_hot_cluter_cache_config_action { get { return ResourceManager.GetString("Apply_hot_cluter_cache_config_action", resourceCulture); } }
        internal static string Apply_hot_local_cache_config_action { get { return ResourceManager.GetString("Apply_hot_local_cache_config_action", resourceCulture); } }
        internal static string Apply_local_cache_config_action { get { return ResourceManager.GetString("Apply_local_cache_config_action", resourceCulture); } }
        internal static string Apply_tls_configuration { get { return ResourceManager.GetString("Apply_tls_configuration", resourceCulture); } }
        internal static string Change_Bridge_Cache_Role { get { return ResourceManager.GetString("Change_Bridge_Cache_Role", resourceCulture); } }
        internal static string Clear_cache { get { return ResourceManager.GetString("Clear_cache", resourceCulture); } }
        /// <summary>
        /// Create_Persistance_store and Remove_Persistence_Store_Owner_Info spell the word
        /// differently; each key must keep the spelling its own resource entry uses.
        /// </summary>
        internal static string Create_Persistance_store { get { return ResourceManager.GetString("Create_Persistance_store", resourceCulture); } }
        internal static string Create_bridge_action { get { return ResourceManager.GetString("Create_bridge_action", resourceCulture); } }
        internal static string Create_cluster_cache_action { get { return ResourceManager.GetString("Create_cluster_cache_action", resourceCulture); } }
        internal static string Create_local_cache_action { get { return ResourceManager.GetString("Create_local_cache_action", resourceCulture); } }
        internal static string Deploy_provider_action { get { return ResourceManager.GetString("Deploy_provider_action", resourceCulture); } }
        internal static string Disable_Client_Cache { get { return ResourceManager.GetString("Disable_Client_Cache", resourceCulture); } }
        internal static string Enable_Client_Cache { get { return ResourceManager.GetString("Enable_Client_Cache", resourceCulture); } }
        internal static string Exit_maintenance_mode { get { return ResourceManager.GetString("Exit_maintenance_mode", resourceCulture); } }
        /// <summary>
        /// IgnoreCase is left at its default of false, so Get_CEK and Get_KEK must match the
        /// capitals of their resource entries exactly.
        /// </summary>
        internal static string Get_CEK { get { return ResourceManager.GetString("Get_CEK", resourceCulture); } }
        internal static string Get_KEK { get { return ResourceManager.GetString("Get_KEK", resourceCulture); } }
        internal static string Get_provider_action { get { return ResourceManager.GetString("Get_provider_action", resourceCulture); } }
        internal static string Make_Active_Server_Node { get { return ResourceManager.GetString("Make_Active_Server_Node", resourceCulture); } }
        /// <summary>
        /// Lookups match whole names, so Register_NCache never returns the text of
        /// Register_NCacheEval or Register_NCacheExt even though its key is a prefix of theirs.
        /// </summary>
        internal static string Register_NCache { get { return ResourceManager.GetString("Register_NCache", resourceCulture); } }
        internal static string Register_NCacheEval { get { return ResourceManager.GetString("Register_NCacheEval", resourceCulture); } }
        internal static string Register_NCacheExt { get { return ResourceManager.GetString("Register_NCacheExt", resourceCulture); } }
        internal static string Remove_Bridge_Cache { get { return ResourceManager.GetString("Remove_Bridge_Cache", resourceCulture); } }
        internal static string Remove_Cache_From_Bridge_Force { get { return ResourceManager.GetString("Remove_Cache_From_Bridge_Force", resourceCulture); } }
        internal static string Remove_Client_Cache { get { return ResourceManager.GetString("Remove_Client_Cache", resourceCulture); } }
        internal static string Remove_Node_From_ClusterCache_Action { get { return ResourceManager.GetString("Remove_Node_From_ClusterCache_Action", resourceCulture); } }
        internal static string Remove_Persistence_Store_Owner_Info { get { return ResourceManager.GetString("Remove_Persistence_Store_Owner_Info", resourceCulture); } }
        internal static string Remove_bridge_action { get { return ResourceManager.GetString("Remove_bridge_action", resourceCulture); } }
        internal static string Remove_bridge_node { get { return ResourceManager.GetString("Remove_bridge_node", resourceCulture); } }
        internal static string Remove_cluster_cache_action { get { return ResourceManager.GetString("Remove_cluster_cache_action", resourceCulture); } }
        internal static string Remove_local_cache_action { get { return ResourceManager.GetString("Remove_local_cache_action", resourceCulture); } }
        internal static string Restart_Server_node_in_Cluster_Cache { get { return ResourceManager.GetString("Restart_Server_node_in_Cluster_Cache", resourceCulture); } }
        internal static string Restart_bridge_action { get { return ResourceManager.GetString("Restart_bridge_action", resourceCulture); } }
        internal static string Restart_cluster_cache_action { get { return ResourceManager.GetString("Restart_cluster_cache_action", resourceCulture); } }
        internal static string Restart_local_cache_action { get { return ResourceManager.GetString("Restart_local_cache_action", resourceCulture); } }
        /// <summary>
        /// Save_node_perfmon_log and Save_perfmon_log are separate entries, and either can be
        /// missing while the other resolves.
        /// </summary>
        internal static string Save_node_perfmon_log { get { return ResourceManager.GetString("Save_node_perfmon_log", resourceCulture); } }
        internal static string Save_perfmon_log { get { return ResourceManager.GetString("Save_perfmon_log", resourceCulture); } }
        internal static string Start_Bridge_Cache_State_Transfer { get { return ResourceManager.GetString("Start_Bridge_Cache_State_Transfer", resourceCulture); } }
        internal static string Start_Bridge_Node_Action { get { return ResourceManager.GetString("Start_Bridge_Node_Action", resourceCulture); } }
        internal static string Start_Server_node_in_Cluster_Cache { get { return ResourceManager.GetString("Start_Server_node_in_Cluster_Cache", resourceCulture); } }
        internal static string Start_Test_Stress { get { return ResourceManager.GetString("Start_Test_Stress", resourceCulture); } }
        internal static string Start_bridge_action { get { return ResourceManager.GetString("Start_bridge_action", resourceCulture); } }
        internal static string Start_cluster_cache_action { get { return ResourceManager.GetString("Start_cluster_cache_action", resourceCulture); } }
        internal static string Start_local_cache_action { get { return ResourceManager.GetString("Start_local_cache_action", resourceCulture); } }
        internal static string Stop_Bridge_Node_Action { get { return ResourceManager.GetString("Stop_Bridge_Node_Action", resourceCulture); } }
        /// <summary>
        /// The three Stop_Server_node keys here are distinct entries; a caller picks the text by
        /// choosing the property, and no fallback links one key to another.
        /// </summary>
        internal static string Stop_Server_node_for_maintenance { get { return ResourceManager.GetString("Stop_Server_node_for_maintenance", resourceCulture); } }
        internal static string Stop_Server_node_gracefully_in_Cluster_Cache { get { return ResourceManager.GetString("Stop_Server_node_gracefully_in_Cluster_Cache", resourceCulture); } }
        internal static string Stop_Server_node_in_Cluster_Cache { get { return ResourceManager.GetString("Stop_Server_node_in_Cluster_Cache", resourceCulture); } }
        internal static string Stop_bridge_action { get { return ResourceManager.GetString("Stop_bridge_action", resourceCulture); } }
        internal static string Stop_cluster_cache_action { get { return ResourceManager.GetString("Stop_cluster_cache_action", resourceCulture); } }
        internal static string Stop_local_cache_action { get { return ResourceManager.GetString("Stop_local_cache_action", resourceCulture); } }
        internal static string Take_Cache_Dump_From_Server { get { return ResourceManager.GetString("Take_Cache_Dump_From_Server", resourceCulture); } }
        internal static string Take_Dump_From_Server { get { return ResourceManager.GetString("Take_Dump_From_Server", resourceCulture); } }
        internal static string Test_Persistance_store { get { return ResourceManager.GetString("Test_Persistance_store", resourceCulture); } }
        internal static string Update_Security_Config { get { return ResourceManager.GetString("Update_Security_Config", resourceCulture); } }
        /// <summary>
        /// Like every getter above, this can return null when its entry is missing. Concatenation
        /// treats that null as empty, but calling a member such as Length on it throws
        /// NullReferenceException.
        /// </summary>
        internal static string Validate_Index_Path { get { return ResourceManager.GetString("Validate_Index_Path", resourceCulture); } }
    }
}
