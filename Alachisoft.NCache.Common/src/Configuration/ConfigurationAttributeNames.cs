/*
 * Constant names for configuration elements and attributes covering store settings, persistence
 * providers and their parameters, persistence operation timing, and cluster split-brain recovery.
 * These are const strings, so their values are compiled into every caller. Changing one means
 * rebuilding callers, and the new value must still match the names in existing configuration
 * files.
 */
namespace Alachisoft.NCache.Common.Configuration
{
    public class ConfigurationAttributeNames
    {

        public const string STORE_TYPE = "store-type";
        public const string DATA_PERSISTENCE = "data-persistence";
        public const string STORE_NAME = "store-name";
        public const string PROVIDER_SETTINGS = "provider-settings";

        public const string PERSISTENCE_PROVIDER_TYPE = "provider-type";        
        
        public const string PERSISTENCE_FILE_SYSTEM_PROVIDER = "file-system-provider";
        public const string PERSISTENCE_MSSQL_PROVIDER = "mssql-provider";
        public const string PERSISTENCE_PROVIDER_CONNECTION_STRING = "connection-string";

        public const string PERSISTENCE_CUSTOM_PROVIDER = "custom-provider";
        public const string PERSISTENCE_PROVIDER = "persistence-provider";
        public const string PARAMETERS = "parameters";
        public const string ASSEMBLYNAME = "assembly-name";
        public const string CLASSNAME = "class-name";
        public const string FULLNAME = "full-name";

        /// <summary>
        /// Section name for persistence operation settings, followed by its interval, retry count
        /// and longer failover interval names.
        /// </summary>
        public const string PERSISTENCE_OPERATION_SETTINGS = "operation-setting";
        public const string PERSISTENCE_OPERATION_BATCH_INTERVAL = "persistence-interval";
        public const string PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES = "persistence-retries";
        public const string PERSISTENCE_OPERATION_FAILOVER_INTERVAL = "persistence-interval-longer"; 



        /// <summary>
        /// Section name for split-brain recovery, followed by its enable flag and detection
        /// interval names.
        /// </summary>
        public const string CLUSTER_SPLIT_DECTETION = "split-brain-recovery";
        public const string CLUSTER_SPLIT_ENABLE = "enable";
        public const string CLUSTER_SPLIT_INTERVAL = "detection-interval";
    }
}
