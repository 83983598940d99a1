/*
 * Builds and runs an ASP.NET Core host that serves controllers, a SignalR hub and, outside
 * development, static files with a fallback page. Session data lives in an in-memory distributed
 * cache, and the session idle timeout comes from the PG_TTL environment variable, then the
 * SESSION_TIMEOUT setting, then a 30-minute default. Requests pass through forwarded headers, CORS
 * for one configured origin, routing, the response and request interceptors and then session
 * handling before reaching endpoints. The request interceptor must stay ahead of UseSession,
 * because it copies a custom header into Cookie that session handling then reads.
 */
using System;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Primitives;
using Alachisoft.NCache.Playground.API.Middlewares;
using Alachisoft.NCache.Playground.API.Interfaces;
using Alachisoft.NCache.Playground.API.Services;
using Serilog;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Alachisoft.NCache.Playground.API.Hubs;

var builder = WebApplication.CreateBuilder(args);
#region - ADD Services

builder.Services.AddSignalR();
builder.Services.AddControllers();
builder.Services.AddHealthChecks();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();


builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor;
});
builder.Services.AddSession(options =>
{
    options.Cookie.Name = builder.Configuration["SESSION_COOKIE_NAME"].ToString(); 
    // A failed TryParse leaves 0, so 0 means "not set": with PG_TTL unset and SESSION_TIMEOUT "20"
    // the timeout is 20 minutes, and if both are missing or zero it falls back to 30.
    int timeoutValue = 0;
    int.TryParse(System.Environment.GetEnvironmentVariable("PG_TTL"),out timeoutValue);
    if (timeoutValue == 0)
    {
        int.TryParse(builder.Configuration["SESSION_TIMEOUT"].ToString(), out timeoutValue);
    }
    if (timeoutValue == 0)
    {
        timeoutValue = 30;
    }
    options.IdleTimeout = TimeSpan.FromMinutes(timeoutValue);
    options.Cookie.HttpOnly = true;
 
});
builder.Services.AddScoped<IPlaygroundInterface, PlaygroundService>();
builder.Services.AddScoped<ISessionInterface, SessionService>();
builder.Services.AddSingleton<ILoggerInterface, LoggerService>();
#endregion - ADD Services

#region Logging
var logger = new LoggerConfiguration()
    .ReadFrom.Configuration(builder.Configuration)
    .CreateLogger();

builder.Services.AddLogging(loggingBuilder =>
{
    loggingBuilder.ClearProviders();
    loggingBuilder.AddSerilog(logger, true);
});
#endregion
var app = builder.Build();

#region Set Base path
// A non-empty PG_PATH_BASE environment variable takes precedence over the PATH_BASE setting.
string pathBase = System.Environment.GetEnvironmentVariable("PG_PATH_BASE");

if (string.IsNullOrEmpty(pathBase))
{
    pathBase =  builder.Configuration["PATH_BASE"];
}
app.UsePathBase(pathBase);
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
    RequireHeaderSymmetry = false
});
#endregion
#region Configure the HTTP request pipeline.


if (!app.Environment.IsDevelopment())
{
    app.UseDefaultFiles();
    app.UseStaticFiles();
}

// Credentials are allowed only for the single CORS_WEB_URL origin, and exposing the
// HEADER_COOKIE_NAME header lets browser script read it on responses.
app.UseCors(x => x
    .WithOrigins(builder.Configuration["CORS_WEB_URL"].ToString())
    .AllowAnyHeader()
    .AllowAnyMethod()
    .AllowCredentials()
    .WithExposedHeaders(builder.Configuration["HEADER_COOKIE_NAME"].ToString()));
app.UseRouting();
app.UseAuthorization();

#region Interceptors

app.UseMiddleware<ResponseInterceptorMiddleware>();

#region incomming Request
// Registered before UseSession so the Cookie value it appends is present when session state is
// loaded.
app.UseMiddleware<RequestInterceptorMiddleware>();
#endregion


#endregion

app.UseSession();
#endregion
app.UseEndpoints(endpoints =>
{
    endpoints.MapControllers();
    endpoints.MapHub<ConsoleHub>(builder.Configuration["HUB_ENDPOINT"].ToString());
    // Any request no controller or hub route matches is answered with this file.
    endpoints.MapFallbackToFile(builder.Configuration["FALLBACK_FILE"].ToString());
});
System.Console.WriteLine("Server Started...");
app.Run();
