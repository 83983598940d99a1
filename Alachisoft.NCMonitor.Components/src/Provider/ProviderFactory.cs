/*
 * The constructor reads the providers file once into a case-insensitive name table, and
 * GetProvider builds providers from it by reflection, sharing one per name unless a new instance
 * is asked for. Instance is built with the default path when the type is first used, so an
 * exception from that constructor surfaces as a TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.DOM.Provider;

namespace Alachisoft.NCMonitor.Components.Provider
{
    /// <summary>
    /// Makes the providers that <c>config/ncmonitor-providers.xml</c> (beside the program) names:
    /// each one from its assembly and class, initialized with its init-args.
    /// </summary>
    public class ProviderFactory
    {
        public const string ConfigFileName = "ncmonitor-providers.xml";

        private static readonly ProviderFactory s_instance = new ProviderFactory();
        private readonly Dictionary<string, ProviderItemConfig> _configs = new Dictionary<string, ProviderItemConfig>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IProvider> _providers = new Dictionary<string, IProvider>(StringComparer.OrdinalIgnoreCase);

        public static ProviderFactory Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// With a base directory of C:\App\ this reads C:\App\config\ncmonitor-providers.xml.
        /// </summary>
        public ProviderFactory() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", ConfigFileName))
        {
        }

        public ProviderFactory(string configFile)
        {
            // Registers init-args as a dynamic section of type ControllerConfig before the file is
            // read, matching the cast in NCacheProvider.Initialize.
            ConfigurationBuilder.RegisterDynamicSection("init-args", typeof(ControllerConfig));
            ConfigurationBuilder builder = new ConfigurationBuilder(configFile);
            builder.RegisterRootConfigurationObject(typeof(ProvidersConfig));
            builder.ReadConfiguration();
            // A null configuration or provider list counts as empty; across all roots, a later
            // name in any letter case replaces an earlier one.
            foreach (object root in builder.Configuration ?? new object[0])
                foreach (ProviderItemConfig item in ((ProvidersConfig)root).Providers ?? new ProviderItemConfig[0])
                    _configs[item.Name] = item;
        }

        /// <summary>
        /// The named provider; a new one when <paramref name="newInstance"/> is set, otherwise the
        /// one this factory made before. Null when no provider of that name is configured.
        /// </summary>
        public IProvider GetProvider(string name, bool newInstance)
        {
            lock (_providers)
            {
                IProvider provider;
                if (!newInstance && _providers.TryGetValue(name, out provider))
                    return provider;

                ProviderItemConfig config;
                if (!_configs.TryGetValue(name, out config))
                    return null;

                // Built under the lock, so a shared provider is made at most once per name; a
                // failed load caches nothing.
                provider = (IProvider)Activator.CreateInstance(Assembly.Load(config.AssemblyName).GetType(config.ClassName, true));
                provider.Initialize(config.RunTimeConfig);
                if (!newInstance)
                    _providers[name] = provider;
                return provider;
            }
        }
    }
}
