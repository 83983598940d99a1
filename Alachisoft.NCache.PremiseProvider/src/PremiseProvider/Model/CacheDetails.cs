using System.Collections;


namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>
    /// Cache information 
    /// </summary>
    public class CacheDetails
    {
        public string Name { get; set; }
        public string StoreType { get; set; }

        /// <summary>
        /// type of cache topology
        /// </summary>
        public string Topology { get; set; }

        public string ConfigId { get; set; }

        /// <summary>
        /// Servers and ServerInfos are untyped ArrayLists. The element type is set by whoever fills
        /// them.
        /// </summary>
        public ArrayList Servers { get; set; }

        /// <summary>
        /// server operating system platform
        /// </summary>
        public string OSPlatform { get; set; }

        public ArrayList ServerInfos { get; set; } 

        /// <summary>
        /// ClientCacheConfigId is read together with ClientCacheEnabled.
        /// </summary>
        public string ClientCacheConfigId { get; set; }

        public bool ClientCacheEnabled { get; set; }

        public bool IsBridgeCache { get; set; }
    }
}
