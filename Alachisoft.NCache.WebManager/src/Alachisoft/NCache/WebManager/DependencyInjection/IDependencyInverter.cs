/*
 * Exposes a logger factory and the state id and persistent state services through one interface.
 */
using Alachisoft.NCache.WebManager.State;

namespace Alachisoft.NCache.WebManager.DependencyInjection
{
    public interface IDependencyInverter
    {
        Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory { get; }
        IStateIdProvider StateIdProvider { get; }
        IPersistentStateStore PersistentStateStore { get; }
    }
}
