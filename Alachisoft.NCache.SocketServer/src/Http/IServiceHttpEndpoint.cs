using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Http
{
    /// <summary>One route of <see cref="ServiceHttpServer"/>.</summary>
    public interface IServiceHttpEndpoint
    {
        /// <summary>Absolute path, e.g. "/health"; a trailing "/*" also takes the paths below it.</summary>
        string Path { get; }

        /// <summary>HTTP methods the endpoint answers.</summary>
        IEnumerable<string> Methods { get; }

        ServiceHttpResponse Handle(ServiceHttpRequest request);
    }
}
