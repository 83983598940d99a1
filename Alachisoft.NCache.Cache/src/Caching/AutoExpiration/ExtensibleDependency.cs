using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// The hint of an item kept under a user's dependency (made by a custom dependency provider).
    /// The extensible dependency manager's workers ask the dependency whether it has changed; once
    /// one has, the item expires.
    /// </summary>
    [Serializable]
    public class ExtensibleDependency : ExpirationHint, ISizable
    {
        internal Runtime.Dependencies.ExtensibleDependency _extDependency;
        private volatile bool _hasChanged;

        public ExtensibleDependency()
        {
        }

        public ExtensibleDependency(Runtime.Dependencies.ExtensibleDependency dependency)
        {
            _extDependency = dependency;
        }

        /// <summary>Set while a worker holds the dependency; the manager does not queue it again until then.</summary>
        public bool IsinProgress { get; set; }

        /// <summary>A dependency evaluated with all others of its type in one call.</summary>
        public bool IsBulk
        {
            get { return _extDependency is BulkExtensibleDependency; }
        }

        /// <summary>Asks the user's dependency whether it has changed; called by the workers.</summary>
        internal bool EvaluateChange()
        {
            if (!_hasChanged && _extDependency != null && _extDependency.HasChanged)
                _hasChanged = true;
            return _hasChanged;
        }

        protected override bool CheckExpired(CacheRuntimeContext context)
        {
            return _hasChanged;
        }

        public int Size
        {
            get { return 24; }
        }

        public int InMemorySize
        {
            get { return 24; }
        }
    }
}
