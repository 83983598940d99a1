using System.Diagnostics.Tracing;

namespace Alachisoft.NCache.Common.Tracing.Client
{
    /// <summary>Event source of the client's continuous queries.</summary>
    [EventSource(Name = "Alachisoft.NCache.Client/ContinuousQueries")]
    public class ClientContinuousQueriesEventSource : EventSourceBase
    {
    }
}
