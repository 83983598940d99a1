using System.Linq;
using Alachisoft.NCache.Caching;

namespace Alachisoft.NCache.SocketServer.Statistics
{
    /// <summary>
    /// The renderer of a cache this service's socket server serves: the cache's collectors read
    /// the socket server's counters of that cache through it. Its RESP listener and its clients'
    /// <see cref="ClientManager"/>s publish to <see cref="Stats"/>; its clients are those of both.
    /// </summary>
    public class SocketServerRenderer : CacheRenderer
    {
        public StatisticsCounter Stats { get; } = new StatisticsCounter();

        /// <summary>The socket server's counter set of the cache; null for a cache it does not serve.</summary>
        public static StatisticsCounter StatsOf(Caching.Cache cache)
        {
            return (cache?.Context.Render as SocketServerRenderer)?.Stats;
        }

        public override double GetCounterValue(string counterName)
        {
            double value = Stats.GetCounterValue(counterName);
            if (counterName == "# Clients")
                value += ConnectionManager.ConnectedClients.Count(client => (client.CmdExecuter as NCache)?.Cache.Context.Render == this);
            return value;
        }
    }
}
