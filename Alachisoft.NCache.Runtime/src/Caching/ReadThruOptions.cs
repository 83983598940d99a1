namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// How a read may fall back to a backing source, and through which provider.
    /// </summary>
    public class ReadThruOptions
    {
        public ReadThruOptions(ReadMode mode, string providerName)
        {
            Mode = mode;
            ProviderName = providerName;
        }

        public ReadMode Mode { get; set; }

        public string ProviderName { get; set; }
    }
}
