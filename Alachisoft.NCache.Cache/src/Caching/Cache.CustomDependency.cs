/*
 * Loads the custom dependency providers the configuration names into a case-insensitive dictionary
 * keyed by provider name, remembers which one is the default, and turns an item's CacheDependency
 * into expiration hints made by those providers. StartCustomDependencyProviders must have run
 * before GetCustomDependency or GetDependencyHint can find any provider.
 * StopCustomDependencyProviders disposes every provider and clears both fields, so after it every
 * request for a custom dependency throws. GetDependencyHint walks aggregate dependencies
 * recursively, so each nested custom dependency adds its own hint.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.CustomDependencyProviders;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// Null until the providers start and again after they stop; GetCustomDependency treats
        /// null the same as an unknown provider name.
        /// </summary>
        private Dictionary<string, ICustomDependencyProvider> _dependencyProviders;
        private string _defaultDependencyProvider;

        /// <summary>
        /// Starts the custom dependency providers the configuration names (their dlls in the
        /// cache's deploy folder). A provider that can't start is logged and left out.
        /// </summary>
        private void StartCustomDependencyProviders()
        {
            CustomDependencyProvider settings = _configuration.CustomDependency;
            if (settings == null || !settings.Enabled || settings.Providers == null)
                return;
            // Names are compared without case, so "Sql" and "sql" reach the same provider; a later
            // provider of the same name replaces the earlier one in the dictionary.
            Dictionary<string, ICustomDependencyProvider> providers = new Dictionary<string, ICustomDependencyProvider>(StringComparer.OrdinalIgnoreCase);
            foreach (Provider provider in settings.Providers)
            {
                try
                {
                    // Each provider has its own try, so one that fails to load, to read its
                    // parameters or to initialise is logged and the rest still start; such a
                    // provider is never added and never becomes the default.
                    ICustomDependencyProvider instance = ReadThruProviderMgr.LoadDotNetProvider<ICustomDependencyProvider>(Name, provider, "Custom dependency");
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    foreach (Parameter parameter in provider.Parameters)
                        parameters[parameter.Name] = parameter.ParamValue;
                    instance.Init(parameters, Name);
                    providers[provider.ProviderName] = instance;
                    // When several providers are flagged as default, the last one that starts is
                    // the default.
                    if (provider.IsDefaultProvider)
                        _defaultDependencyProvider = provider.ProviderName;
                }
                catch (Exception e)
                {
                    _context.NCacheLog.Error("Cache.StartCustomDependencyProviders", provider.ProviderName + ": " + e);
                }
            }
            // The field is set only after the loop, so the dictionary is never seen half filled.
            _dependencyProviders = providers;
        }

        private void StopCustomDependencyProviders()
        {
            if (_dependencyProviders == null)
                return;
            foreach (ICustomDependencyProvider provider in _dependencyProviders.Values)
            {
                try { provider.Dispose(); }
                catch (Exception e) { _context.NCacheLog.Error("Cache.StopCustomDependencyProviders", e.ToString()); }
            }
            // The default name is cleared too, so a later call with no provider name throws
            // instead of looking up a disposed provider.
            _dependencyProviders = null;
            _defaultDependencyProvider = null;
        }

        /// <summary>
        /// The hint of an item kept under the dependency the named provider (the default one when
        /// no name is given) makes for it; the item goes once the dependency reports a change.
        /// </summary>
        public ExpirationHint GetCustomDependency(string key, string providerName, IDictionary<string, string> parameters)
        {
            // Example: with providerName null or "" and default "Sql", "Sql" is looked up; with no
            // default, name is null and the call throws, its message showing the name as given,
            // which may be empty.
            string name = string.IsNullOrEmpty(providerName) ? _defaultDependencyProvider : providerName;
            ICustomDependencyProvider provider = null;
            if (name == null || _dependencyProviders == null || !_dependencyProviders.TryGetValue(name, out provider))
                throw new OperationFailedException("Custom dependency provider '" + providerName + "' is not configured for cache '" + Name + "'.");
            Runtime.Dependencies.ExtensibleDependency dependency = provider.CreateDependency(key, parameters);
            // A provider may make no dependency; the item then gets no hint from it.
            if (dependency == null)
                return null;
            // The dependency is initialised before it is wrapped as the hint the cache keeps.
            dependency.Initialize();
            return new AutoExpiration.ExtensibleDependency(dependency);
        }

        /// <summary>
        /// The hint of an item's dependency: a custom dependency is made by the cache's provider it
        /// names, alone or inside an aggregate; other kinds are refused, as this cache keeps no hints for them.
        /// </summary>
        public ExpirationHint GetDependencyHint(string key, CacheDependency dependency)
        {
            List<ExpirationHint> hints = new List<ExpirationHint>();
            AddDependencyHints(key, dependency, hints);
            if (hints.Count == 0)
                return null;
            // One hint is returned as is; two or more become one aggregate hint, so an aggregate
            // of two custom dependencies gives an aggregate of two hints.
            return hints.Count == 1 ? hints[0] : AggregateExpirationHint.Create(_context.FakeObjectPool, hints.ToArray());
        }

        private void AddDependencyHints(string key, CacheDependency dependency, List<ExpirationHint> hints)
        {
            // Example: an aggregate holding a custom dependency and another aggregate with one
            // more custom dependency adds both hints in that order; any other kind anywhere in the
            // tree throws, and no hint is returned at all.
            if (dependency is CustomDependency custom)
            {
                ExpirationHint hint = GetCustomDependency(key, custom.ProviderName, custom.Parameters);
                if (hint != null)
                    hints.Add(hint);
            }
            else if (dependency.DependencyType == DependencyType.CacheDependency || dependency.DependencyType == DependencyType.AggregateDependency)
            {
                foreach (CacheDependency inner in dependency.Dependencies)
                    AddDependencyHints(key, inner, hints);
            }
            else
                throw new OperationFailedException("The item '" + key + "' names a " + dependency.DependencyType + ", which this cache does not support.");
        }
    }
}
