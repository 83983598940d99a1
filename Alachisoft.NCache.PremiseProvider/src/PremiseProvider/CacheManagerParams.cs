/*
 * Bundles a cache server configuration with the logger to use alongside it.
 */
using Alachisoft.NCache.Config.NewDom;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.PremiseProvider
{
    public class CacheManagerParams
    {
        public CacheServerConfig CacheConfig { get; set; }

         public ILogger Logger { get; set;}
        
    }
}
