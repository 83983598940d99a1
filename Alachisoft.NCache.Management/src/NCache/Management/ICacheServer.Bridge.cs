using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls only the bridge service makes.</summary>
    public partial interface ICacheServer
    {
        /// <summary>Runs the security-provider call on the service; its result comes back.</summary>
        object VerifySecurity(SecurityVerificationParams parameters);

        /// <summary>The running cache sends its writes to the bridge its saved configuration names now, or to none when detached.</summary>
        void HotApplyBridgeReplicator(string cacheId, bool detach, Common.PostActionManagement.PostActionContext postActionContext = null, bool isNodeSpecific = false);

        /// <summary>The port the caches connect to on this node's bridge service.</summary>
        int GetBridgeServerPort();
    }
}
