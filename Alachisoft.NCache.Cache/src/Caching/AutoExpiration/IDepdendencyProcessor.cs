using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>What a dependency worker does with the dependencies it takes from the queues.</summary>
    internal interface IDepdendencyProcessor
    {
        /// <summary>The keys whose dependency was found changed and whose items are not removed yet.</summary>
        ICollection DependencyChangedKeys { get; }

        void ProcessAtomicDependencies<T>(IDictionary<object, T> dependencies) where T : ExpirationHint;

        void ProcessBulkDependencies<T>(IDictionary<object, T> dependencies) where T : ExpirationHint;

        /// <summary>Removes the items of the changed keys from the cache.</summary>
        void RemoveExpiredKeys();
    }
}
