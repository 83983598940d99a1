using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Cloud.Identity;

namespace Alachisoft.NCache.WebManager.Pages.Auth
{
    public class authMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ICloudAuthService _cloudAuth;

        public authMiddleware(RequestDelegate next, ICloudAuthService cloudAuth)
        {
            _next = next;
            _cloudAuth = cloudAuth;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            // Bypass authentication for Notifications
            if (httpContext.Request.Path == "/Notifications/")
            {
                await _next(httpContext);
                return;
            }

            // Bypass the cloud sign-in endpoints; they run before the user
            // has a session.
            if (httpContext.Request.Path.StartsWithSegments("/cloud/auth"))
            {
                await _next(httpContext);
                return;
            }

            // The login page itself is never redirected.
            if (!string.Equals(httpContext.Request.Path, "/Auth/UserLogin", StringComparison.OrdinalIgnoreCase))
            {
                if (await _cloudAuth.IsEnabledAsync())
                {
                    if (!_cloudAuth.IsTokenValid(httpContext.Session.GetString("AzureIdToken")))
                    {
                        httpContext.Response.Redirect("/cloud/auth/login");
                        return;
                    }
                }
                else if ((httpContext.Session.TryGetValue("SecurityEnabled", out byte[] isEnabled) || Helper.CheckEnableSecuirty())
                         && !httpContext.Session.TryGetValue("GetSecurityModel", out byte[] isSecured))
                {
                    // Only force a login redirect when security is turned on
                    // and the session has no security model yet.
                    httpContext.Response.Redirect("/Auth/UserLogin");
                    return;
                }
            }

            await _next(httpContext);
        }
    }

    // Extension method used to add the middleware to the HTTP request pipeline.
    public static class authExtensions
    {
        public static IApplicationBuilder Useauth(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<authMiddleware>();
        }
    }
}
