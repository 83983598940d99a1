using System;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>A node's bridge service, whose management calls an <see cref="IBridgeServer"/> makes.</summary>
    public abstract class NBridgeService : ServiceBase
    {
        protected NBridgeService(string server, int port) : base(server, port)
        {
        }

        /// <summary>Connects to the service; a ManagementException when it cannot within the timeout.</summary>
        public abstract IBridgeServer GetBridgeServer(TimeSpan timeout);
    }
}
