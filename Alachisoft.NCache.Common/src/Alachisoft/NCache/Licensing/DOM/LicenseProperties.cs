using System;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>The machine's stored registration record.</summary>
    [Serializable]
    public class LicenseProperties
    {
        public UserInfo UserInfo { get; set; } = new UserInfo();

        /// <summary>The installed product; absent until the installation has registered it.</summary>
        public Product Product { get; set; }

        /// <summary>Where the activation is deployed; filled per activation request.</summary>
        public DeploymentInfo DeploymentInfo { get; set; }
    }
}
