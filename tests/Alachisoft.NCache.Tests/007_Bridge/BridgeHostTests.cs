using System;
using Alachisoft.NCache.SocketServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>The bridge host as the bridge daemon starts it, in a process without its settings.</summary>
    [Collection("Client API")]
    public class BridgeHostTests
    {
        [Fact]
        public void WithoutABindAddressTheBridgeHostRefusesToStart()
        {
            Exception refused = Assert.Throws<Exception>(() => new NBridgeHost().Start());
            Assert.Equal("Invalid BindToIP address specified", refused.Message);
        }
    }
}
