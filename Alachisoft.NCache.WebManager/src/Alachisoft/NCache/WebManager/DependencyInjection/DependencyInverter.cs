/*
 * Holds the logger factory, state id provider and persistent state store passed to its
 * constructor, and exposes them as get-only properties through IDependencyInverter so one object
 * carries all three.
 */
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.WebManager.State;

namespace Alachisoft.NCache.WebManager.DependencyInjection
{
    class DependencyInverter : IDependencyInverter
    {
        public ILoggerFactory LoggerFactory { get; }
        public IStateIdProvider StateIdProvider { get; }
        public IPersistentStateStore PersistentStateStore { get; }

        public DependencyInverter(ILoggerFactory loggerFactory, IStateIdProvider stateIdProvider, IPersistentStateStore persistentStateStore)
        {
            LoggerFactory = loggerFactory;
            StateIdProvider = stateIdProvider;
            PersistentStateStore = persistentStateStore;
        }
    }

}
