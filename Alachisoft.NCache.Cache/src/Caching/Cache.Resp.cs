using Alachisoft.NCache.Security;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// The provider that checks this cache's users when security is on for it; null while none
        /// is set up, so a login cannot be checked yet.
        /// </summary>
        public ICacheSecurityProvider CacheSecurityProvider { get; set; }
    }
}
