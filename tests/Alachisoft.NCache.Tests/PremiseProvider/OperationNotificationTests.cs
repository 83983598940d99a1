using System;
using System.Threading.Tasks;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Xunit;

namespace Alachisoft.NCache.Tests.PremiseProvider
{
    public class OperationNotificationTests
    {
        /// <summary>As the local cache manager reports a start that failed: the failure text of its code, then the cause.</summary>
        [Fact]
        public void FailedStartReportsFailureTextAndCause()
        {
            var operation = new AsyncOperation
            {
                Task = Task.FromException(new InvalidOperationException("port 9800 in use")),
                Type = OperationType.STARTCACHE,
                Name = LocalizedText.Start_local_cache_action,
                Parameters = new[] { "demoCache" }
            };

            string[] lines = operation.ToString().Split(Environment.NewLine);

            Assert.Equal("START_LOCAL_CACHE_FAILURE", lines[0]);
            Assert.Equal("port 9800 in use", lines[1]);
        }

        /// <summary>A deployment older than the node's is refused with its code and the resource's text.</summary>
        [Fact]
        public void ConfigVersionMismatchThrowsWithCodeAndText()
        {
            var ex = Assert.Throws<VersionException>(() => UICommunicator.Instance.ConfigVersionMismatch("demoCache", "127.0.0.1", 10005));

            Assert.Equal(10005, ex.ErrorCode);
            Assert.Equal("Configuration mismatched. You cannot override the local cache configuration.", ex.Message);
        }
    }
}
