using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Diagnostics;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// Keeps one state id per browser in a cookie. TempData carries it until the first cookie
    /// arrives.
    /// </summary>
    internal sealed class CookieBasedStateIdProvider : CookieBasedStateIdProviderBase
    {
        private readonly Microsoft.AspNetCore.Http.CookieOptions _persistentCookieOptions;

        public CookieBasedStateIdProvider(double browsingStateTimeout)
        {
            // Expiry is a relative lifetime sent with each append. For example, a timeout
            // of 7 gives a lifetime of 7 days counted from the moment each cookie is written.
            _persistentCookieOptions = new Microsoft.AspNetCore.Http.CookieOptions
            {
                Path = "/",
                HttpOnly = true,
                IsEssential = true,
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                MaxAge = System.TimeSpan.FromDays(browsingStateTimeout)
            };
        }

        public sealed override string GetStateId(PageModel page)
        {
            // Try cookie first (survives across tabs/windows within the same browser)
            string stateId;
            if (!page.Request.Cookies.TryGetValue(Key_StateId, out stateId))
            {
                // Cookie may not exist yet (first request or server restart),
                // fall back to TempData to preserve across redirects within the same tab
                stateId = page.TempData.Peek(Key_StateId)?.ToString();
                // A new id is made only when neither the cookie nor TempData has one. Peek keeps
                // the TempData value for later requests.
                if (stateId is null)
                    page.TempData[Key_StateId] = stateId = GetNewStateId();
            }

            // Always write to cookie so other tabs/windows can read it
            page.Response.Cookies.Append(Key_StateId, stateId, _persistentCookieOptions);

            return stateId;
        }
    }


    internal abstract class CookieBasedStateIdProviderBase : Alachisoft.NCache.WebManager.State.IStateIdProvider
    {
        protected const string Key_StateId = ".QuaroTix.Persistence.StateId";

        public abstract string GetStateId(PageModel page);

        protected string GetNewStateId()
        {
            // Form is process id, UTC ticks and a GUID. The GUID alone makes the id unique.
            return $"{Process.GetCurrentProcess().Id}:{System.DateTime.UtcNow.Ticks}:{System.Guid.NewGuid()}";
        }
    }
}
