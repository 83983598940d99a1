using System.Collections.Generic;
using Alachisoft.NCache.Common.Messaging;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>The topics and messages of the layer's own topic store, read for a backup of the cache's data.</summary>
    public abstract partial class CacheBase
    {
        public virtual List<TopicBackupItem> GetTopicsForBackup()
        {
            return Topics.GetTopicsForBackup();
        }

        public virtual string[] GetTopicMessageIds(string topic)
        {
            return Topics.GetMessageIds(topic);
        }

        public virtual TopicMessageChunk GetTopicMessages(string topic, string[] messageIds)
        {
            return Topics.GetMessages(topic, messageIds);
        }
    }
}
