using System;

namespace Alachisoft.NCache.Management
{
    /// <summary>Hosts the bridge server of the bridge service.</summary>
    public class BridgeHost : IDisposable
    {
        private readonly BridgeServer _server = new BridgeServer();

        public BridgeServer Server
        {
            get { return _server; }
        }

        /// <summary>Stops every bridge the service runs.</summary>
        public void StopHosting()
        {
            _server.StopAllBridges();
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
