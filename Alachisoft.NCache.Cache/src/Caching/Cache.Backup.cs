/*
 * Each backup request is forwarded to the cache implementation held by the runtime context, which
 * answers it.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Messaging;

namespace Alachisoft.NCache.Caching
{
    /// <summary>The cache's topics, subscriptions and stored messages, for a backup of its data.</summary>
    public partial class Cache
    {
        public List<TopicBackupItem> GetTopicsForBackup()
        {
            return _context.CacheImpl.GetTopicsForBackup();
        }

        public string[] GetTopicMessageIds(string topic)
        {
            return _context.CacheImpl.GetTopicMessageIds(topic);
        }

        /// <summary>
        /// A caller can list a topic's ids first, then fetch their messages by passing those ids
        /// here.
        /// </summary>
        public TopicMessageChunk GetTopicMessages(string topic, string[] messageIds)
        {
            return _context.CacheImpl.GetTopicMessages(topic, messageIds);
        }
    }
}
