using System.Collections.Generic;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.Management.APILogging
{
    /// <summary>
    /// Keeps the API log of the service while logging is on; <see cref="APILogManger"/> is the
    /// log the command handlers write to, null while nobody reads it.
    /// </summary>
    public class APILogManager
    {
        public static APILogManager APILogManger { get; set; }

        public static bool EnableLogging { get; set; }

        private readonly List<APILogItem> _items = new List<APILogItem>();

        public void Log(APILogItem item)
        {
            lock (_items) _items.Add(item);
        }

        /// <summary>The items logged since the last call, oldest first.</summary>
        public IList<APILogItem> TakeItems()
        {
            lock (_items)
            {
                List<APILogItem> taken = new List<APILogItem>(_items);
                _items.Clear();
                return taken;
            }
        }
    }
}
