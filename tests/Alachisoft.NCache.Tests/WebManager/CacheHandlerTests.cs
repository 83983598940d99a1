/*
 * Checks a node's availability test for a new cache: a name the node lacks gets "Success", and the
 * management fixture's own cache name gets the message for code 10002 with the node's IP and name.
 */
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Tests.Management;
using Microsoft.Extensions.Logging.Abstractions;
using QuaroTix.Handler;
using Xunit;

namespace Alachisoft.NCache.Tests.WebManager
{
    /// <summary>The check the cache pages run on a node before they create a cache on it.</summary>
    [Collection("Management service")]
    public class CacheHandlerTests
    {
        [Fact]
        public void ANodeTakesANewCacheNameAndRefusesOneItAlreadyHas()
        {
            // This is set before the node is created or fetched, so management calls use the
            // fixture service's management port.
            ManagementConfiguration.NCacheTcpPort = ServiceConfiguration.ManagementPort;
            CacheNode node = NodeManager.Instance.CreateOrGet("127.0.0.1");

            Assert.Equal("Success", CacheHandler.CheckNodeAvailabilityForNewCache(node, NullLogger.Instance, new SecurityModel(), "brandNewCache"));
            Assert.Equal(ErrorMessages.GetErrorMessage(10002, new[] { node.GetNodeIpAndName() }),
                CacheHandler.CheckNodeAvailabilityForNewCache(node, NullLogger.Instance, new SecurityModel(), ManagementServiceFixture.CacheName));
        }
    }
}
