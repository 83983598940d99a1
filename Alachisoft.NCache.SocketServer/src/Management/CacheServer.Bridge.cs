/*
 * Serves the management calls that the bridge service makes to this node. VerifySecurity builds a
 * security provider from the caller's domain-controller settings, runs the one provider method
 * named by the request and returns its result as an object. HotApplyBridgeReplicator re-reads the
 * cache configuration file to attach a cache's bridge, or passes null to detach it, on the running
 * cache. GetBridgeServerPort asks the bridge service itself over its management channel.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.Security.Util;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls only the bridge service makes.</summary>
    public partial class CacheServer
    {
        /// <summary>Runs a security-provider call another process could not run, with that process's provider settings.</summary>
        public object VerifySecurity(SecurityVerificationParams parameters)
        {
            ISecurityProvider provider = SecurityUtil.GetSecurityProvider();
            string failureReason;
            // Initialize runs before the switch-over flag is set and before any dispatch, so
            // whichever method is chosen runs against the controllers the caller passed.
            provider.Initialize(null, parameters.InitParamDomainController, parameters.InitParamSecondaryPort, parameters.InitParamSecondaryDomainController);
            provider.EnableSwitchOverToSecondary = parameters.InitParamSwitchToSecondary;
            switch (parameters.MethodType)
            {
                case SecurityProviderMethodType.GetAllDomainUsers: return provider.GetAllDomainUsers(parameters.UserInformation, parameters.SearchBase);
                case SecurityProviderMethodType.GetAllDomainGroups: return provider.GetAllDomainGroups(parameters.UserInformation, parameters.SearchBase);
                // failureReason from the out-parameter calls is thrown away; only the return value
                // goes back to the caller.
                case SecurityProviderMethodType.GetCacheIdentityOfUser: return provider.GetCacheIdentityOfUser(parameters.UserInformation, out failureReason);
                case SecurityProviderMethodType.GetDomainName: return provider.GetDomainName(parameters.UserInformation, parameters.SearchBase);
                case SecurityProviderMethodType.GetUserDNs: return provider.GetUserDNs(parameters.UserIds, parameters.UserInformation, parameters.SearchBase);
                case SecurityProviderMethodType.GetGroupDNs: return provider.GetGroupDNs(parameters.UserIds, parameters.UserInformation, parameters.SearchBase);
                case SecurityProviderMethodType.VerifyConnection: return provider.VerifyConnection(parameters.UserInformation);
                case SecurityProviderMethodType.VerifyUser: return provider.VerifyUser(parameters.UserInformation, out failureReason);
                case SecurityProviderMethodType.VerifyUserWithUserRepresentation:
                    // isGroup has to be assigned before it can be passed by ref. Whatever the
                    // provider writes to it is not returned.
                    bool isGroup = false;
                    return provider.VerifyUser(parameters.UserInformation, parameters.NewUserDn, parameters.NewUserName, ref isGroup);
                case SecurityProviderMethodType.AuthorizeUserUsingGroups: return provider.AuthorizeUserUsingGroups(parameters.UserName, parameters.Pass, parameters.Groups, out failureReason);
                case SecurityProviderMethodType.GetDNOfUser: return provider.GetDNOfUser(parameters.AdminUserId, parameters.AdminPass, parameters.UserName, parameters.SearchBase);
                // An unrecognised method type returns null rather than throwing.
                default: return null;
            }
        }

        /// <summary>The cache runs on this node alone, so isNodeSpecific changes nothing; no post actions are configured here.</summary>
        public void HotApplyBridgeReplicator(string cacheId, bool detach, Common.PostActionManagement.PostActionContext postActionContext = null, bool isNodeSpecific = false)
        {
            Caching.Cache cache = RunningCache(cacheId);
            Config.Dom.BridgeConfig bridge = null;
            // When detaching, bridge stays null and ApplyBridge receives null. When attaching, the
            // last configuration in the file whose name matches case-insensitively supplies it,
            // and null results if none matches.
            if (!detach)
                foreach (Config.Dom.CacheServerConfig config in Config.Dom.CacheServerConfig.LoadFile(CacheConfigManager.ConfigFile))
                    if (string.Equals(config.Name, cacheId, System.StringComparison.OrdinalIgnoreCase)) bridge = config.Bridge;
            cache.ApplyBridge(bridge);
        }

        /// <summary>Asks this node's bridge service, on its management port.</summary>
        public int GetBridgeServerPort()
        {
            // The service connection and the bridge proxy are both disposed after this one call.
            // The proxy is obtained with a 30-second timeout.
            using (ServiceControl.NCBridgeRPCService service = new ServiceControl.NCBridgeRPCService(null))
            using (IBridgeServer bridge = service.GetBridgeServer(System.TimeSpan.FromSeconds(30)))
                return bridge.GetBridgeServerPort();
        }
    }
}
