using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Whether an expired item is reloaded through a read-through provider, and which one.
    /// </summary>
    [Serializable]
    public class ResyncOptions
    {
        public ResyncOptions(bool resyncOnExpiration, string providerName = null)
        {
            ResyncOnExpiration = resyncOnExpiration;
            ProviderName = providerName;
        }

        public bool ResyncOnExpiration { get; set; }

        public string ProviderName { get; set; }
    }
}
