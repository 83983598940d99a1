/*
 * Traces the socket server: server start and stop, client connections, command and
 * management-command processing, and debug and error logs. No method uses its trailing cacheId or
 * store argument. Each writes the CacheId property instead, which reads CacheTracer.CacheId at the
 * moment of the call, so all events carry whatever that holds. The other payloads are written in
 * parameter order under the id in each Event attribute.
 */
using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Common.Tracing
{
    [EventSource(Name = "Alachisoft.NCache.SocketServer")]
    public class SocketServerEventSource : EventSourceBase
    {
        #region Lifecycle
        
        #region ServerLifeCycle
        [Event(1, Level = EventLevel.Critical, Message = "Server-started")]
        public void ServerStarted(string ipPort,
            string type, string cacheId = "")
        {
            // Called with cacheId "c1", the third payload is still CacheTracer.CacheId, not c1.
            WriteEvent(1, ipPort,type, CacheId);
        }

        [Event(2, Level = EventLevel.Critical, Message = "Server-stopped")]
        public void ServerStopped(string ipPort,
            string type, string cacheId = "")
        {
            WriteEvent(2, ipPort, type,CacheId);
        }
        #endregion
        #region ClientLifeCycle

        /// <summary>
        /// The connection events 3 to 5 are Critical, so any enabled listener receives them.
        /// </summary>
        [Event(3, Level = EventLevel.Critical, Message = "Client-connected")]
        public void ClientConnected(string ipPort,
            string type, string cacheId = "")
        {
            WriteEvent(3, ipPort,type, CacheId);
        }
        [Event(4, Level = EventLevel.Critical, Message = "Client-disconnected")]
        public void ClientDisconnected(string ipPort,
            string details, string cacheId = "")
        {
            WriteEvent(4, ipPort, details,CacheId);
        }
        [Event(5, Level = EventLevel.Critical, Message = "Connected-clients")]
        public void ConnectedClients(string client,string details, string cacheId = "")
        {
            WriteEvent(5, client, details,CacheId);
        }
        #endregion
        #region CommandLife-Cycle
        [Event(6, Level = EventLevel.Informational, Message = "Command-processed")]
        public void CommandProcessed(string client,
            string details, string cacheId = "")
        {
            WriteEvent(6, client, details, CacheId);
        }

        /// <summary>
        /// The start and stop events (7, 8, 10, 11) are Verbose, while the processed events (6, 9)
        /// are Informational. A listener at Informational therefore sees the processed events but
        /// not the starts and stops.
        /// </summary>
        [Event(7, Level = EventLevel.Verbose, Message = "Command-start")]
        public void CommandStart(string client,
            string details, string cacheId = "")
        {
            WriteEvent(7,client, details, CacheId);
        }


        [Event(8, Level = EventLevel.Verbose, Message = "Command-stop")]
        public void CommandStop(string client,
            string details, string cacheId = "")
        {
            WriteEvent(8, client, details,CacheId);
        }
        [Event(9, Level = EventLevel.Informational, Message = "Mgmt-command-processed")]
        public void ManagementCommandProcessed(string client,string details, string cacheId = "")
        {
            WriteEvent(9, client, details, CacheId);
        }
        [Event(10, Level = EventLevel.Verbose, Message = "Mgmt-command-start")]
        public void ManagementCommandStart(string client,string details, string cacheId = "")
        {
            WriteEvent(10, client, details, CacheId);
        }

        [Event(11, Level = EventLevel.Verbose, Message = "Mgmt-command-stop")]
        public void ManagementCommandStop(string client,  string details, string cacheId = "")
        {
            WriteEvent(11, client,
                details, CacheId);
        }
        #endregion
        #endregion
        #region override
        /// <summary>
        /// Read on every call rather than cached, so a new CacheTracer.CacheId appears in later
        /// events.
        /// </summary>
        public string CacheId { get { return CacheTracer.CacheId; } }
        [Event(12, Level = EventLevel.Critical, Message = "Client-connectedwith-store")]
        public void ClientConnectedWithStore(string ipPort, string detail, string store = "")
        {
            WriteEvent(12, ipPort, detail, CacheId);
        }
        #endregion
        #region Log
        /// <summary>
        /// Both log events write four strings, which goes through the params object[] WriteEvent
        /// overload.
        /// </summary>
        [Event(13, Level = EventLevel.Verbose, Message = "Log-Debug")]
        public void DebuglLog(string client, string module, string message, string store = "")
        {
            WriteEvent(13, client, module,message, CacheId);
        }
        /// <summary>
        /// Like DebuglLog, this event is Verbose, so a listener enabled only at Informational or a
        /// more severe level drops these error logs.
        /// </summary>
        [Event(14, Level = EventLevel.Verbose, Message = "Log-Error")]
        public void ErrorLog(string client, string module, string message, string store = "")
        {
                WriteEvent(14,client, module, message, CacheId);
        }
        #endregion
    }
}
