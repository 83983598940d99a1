using System;

// The bridge and loader hosts that NCacheBridgeService and NCacheExecutionService run are not in
// this build yet (028's NBridgeHost needs the bridge and the client-protocol server; NLoaderHost is
// written by the loader's own issue). Until then these stand in their place so the service's hosting
// file compiles, and starting either service fails at once with the reason. Delete this file when
// the real hosts are built.
namespace Alachisoft.NCache.SocketServer
{
    public class NBridgeHost
    {
        public void Start() => throw new PlatformNotSupportedException("The bridge service is not part of this build: its host (NBridgeHost) is not built yet.");

        public void Stop() { }
    }

    public class NLoaderHost
    {
        public void OnStart() => throw new PlatformNotSupportedException("The loader service is not part of this build: its host (NLoaderHost) is not built yet.");

        public void OnStop() { }
    }
}
