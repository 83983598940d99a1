/*
 * Registers a response OnStarting callback before calling the rest of the pipeline, because
 * headers can no longer be changed once the response has started. When the callback runs and the
 * request path is "/playground/get-session-id", it finds the Set-Cookie entry named by
 * SESSION_COOKIE_NAME. It then copies that cookie into an extra header named by
 * HEADER_COOKIE_NAME, so a client that cannot read Set-Cookie gets the value.
 */
using Alachisoft.NCache.Playground.API.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Headers;

namespace Alachisoft.NCache.Playground.API.Middlewares
{
    public class ResponseInterceptorMiddleware
    {
        private readonly RequestDelegate _next;
        private ILoggerInterface _logger;
        private IConfiguration _configuration;

        public ResponseInterceptorMiddleware(RequestDelegate next, ILoggerInterface logger, IConfiguration configuration)
        {
            _next = next;
            _logger = logger;
            _configuration = configuration;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            // OnStarting runs after downstream code has added its cookies but just before headers
            // are sent; the HttpContext is passed in as the state object.
            httpContext.Response.OnStarting(state => {
                
                var context = (HttpContext)state;
                var cookies = context.Response.GetTypedHeaders()
                    .SetCookie;
                
                // Path excludes PathBase, and a trailing slash gives a different path, so
                // "/playground/get-session-id/" does not match.
                if (context.Request.Path.Equals("/playground/get-session-id"))
                {
                    var sessionCookie =
                        cookies?.FirstOrDefault(x =>
                            x.Name == _configuration["SESSION_COOKIE_NAME"].ToString());
                    if (sessionCookie != null)
                    {
                        _logger.LogInformation($"Cookie injected in reponse header: {sessionCookie.Name}");
                        // ToString renders the full Set-Cookie value with its attributes, e.g.
                        // "name=value; path=/; httponly"; the original Set-Cookie header is left
                        // in place.
                        context.Response.Headers.Append(_configuration["HEADER_COOKIE_NAME"].ToString(), sessionCookie.ToString());
                    }
                }
                return Task.CompletedTask;
            }, httpContext);
            await _next.Invoke(httpContext);
        }
    }
}
