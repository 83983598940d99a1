/*
 * Groups the connection, client and web process ids that a request carries for console relaying.
 */
namespace Alachisoft.NCache.Playground.API.Models.Common
{
    public class SignalrParam
    {
        public string ConnectionId { get; set; }
        public string ClientId { get; set; }
        public string WebProcessId { get; set; }
    }
}
