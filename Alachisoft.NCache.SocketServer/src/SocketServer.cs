namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// The cache service's client-facing server. <see cref="Logger"/> is the log its listeners
    /// (RESP included) write to; the service sets it when it starts, and nothing is logged while
    /// it is null.
    /// </summary>
    public partial class SocketServer
    {
        /// <summary>The log the handlers write to; until a host sets one, none, with its levels off.</summary>
        public static Alachisoft.NCache.Client.Logs Logger { get; set; } = new Alachisoft.NCache.Client.Logs();
    }
}
