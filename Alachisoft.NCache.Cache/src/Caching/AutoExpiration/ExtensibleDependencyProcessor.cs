/*
 * Keys of items whose user's dependency has changed build up in one list across calls to either
 * process method. RemoveExpiredKeys then passes them to the expiration manager, which removes
 * their items. Each key is the one the worker holds for the dependency, so an item can appear once
 * for each of its changed dependencies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Asks the user's dependencies whether they have changed: atomic ones one by one, bulk ones
    /// with one EvaluateBulk call for the batch. An unchanged dependency is released for the
    /// expiration manager to queue again at its next cleanup; the items of the changed ones are
    /// removed from the cache.
    /// </summary>
    internal class ExtensibleDependencyProcessor : IDepdendencyProcessor
    {
        private readonly ExpirationManager _expirationManager;
        private readonly CacheRuntimeContext _context;
        /// <summary>
        /// Keys found changed since the last RemoveExpiredKeys call.
        /// ExpirationManager.RemoveDependencyChanged casts each to an (item key, place) pair.
        /// </summary>
        private readonly List<object> _changedKeys = new List<object>();

        public ExtensibleDependencyProcessor(ExpirationManager expirationManager, CacheRuntimeContext context)
        {
            _expirationManager = expirationManager;
            _context = context;
        }

        public ICollection DependencyChangedKeys
        {
            get { return _changedKeys; }
        }

        public void ProcessAtomicDependencies<T>(IDictionary<object, T> dependencies) where T : ExpirationHint
        {
            foreach (KeyValuePair<object, T> pair in dependencies)
                Evaluate(pair.Key, pair.Value as ExtensibleDependency);
        }

        public void ProcessBulkDependencies<T>(IDictionary<object, T> dependencies) where T : ExpirationHint
        {
            List<BulkExtensibleDependency> bulk = new List<BulkExtensibleDependency>();
            // The list stays in step with the dictionary's values; a dependency that is not bulk
            // leaves a null in its place.
            foreach (T dependency in dependencies.Values)
                bulk.Add((dependency as ExtensibleDependency)?._extDependency as BulkExtensibleDependency);
            // A single bulk dependency evaluates the whole list in one call; a batch with no bulk
            // dependency skips the call.
            BulkExtensibleDependency first = bulk.Find(dependency => dependency != null);
            if (first != null)
            {
                try
                {
                    first.EvaluateBulk(new BulkDependencyEnumerable(bulk));
                }
                catch (Exception e)
                {
                    _context.NCacheLog?.Error("ExtensibleDependencyProcessor.ProcessBulkDependencies", e.ToString());
                }
            }
            // After the bulk call, the per-item pass reads each dependency's HasChanged to record
            // keys and release unchanged ones. It runs even when the bulk call threw.
            ProcessAtomicDependencies(dependencies);
        }

        private void Evaluate(object key, ExtensibleDependency dependency)
        {
            if (dependency == null)
                return;
            try
            {
                if (dependency.EvaluateChange())
                {
                    _changedKeys.Add(key);
                    // A changed dependency keeps IsinProgress set, so the manager does not queue
                    // it again.
                    return;
                }
            }
            catch (Exception e)
            {
                _context.NCacheLog?.Error("ExtensibleDependencyProcessor", "dependency of '" + key + "': " + e);
            }
            // Reached for an unchanged dependency or one whose check threw; it is released for the
            // next cleanup to queue again.
            dependency.IsinProgress = false;
        }

        public void RemoveExpiredKeys()
        {
            object[] keys = _changedKeys.ToArray();
            // The list is cleared before removal, so it is empty again even if a removal throws.
            _changedKeys.Clear();
            _expirationManager.RemoveDependencyChanged(keys);
        }
    }
}
