using System.Runtime.CompilerServices;

// The bridge reaches its target caches through the client's command path (028's BridgeCache).
[assembly: InternalsVisibleTo("Alachisoft.NCache.SocketServer")]
