using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;


namespace Alachisoft.NCache.SocketServer.Http
{
    /// <summary>
    /// In-process HTTP request for the embedded NCache HTTP service.
    /// A thin view over <see cref="HttpListenerRequest"/> so handlers stay independent of
    /// System.Net.HttpListener.
    ///
    /// <para>A <b>HEAD</b> request is surfaced with <see cref="Method"/> = "GET" and <see cref="IsHead"/> = true.</para>
    /// </summary>
    public sealed class ServiceHttpRequest
    {
        private readonly HttpListenerRequest _request;
        private string _body;

        /// <summary>
        /// Path and PathSuffix come from the routing side, not from the listener request.
        /// </summary>
        internal ServiceHttpRequest(HttpListenerRequest request, string path, string pathSuffix)
        {
            _request = request;
            Path = path;
            PathSuffix = pathSuffix;
        }

        /// <summary>Uppercase HTTP method as requested by the client ("HEAD" is normalized to "GET"; see <see cref="IsHead"/>).</summary>
        public string Method => string.Equals(_request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase)
            ? "GET" : _request.HttpMethod.ToUpperInvariant();

        /// <summary>True for a HEAD request.</summary>
        public bool IsHead => string.Equals(_request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);

        /// <summary>Request path exactly as received, e.g. "/metrics/json".</summary>
        public string Path { get; private set; }

        /// <summary>
        /// The part of <see cref="Path"/> captured after the registered prefix. For a pattern endpoint registered
        /// at "/admin/clients/" this is the tail a handler routes on, e.g. "203.0.113.10:9879/pause" or, with
        /// an empty remainder, an empty string.
        /// </summary>
        public string PathSuffix { get; private set; }

        /// <summary>Full request URL including scheme, host and query string.</summary>
        public Uri Url => _request.Url;

        /// <summary>Query-string parameters.</summary>
        public NameValueCollection Query => _request.QueryString;

        /// <summary>Request headers.</summary>
        public NameValueCollection Headers => _request.Headers;

        /// <summary>Remote endpoint of the connection.</summary>
        public IPEndPoint RemoteEndPoint => _request.RemoteEndPoint;

        /// <summary>Declared MIME type of the request body, or null when none was sent.</summary>
        public string ContentType => _request.ContentType;

        /// <summary>Byte length of the request body as declared by the client.</summary>
        public long ContentLength => _request.ContentLength64;

        /// <summary>
        /// Reads the whole request body as a string (UTF-8 unless the request declared another encoding).
        /// Returns string.Empty when the request carries no entity body.
        /// </summary>
        public string ReadBodyAsString()
        {
            // The input stream can be read only once, so the first result is cached and returned
            // on later calls.
            if (_body != null) return _body;
            // The empty result is cached as well.
            if (!_request.HasEntityBody) return _body = string.Empty;

            // Falls back to UTF-8 only when ContentEncoding is null.
            Encoding encoding = _request.ContentEncoding ?? Encoding.UTF8;
            // Disposing the reader also disposes the input stream, which is why the body must come
            // from the cache afterwards.
            using (StreamReader reader = new StreamReader(_request.InputStream, encoding))
                _body = reader.ReadToEnd();

            return _body;
        }
    }
}
