using Alachisoft.NCache.Caching.DatasourceProviders;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The cache's backing source; null when it has none.</summary>
        public DatasourceMgr DsMgr { get; set; }
    }
}
