using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// How a change reaches the data source, and through which provider.
    /// </summary>
    [Serializable]
    public class WriteThruOptions
    {
        public WriteThruOptions(WriteMode mode = WriteMode.None, string providerName = null)
        {
            Mode = mode;
            ProviderName = providerName;
        }

        public WriteMode Mode { get; set; }

        public string ProviderName { get; set; }
    }
}
