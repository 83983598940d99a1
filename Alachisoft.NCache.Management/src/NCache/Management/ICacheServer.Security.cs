using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the node security and web manager process cmdlets.</summary>
    public partial interface ICacheServer
    {
        /// <summary>Writes the node's security configuration (<c>security.ncconf</c>).</summary>
        void UpdateSecurity(SecurityConfig securityConfig);

        /// <summary>As <see cref="UpdateSecurity(SecurityConfig)"/>, for the caller with these credentials.</summary>
        void UpdateSecurity(SecurityConfig securityConfig, byte[] userId, byte[] password, bool writeToService);

        /// <summary>Starts the web manager published on the node (<c>bin/webmanager</c>) unless this service runs it already.</summary>
        void StartNCacheWebManagementProcess(byte[] userId, byte[] password);

        /// <summary>Stops the web manager this service started; false when none runs.</summary>
        bool StopNCacheWebManagementProcess(byte[] userId, byte[] password);
    }
}
