using System;
using System.Collections.Generic;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.CacheManagement;
using Alachisoft.NCache.Management.Management;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>
    /// contains deatails about a node.
    /// It is used in command response
    /// </summary>
    public class ServerStatus
    {
        public string NodeIP { get; set; }

        public string NodeIpAndName { get; set; }

        public string NodeStatus { get; set; }

        public string LicenseStatus { get; set; }

        public string LicenseType { get; set; }

        /// <summary>
        /// server operating system platform
        /// </summary>
        public string OSPlatform { get; set; }

        /// <summary>
        /// Newtonsoft.Json serializes property names as written unless attributed, so renaming this
        /// lower-case property changes the output.
        /// </summary>
        public bool isClusterUnderMaintenance {  get; set; }
    }

    /// <summary>
    /// contains deatails about a node.
    /// It is used in command response
    /// </summary>
    public class ClientStatus
    {
        public string NodeIP { get; set; }

        public string NodeIpAndName { get; set; }

        public String NodeStatus { get; set; }

        /// <summary>
        /// Unlike ServerStatus, a client carries an explicit unavailability flag.
        /// </summary>
        public Boolean NodeUnavailable { get; set; }
    }

    /// <summary>
    /// Extends CacheHealth with a maintenance flag and the status of each server node.
    /// </summary>
    public class CacheHealthStatus : CacheHealth
    {
        public bool IsUnderMaintenance { get; set; }

        public ICollection<CacheNodeStatus> CacheServerNodesStatus { get; set; }
    }

    /// <summary>
    /// Extends NodeStatus with license and OS details for one server.
    /// </summary>
    public class CacheNodeStatus : NodeStatus
    {
        public ServerLicenseInfo LicenseInfo { get; set; }
        public OSInfo OSInfo { get; set; }

        public bool NodeUnavailable { get; set; }

    }
}
