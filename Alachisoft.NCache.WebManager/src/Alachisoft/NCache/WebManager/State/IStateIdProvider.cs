using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// Gives the ID under which a page's caches and bridges are remembered.
    /// </summary>
    public interface IStateIdProvider
    {
        string GetStateId(PageModel page);
    }
}
