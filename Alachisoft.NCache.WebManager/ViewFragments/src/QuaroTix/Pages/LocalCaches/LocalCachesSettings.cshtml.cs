using System;
using System.Threading;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Exceptions;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace QuaroTix.Pages.LocalCaches
{
    /// <summary>
    /// The model of the local cache settings view (<c>/LocalCaches/settings/{id}</c>, id being the cache's
    /// name): the cache's settings as its configuration on the bound node holds them, and the size and
    /// clean-up interval posted back applied to the cache there. Of the view's fields, the port range,
    /// idle timeout, eviction ratio and ETag settings have no place in a local cache's configuration and
    /// stay empty.
    /// </summary>
    public class LocalCachesSettings : PageModel
    {
        private readonly ILogger _logger;

        public LocalCachesSettings(ILogger<LocalCachesSettings> logger)
        {
            _logger = logger;
        }

        public string ErrorMsg { get; private set; }
        public string SuccessMsg { get; private set; }
        public string CacheName { get; private set; }
        public int CleanupInterval { get; private set; }
        public string PortFrom { get; private set; }
        public string PortTo { get; private set; }
        public string IdleTimeout { get; private set; }
        public string EvictionRatio { get; private set; }
        public string ETagCacheSize { get; private set; }
        public string ETagIdleTimeout { get; private set; }

        public void OnGet(string id)
        {
            try
            {
                Load(id);
            }
            catch (Exception e)
            {
                ErrorMsg = (e.InnerException ?? e).Message;
            }
        }

        public void OnPostSaveSettings(string id, long cacheSize, int invalidCleanupInterval)
        {
            try
            {
                LocalCacheManager manager = Load(id);
                manager.CacheSettings.CacheSettings.Storage.Size = cacheSize;
                manager.CacheSettings.CacheSettings.Cleanup.Interval = invalidCleanupInterval;
                byte[] security;
                SecurityModel securityModel = HttpContext.Session.TryGetValue("GetSecurityModel", out security) ? (SecurityModel)Helper.DeSerialize(security) : null;
                manager.ApplyConfigurationAsync(securityModel, CancellationToken.None, true).Wait();
                Load(id);
                SuccessMsg = "Settings of cache '" + CacheName + "' are saved.";
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Could not save the settings of cache {0}", id);
                ErrorMsg = (e.InnerException ?? e).Message;
            }
        }

        private LocalCacheManager Load(string id)
        {
            string serverIP = Helper.GetBindedIPAddress();
            CacheServerConfig config = NodeManager.Instance.CreateOrGet(serverIP).GetCacheAsync(id, CancellationToken.None).Result;
            if (config == null)
                throw new CacheNotFoundException(id);
            CacheName = config.Name;
            CleanupInterval = config.CacheSettings.Cleanup.Interval;
            return new LocalCacheManager(serverIP, config, NodeManager.Instance, UICommunicator.Instance, _logger);
        }
    }
}
