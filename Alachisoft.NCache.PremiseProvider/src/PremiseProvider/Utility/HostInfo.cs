using System;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>What a node tells of its host: the OS its cache service runs on.</summary>
    public class HostInfo
    {
        public OSInfo HostOS { get; set; }

        /// <summary>Null when the node's cache service cannot be reached.</summary>
        public static HostInfo GetHostInfo(string address)
        {
            try
            {
                return new HostInfo { HostOS = NodeManager.Instance.CreateOrGet(address).GetHostInfo() };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
