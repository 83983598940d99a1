using Alachisoft.NCache.Caching.Messaging;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        public MessageManager MessageManager { get; } = new MessageManager();
    }
}
