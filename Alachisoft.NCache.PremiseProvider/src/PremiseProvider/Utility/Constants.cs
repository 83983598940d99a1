/*
 * Collects the string keys and texts shared across the provider: lookup keys for cluster, bridge,
 * cache, type-tree and provider data, a user-facing maintenance message, and four log-folder paths
 * built from the install directory. Most members are compile-time constants. A few are plain
 * static strings, and the four paths are static readonly values set by their initializers and, on
 * Linux, replaced in the static constructor.
 */
using Alachisoft.NCache.Common;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class Constants
    {
        //ClusterDetails
        //PropagationDetails
        public const string BridgesToAdd = "SelectedBridges";
        /// <summary>
        /// Several constants below have values that differ from their names. Callers must use the
        /// constant, not a guess from its name.
        /// </summary>
        public const string BridgesOnNode = "BridgesOnNode";
        public const string MaxClusterPort = "MaxClusterPort";
        public const string MaxBridgePort = "MaxBridgePort";

        public const string Servers = "Servers";
        public const string ServerIP = "ServerIP";
        public const string BridgeNodesIP = "BridgeNodesIP";

        public const string ClientLicense = "NC-CNT";
        public const string ProfClientLicense = "NC-PCNT";
        public const string ExistingClusteredCaches = "ExistingClusteredCaches";
        public const string ExistingBridges = "ExistingBridges";
        /// <summary>
        /// Value is "SelectedClusteredCaches", matching the "Selected" prefix used for the other
        /// to-add keys.
        /// </summary>
        public const string ClusteredCachesToAdd = "SelectedClusteredCaches";
        public const string LocalCachesToAdd = "SelectedLocalCaches";
        public const string SessionCacheManager = "SessionCacheManager";
        public const string SessionBridgeManager = "SessionBridgeManager";

        //ReplicatedCacheForm
        public const string ExistingLocalCaches = "ExistingLocalCaches";


        //ClusterCacheForm
        public const string Topology = "topology";
        /// <summary>
        /// These keys are camelCase or lowercase, unlike the PascalCase keys above, so they must be
        /// matched exactly as written.
        /// </summary>
        public const string EnableEviction = "enableEviction";
        public const string EvictionRatioFullDataCache = "fullcacheevictionPercentage";
        public const string AutoStart = "autostart";
        public const string DefaultPriority = "defaultPriority";
        public const string EvictionRatio = "evictionPercentage";

        /// <summary>
        /// Keys for type information shown in full and compact display forms.
        /// </summary>
        public const string TypeInfo = "typeInfo";
        public const string DisplayType = "DisplayType";
        public const string CompactDisplayType = "CompactDisplayType";

        // Indexes Tree for query
        public const string QueryIndexTreeJsonData = "TreeJsonData";
        public const string CompactTypeJsonData = "CompactTypeJsonData";
        public const string ReRouteFromQueryIndexes = "ReRouteFromQueryIndexes";
        public const string ReRouteFromCompactType = "ReRouteFromCompactType";
        public const string TreeNodeTextField = "TreeNodeTextField";
        public const string CacheQueryIndexTreeState = "CacheQueryIndexTreeState";
        public const string CompactTypeTreeState = "CompactTypeTreeState";
        
        /// <summary>
        /// Keys under which provider lists, loader and resolver parameters, email recipients and
        /// security details are stored.
        /// </summary>
        public const string ReadThruProviders = "ReadThruProviders";
        public const string WriteThruProviders = "WriteThruProviders";
        public const string CacheLoaderParams = "CacheLoaderParams";
        public const string DistributionHints = "DistributionHints";
        public const string EmailRecipients = "EmailRecipients";
        public const string EmailRecipientsCC = "EmailRecipientsCC";
        public const string ConflictResolverParams = "ConflictResolverParams";
        public const string CustomDependencyProviders = "CustomDependencyProviders";
        public const string UserName = "UserName";
        public const string SecurityEnabled = "SecurityEnabled";
        public const string CacheLoaderName = "CacheLoaderName";
        public const string GetSecurityModel = "GetSecurityModel";
        public const string AssemblyName = "AssemblyName";

        public const string ReRouteFromAddTCompactType = "ReRouteFromAddTCompactType";
        public const string CompactTypeADDTJsonData = "CompactTypeADDTJsonData";

        public const string CompactSerializableClass = "CompactSerializableClass";
        public const string EditAttributesTableValues = "EditAttributesTableValues";
        /// <summary>
        /// The key text is "PorttableType", spelled with a double t, so lookups must use this
        /// constant rather than retyping it.
        /// </summary>
        public const string SharedDataTypes = "PorttableType";
        /// <summary>
        /// The value "PortableClassObject" is the same as the struct name used for portable
        /// classes.
        /// </summary>
        public const string DotNetType = "PortableClassObject";
        public const string PortableClassesWithFields = "PortableClassesWithFields";
        public const string SelectedPortableClassesWithFields = "SelectedPortableClassesWithFields";
        public const string JavaTypes = "PortableClassObjectJava";
        /// <summary>
        /// `JavaType`, `JsonType`, `RedirectRequest` and `ClusterUnderMaintenance` are static, not
        /// const. They are writable fields and not compile-time constants, so they cannot appear in
        /// switch labels or attribute arguments.
        /// </summary>
        public static string JavaType = "JavaType";
        public const string JsonTypes = "PortableClassObjectJson";
        public static string JsonType = "JsonType";

        public static string RedirectRequest       = "RedirectRequest";
        /// <summary>
        /// Shown to users when start or stop is requested while the cluster is in maintenance.
        /// </summary>
        public static string ClusterUnderMaintenance = "While cluster is in maintenance, no other nodes can be started or stopped. You can perform these operations once cluster is out of maintenance.";

        // Logs path

        public readonly static string PERFMON_DUMP_PATH = AppUtil.InstallDir.Replace(@"\", @"\\\") + @"log-files\\PerfmonLogs";
        /// <summary>
        /// The escaped path above replaces each backslash of `InstallDir` with the three-character
        /// verbatim sequence and appends a doubled-separator folder. The placeholder keeps the path
        /// as-is. For example, `InstallDir` `C:\NC\` gives `C:\\\NC\\\log-files\\PerfmonLogs` and
        /// `C:\NC\log-files\PerfmonLogs`.
        /// </summary>
        public readonly static string PERFMON_DUMP_PATH_PLACEHOLDER = AppUtil.InstallDir + @"log-files\PerfmonLogs";
        /// <summary>
        /// Built the same way as the Perfmon pair, for the APILogs folder.
        /// </summary>
        public readonly static string APILOGS_DUMP_PATH = AppUtil.InstallDir.Replace(@"\", @"\\\") + @"log-files\\APILogs";
        public readonly static string APILOGS_DUMP_PATH_PLACEHOLDER = AppUtil.InstallDir + @"log-files\APILogs";

        /// <summary>
        /// Static field initializers run before this body, so on Linux these assignments replace
        /// the Windows-style values. Readonly static fields may only be assigned here or in their
        /// initializers.
        /// </summary>
        static Constants()
        {
            // On Linux no escaping is applied, so each escaped path equals its placeholder, for
            // example `InstallDir` + "/log-files/APILogs".
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                PERFMON_DUMP_PATH = AppUtil.InstallDir + @"/log-files/PerfmonLogs";
                PERFMON_DUMP_PATH_PLACEHOLDER = AppUtil.InstallDir + @"/log-files/PerfmonLogs";
                APILOGS_DUMP_PATH = AppUtil.InstallDir + @"/log-files/APILogs";
                APILOGS_DUMP_PATH_PLACEHOLDER = AppUtil.InstallDir + @"/log-files/APILogs";
            }
        }

}
}
