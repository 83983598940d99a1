using System;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The settings of a client cache: what kind of client cache it is (<c>full-data</c> keeps whole datasets).</summary>
    [Serializable]
    public class ClientCacheSettings
    {
        public string Type { get; set; }
    }
}
