/*
 * Holds the shared client cache id and one static instance of each client event source, created
 * when the class is first used.
 */
namespace Alachisoft.NCache.Common.Tracing.Client
{
    public class ClientTracer
    {
        #region initialization
        /// <summary>
        /// Starts empty; ClientQueryIndexEventSource falls back to this value.
        /// </summary>
        static public string CacheId { get; set; } = string.Empty;

        static public ClientMessagingEventSource MessagingLog = new ClientMessagingEventSource();

        static public ClientContinuousQueriesEventSource CQEventLog = new ClientContinuousQueriesEventSource();

        static public ClientEventSource ClientLog = new ClientEventSource();

        static public ClientQueryIndexEventSource QueryIndexLog = new ClientQueryIndexEventSource();
        #endregion
    }
}
