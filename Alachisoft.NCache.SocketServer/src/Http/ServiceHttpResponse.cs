using System.Collections.Specialized;
using System.Net;
using System.Text;


namespace Alachisoft.NCache.SocketServer.Http
{
    /// <summary>
    /// In-process HTTP response for the embedded NCache HTTP service.
    /// Returned by <see cref="IServiceHttpEndpoint.Handle"/>; the service side writes it onto the wire.
    /// </summary>
    public sealed class ServiceHttpResponse
    {
        /// <summary>Content type for a JSON body. The "/metrics/json" contract.</summary>
        public const string JsonContentType = "application/json; charset=utf-8";
        /// <summary>Content type for a plain-text body.</summary>
        public const string TextContentType = "text/plain; charset=utf-8";

        private NameValueCollection _headers;

        /// <summary>
        /// Any status code is accepted as given, with no range check.
        /// </summary>
        public ServiceHttpResponse(int statusCode, string contentType, byte[] body)
        {
            StatusCode = statusCode;
            ContentType = contentType;
            // A null body becomes an empty array, so Body is never null and Body.Length is always
            // usable.
            Body = body ?? new byte[0];
        }

        /// <summary>HTTP status code.</summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// MIME type of the response body. null for responses that carry no body, such as 204 No Content.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>Response body; empty for a bodyless response.</summary>
        public byte[] Body { get; set; }

        /// <summary>Extra response headers on top of Content-Type and Content-Length. Created on demand, so it is never null.</summary>
        public NameValueCollection Headers => _headers ?? (_headers = new NameValueCollection());

        /// <summary>True once any extra header was set. Lets the service side skip allocating a collection for the common bodiless responses.</summary>
        public bool HasHeaders => _headers != null && _headers.Count > 0;

        /// <summary>Adds one extra response header and returns this, so a shared error response can be decorated inline.</summary>
        public ServiceHttpResponse WithHeader(string name, string value)
        {
            // The indexer replaces any existing value for the same name instead of adding a second
            // one.
            Headers[name] = value;
            return this;
        }

        /// <summary>A JSON response with an explicit status code.</summary>
        public static ServiceHttpResponse Json(int statusCode, string json)
        {
            // The body is encoded as UTF-8 to match the charset in JsonContentType. A null json
            // gives an empty body.
            return new ServiceHttpResponse(statusCode, JsonContentType, Encoding.UTF8.GetBytes(json ?? string.Empty));
        }

        /// <summary>A JSON response with an explicit status code.</summary>
        public static ServiceHttpResponse Json(HttpStatusCode statusCode, string json)
        {
            return Json((int)statusCode, json);
        }

        /// <summary>A plain-text response with an explicit status code.</summary>
        public static ServiceHttpResponse Text(int statusCode, string text)
        {
            return new ServiceHttpResponse(statusCode, TextContentType, Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>A plain-text response with an explicit status code.</summary>
        public static ServiceHttpResponse Text(HttpStatusCode statusCode, string text)
        {
            return Text((int)statusCode, text);
        }

        /// <summary>A bodyless response with the given status code, e.g. 204 No Content.</summary>
        public static ServiceHttpResponse Empty(int statusCode)
        {
            // A null content type together with an empty body marks a response that carries no
            // body.
            return new ServiceHttpResponse(statusCode, null, null);
        }

        /// <summary>A bodyless response with the given status code. e.g. 204 No Content.</summary>
        public static ServiceHttpResponse Empty(HttpStatusCode statusCode)
        {
            return Empty((int)statusCode);
        }
    }
}
