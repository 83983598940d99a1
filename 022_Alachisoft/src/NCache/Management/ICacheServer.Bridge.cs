using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls only the bridge service makes.</summary>
    public partial interface ICacheServer
    {
        /// <summary>Runs the security-provider call on the service; its result comes back.</summary>
        object VerifySecurity(SecurityVerificationParams parameters);
    }
}
