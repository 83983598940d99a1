/*
 * Declares a named EventSource that writes a single critical-level event (id 1) carrying a message
 * string.
 */
#nullable enable

using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Tracing;

namespace Alachisoft.NCache.SocketServer;

[EventSource(Name = "Alachisoft.NCache.SocketServer/RecyclableMemoryStream")]
public class RecyclableMemoryStreamEventSource : EventSourceBase
{
    [Event(1, Level = EventLevel.Critical)]
    public void WriteEvent(string message)
    {
        WriteEvent(1, message);
    }
}
