using Microsoft.AspNetCore.Mvc.RazorPages;

namespace QuaroTix.Pages
{
    /// <summary>
    /// Base of the node-wide pages (settings, environment), which work on the node itself rather than
    /// on the caches of a session, so they take none of the session's cache managers.
    /// </summary>
    public abstract class AbstractIndexModel : PageModel
    {
    }
}
