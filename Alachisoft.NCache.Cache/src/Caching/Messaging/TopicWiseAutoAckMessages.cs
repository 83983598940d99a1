using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.Messaging
{
    /// <summary>
    /// Messages to acknowledge on behalf of their clients, as the clients would: by client id,
    /// the ids of the messages delivered to it by topic.
    /// </summary>
    public class TopicWiseAutoAckMessages : Dictionary<string, IDictionary<string, IList<string>>>
    {
    }
}
