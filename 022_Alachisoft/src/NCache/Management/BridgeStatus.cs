using System;

namespace Alachisoft.NCache.Management
{
    /// <summary>A bridge's state on a node, by its status code (0 unregistered, 1 registered, 3 stopped, 5 running, 7 unavailable).</summary>
    [Serializable]
    public class BridgeStatus
    {
        public int Status { get; set; }
    }
}
