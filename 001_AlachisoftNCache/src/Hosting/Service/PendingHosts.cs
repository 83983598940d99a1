using System;

// The bridge host that NCacheBridgeService runs is not in this build yet (028's NBridgeHost needs
// the bridge and the client-protocol server). Until then this stands in its place so the service's
// hosting file compiles, and starting the bridge service fails at once with the reason. Delete this
// file when the real host is built.
namespace Alachisoft.NCache.SocketServer
{
    public class NBridgeHost
    {
        public void Start() => throw new PlatformNotSupportedException("The bridge service is not part of this build: its host (NBridgeHost) is not built yet.");

        public void Stop() { }
    }
}
