using Alachisoft.NCache.Management;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>The cache server of this process, set by the service when it starts; null before.</summary>
    public static class CacheProvider
    {
        private static volatile CacheServer s_provider;

        public static CacheServer Provider
        {
            get { return s_provider; }
            set { s_provider = value; }
        }
    }
}
