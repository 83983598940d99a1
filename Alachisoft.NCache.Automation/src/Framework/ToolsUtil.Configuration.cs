using System;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>The file names an exported configuration gives the services' settings, by the node's OS.</summary>
    public static partial class ToolsUtil
    {
        public const string WindowsServiceConfigFileName = "Alachisoft.NCache.Service.dll.config";
        public const string LinuxServiceConfigFileName = "Alachisoft.NCache.Daemon.dll.config";

        public static string GetServiceConfigFileName(string operatingSystem)
        {
            return IsLinux(operatingSystem) ? LinuxServiceConfigFileName : WindowsServiceConfigFileName;
        }

        public static string GetBridgeServiceConfigFileName(string operatingSystem)
        {
            return IsLinux(operatingSystem) ? "Alachisoft.NCache.BridgeDaemon.dll.config" : "Alachisoft.NCache.BridgeService.dll.config";
        }

        public static string GetExecutionServiceConfigFileName(string operatingSystem)
        {
            return IsLinux(operatingSystem) ? "Alachisoft.NCache.LoaderDaemon.dll.config" : "Alachisoft.NCache.ExecutionService.dll.config";
        }

        /// <summary>Settings that name this machine's own addresses (BindToIP, BindToClusterIP, ...), which another node does not share.</summary>
        public static bool IsServerSpecificServiceSetting(string key)
        {
            return key != null && key.IndexOf(".BindTo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>What the node's post actions are told of the cache's event on this node.</summary>
        public static Common.PostActionManagement.PostActionContext CreatePostActionContext(Config.NewDom.CacheServerConfig cacheConfig, string node, Common.Enum.PostActionsEnum eventType)
        {
            return Management.Util.TlsRestartUtility.CreatePostActionContext(cacheConfig, node, eventType);
        }

        private static bool IsLinux(string operatingSystem)
        {
            return operatingSystem != null && operatingSystem.IndexOf("Linux", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
