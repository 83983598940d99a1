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

        /// <summary>The changes of the item the client is told of once the data source is written.</summary>
        public Events.EventType EventType { get; set; }

        /// <summary>Called when a write-behind write of the item to the data source is done.</summary>
        public Delegate OnDataSourceModified { get; set; }
    }
}
