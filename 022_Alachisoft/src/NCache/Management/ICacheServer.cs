using System;
using System.Collections;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// What the tools ask of a node's cache service over its management port. A call that fails
    /// on the node comes back as the exception it failed with when it is one of the runtime's
    /// (ManagementException, ...), otherwise as a ManagementException.
    /// </summary>
    public interface ICacheServer : IDisposable
    {
        /// <summary>The names of the caches running on the node.</summary>
        ArrayList GetRunningCaches(string userId, string password);

        /// <summary>Every cache the node has registered, by name, with its configuration.</summary>
        Hashtable GetCacheProps(byte[] userId, byte[] password);

        /// <summary>The cache's registered configuration; null when the node has none.</summary>
        CacheServerConfig GetCacheConfiguration(string cacheId);

        /// <summary>The cache's registered configuration as <c>config.ncconf</c> holds it; null when the node has none.</summary>
        Config.NewDom.CacheServerConfig GetNewConfiguration(string cacheId);

        bool IsCacheRegistered(string cacheId);

        bool IsRunning(string cacheId);

        /// <summary>Starts the registered cache on the node; a running one is left as it is.</summary>
        void StartCache(string cacheId, string serverName, byte[] userId, byte[] password, PostActionContext postActionContext);

        /// <summary>Stops the cache on the node. A local cache stops at once, whatever the two flags say.</summary>
        void StopCache(string cacheId, byte[] userId, byte[] password, bool isGracefulShutdown, bool isNodeSpecific, PostActionContext postActionContext = null);

        /// <summary>
        /// Writes the cache's configuration to the node's <c>config.ncconf</c>; false when the
        /// cache is registered there and overwrite is false. With hotApply, a running cache is
        /// restarted with the new configuration.
        /// </summary>
        bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId = "", bool overwrite = true, byte[] userId = null, byte[] password = null, bool hotApply = false);

        /// <summary>The bytes of a file of the node's configuration folder; null when there is none.</summary>
        byte[] GetConfigurationFileContent(string fileName);

        /// <summary>Writes a file of the node's configuration folder.</summary>
        void SaveConfigurationFileContent(string fileName, byte[] content);

        /// <summary>The address the node binds its cluster and management channels to.</summary>
        string GetBindIP();
    }
}
