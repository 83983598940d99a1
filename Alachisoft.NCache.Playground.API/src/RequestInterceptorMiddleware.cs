/*
 * Middleware that, when a request carries a non-empty header named by the HEADER_COOKIE_NAME
 * setting, appends its value to the Cookie header and logs that. It then passes every request on.
 */
using Alachisoft.NCache.Playground.API.Interfaces;

public class RequestInterceptorMiddleware
{
    private readonly RequestDelegate _next;
    private ILoggerInterface _logger;
    private IConfiguration _configuration;

    public RequestInterceptorMiddleware(RequestDelegate next, ILoggerInterface logger, IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        _configuration = configuration;
    }
    public async Task InvokeAsync(HttpContext context)
    {
        if (!string.IsNullOrEmpty(context.Request.Headers[_configuration["HEADER_COOKIE_NAME"].ToString()]))
        {
            // This lets later session handling find the session cookie even when the client sent
            // it only in the custom header.
            context.Request.Headers.Append("Cookie", context.Request.Headers[_configuration["HEADER_COOKIE_NAME"].ToString()]);
            _logger.LogInformation("Cookie from request header received.");
        }

        await _next(context);
    }
   
}
