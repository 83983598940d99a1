/*
 * Runs TLS-restart work against cache server nodes as cancellable tasks. `ReadNodeAsync` reads one
 * node's state and `RunStepAsync` executes one `TlsRestartStep`, and both hand the actual work to
 * `TlsRestartUtility`. Each call first opens a secure connection to the node's cache server
 * through `NodeManager`. Bridge-server access is passed as a delegate, so a bridge connection is
 * made only if the utility invokes it. `RunStepAsync` also supplies the callback that starts a
 * cache, choosing license and registration arguments by cache type, and it drops the node's bridge
 * entry after a bridge-service restart step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.PremiseProvider
{
    public static class TlsRestartRunner
    {
        /// <summary>
        /// Registration role passed to `StartCache` only for clustered caches.
        /// </summary>
        private const string ClusterNodeRegisterAs = "Cache Server";

        /// <summary>
        /// The cache server connection is made eagerly. The bridge connection is deferred inside
        /// the lambda. Null security passes null credentials.
        /// </summary>
        public static Task<TlsRestartNodeState> ReadNodeAsync(
            string nodeIp,
            SecurityModel securityModel,
            CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                var cacheServer = GetCacheServer(nodeIp, securityModel);
                return TlsRestartUtility.ReadNode(
                    nodeIp,
                    cacheServer,
                    securityModel?.UserName,
                    securityModel?.Password,
                    () => GetBridgeServer(nodeIp, securityModel));
            }, cancellationToken);
        }

        /// <summary>
        /// Returns whatever string `TlsRestartUtility.RunStep` produces for the step. Exceptions
        /// from the step propagate to the task after the `finally` block has run.
        /// </summary>
        public static Task<string> RunStepAsync(
            TlsRestartStep step,
            SecurityModel securityModel,
            CancellationToken cancellationToken,
            ILogger logger)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    // A step without a node gets no cache server, so no connection is attempted
                    // for it.
                    var cacheServer = step.Node == null ? null : GetCacheServer(step.Node, securityModel);
                    return TlsRestartUtility.RunStep(
                        step,
                        cacheServer,
                        () => GetBridgeServer(step.Node, securityModel),
                        securityModel?.UserName,
                        securityModel?.Password,
                        (server, cacheName, config, userId, password, startContext) =>
                        {
                            // The cache type is compared case-insensitively. Clustered caches
                            // start with license info fetched from `NodeManager` and the "Cache
                            // Server" role. Every other cache type, including a null config,
                            // starts with both set to null.
                            if (config != null && "clustered-cache".Equals(config.CacheType, StringComparison.OrdinalIgnoreCase))
                            {
                                server.StartCache(
                                    cacheName,
                                    null,
                                    userId,
                                    password,
                                    false,
                                    NodeManager.Instance.FetchLicenseInfo(cancellationToken, logger),
                                    ClusterNodeRegisterAs,
                                    startContext);
                            }
                            else
                            {
                                // The casts give the two null arguments their types.
                                server.StartCache(cacheName, null, userId, password, false, (ServerLicenseInfo)null, (string)null, startContext);
                            }
                        });
                }
                finally
                {
                    // Runs whether the step succeeded or threw, so the node's entry in
                    // `BridgeNodeManager` is removed after every bridge-service restart step that
                    // names a node.
                    if (step.Kind == "restart-bridge-service" && step.Node != null)
                    {
                        BridgeNodeManager.Instance.Delete(step.Node);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// The secure connection must be set up before `CreateOrGet`, because the returned node's
        /// `CommunicationServer` is what the utility talks to.
        /// </summary>
        private static ICacheServer GetCacheServer(string nodeIp, SecurityModel securityModel)
        {
            NodeManager.Instance.CreateSecureConnection(nodeIp, securityModel);
            var node = NodeManager.Instance.CreateOrGet(nodeIp, null, 60);
            return node.CommunicationServer;
        }

        /// <summary>
        /// A secure bridge connection is requested only when a non-empty user name is given.
        /// Otherwise `CreateOrGet` is called without it.
        /// </summary>
        private static IBridgeServer GetBridgeServer(string nodeIp, SecurityModel securityModel)
        {
            if (securityModel != null && !string.IsNullOrEmpty(securityModel.UserName))
                BridgeNodeManager.Instance.CreateSecureConnection(nodeIp, securityModel.UserName, securityModel.Password);

            var bridgeNode = BridgeNodeManager.Instance.CreateOrGet(nodeIp);
            return bridgeNode.CommunicationServer;
        }
    }
}
