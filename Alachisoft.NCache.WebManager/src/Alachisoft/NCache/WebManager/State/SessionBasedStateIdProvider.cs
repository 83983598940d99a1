using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// The internal implementation of the <see cref="IStateIdProvider"/> interface
    /// that is based on the <see cref="ISession"/> implementation of the web server.
    /// </summary>
    internal sealed class SessionBasedStateIdProvider : IStateIdProvider
    {
        /// <summary>
        /// Returns the state ID that is associated with the underlying browser session.
        /// </summary>
        /// <param name="page">The <see cref="PageModel"/> instance to retrieve the state ID for.</param>
        /// <returns>The state ID of given page's session or <c>null</c> if given page is <c>null</c></returns>
        public string GetStateId(PageModel page)
        {
            // A null page yields a null state ID rather than an exception, so callers must handle
            // null.
            if (page == null)
            {
                return null;
            }

            // Reads the session ID of the current request; every request in the same browser
            // session maps to the same state ID.
            return page.HttpContext.Session.Id;
        }
    }
}
