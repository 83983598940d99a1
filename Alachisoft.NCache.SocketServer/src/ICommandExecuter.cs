using System;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>What a client's commands run against once it has connected: a cache, or a bridge.</summary>
    public interface ICommandExecuter : IDisposable
    {
        string ID { get; }
    }
}
