using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// The messages assigned to one client and not yet acknowledged, by topic.
    /// </summary>
    public class MessageResponse
    {
        public IDictionary<string, IList<object>> AssignedMessages { get; set; }
    }
}
