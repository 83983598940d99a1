using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// The internal implementation of the <see cref="IStateIdProvider"/> interface
    /// that is based on the <see cref="Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionary"/> implementation of the web server.
    /// </summary>
    internal sealed class TempDataBasedStateIdProvider : CookieBasedStateIdProviderBase
    {
        /// <summary>
        /// Returns the state ID that is associated with the underlying <see cref="Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionary"/> instance.
        /// </summary>
        /// <param name="page">The <see cref="PageModel"/> instance to retrieve the state ID for.</param>
        /// <returns>The state ID.</returns>
        public sealed override string GetStateId(PageModel page)
        {
            // Peek reads without marking the entry for deletion, so the ID survives past this
            // request instead of being dropped after the next read.
            var stateId = page.TempData.Peek(Key_StateId);
            if (stateId == null)
            {
                // First use creates and stores a fresh ID; later calls return the same one while
                // the temp data lives.
                page.TempData[Key_StateId] = stateId = GetNewStateId();
            }
            
            // The stored value is an object, so it is converted to string on return.
            return stateId.ToString();
        }
    }
}
