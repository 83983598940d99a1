/*
 * Loads caching modules into a running cache and answers queries about registered ones.
 * LoadModules walks the enabled modules in the cache's configuration and finds each one's registry
 * entry through ModuleConfigManager. It then loads the assembly from the module's folder, creates
 * the class with a CacheContext carrying the parameters, and keeps the module if it supports the
 * cache topology. The registration and lookup methods each build a fresh ModuleConfigManager,
 * which reloads the modules file first. GetModule, GetTotalModuleSize and Dispose work on the
 * modules held by this manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Extensibility.Configuration;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.FeatureUsageData;
using Alachisoft.NCache.Common.Module;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class CachingModuleManager: IDisposable
    {
        /// <summary>
        /// Keyed by module name ignoring case, so two configured names that differ only in case
        /// collide on Add.
        /// </summary>
        Dictionary<string, CachingModule> modules = new Dictionary<string, CachingModule>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Filled only after the dictionary Add succeeds, so a duplicate name never appears twice
        /// here.
        /// </summary>
        List<string> _configuredModules = new List<string>();

        /// <summary>
        /// list of modules currently loaded into cache
        /// </summary>
        public List<string> ConfiguredModules { get { return _configuredModules; } }

        /// <summary>
        /// Load modules specified in configuration.
        /// </summary>
        /// <param name="cacheInfo">Cache configuration</param>
        internal void LoadModules(CacheInfo cacheInfo, CacheRuntimeContext cacheContext)
        {
            Modules modulesConfig = cacheInfo.Configuration.Modules;
            // Constructing the manager reloads the modules file, so entries registered since the
            // last load are seen.
            ModuleConfigManager manager = new ModuleConfigManager();

            //Load external modules.
            if (modulesConfig.ExternalModules != null)
            {
                foreach (Alachisoft.NCache.Config.Dom.Module module in modulesConfig.ExternalModules)
                {
                    try
                    {
                        if (module.Enable)
                        {
                            // Usage is recorded before loading, so it counts even when the load
                            // then fails.
                            LogModuleFeatureUsage(module.ModuleName);
                            CachingModule cachingModule = LoadCachingModule(module.ModuleName, module.Parameters, manager.GetModuleConfiguration(module.ModuleName), cacheContext);
                            // A null module or null SupportedTopologies skips the module without
                            // an error or log entry.
                            if (cachingModule != null && cachingModule.SupportedTopologies != null)
                            {
                                if (cachingModule.SupportedTopologies.Contains(cacheContext.CacheTopology))
                                {
                                    modules.Add(module.ModuleName, cachingModule);
                                    _configuredModules.Add(module.ModuleName);
                                    cacheContext.NCacheLog.CriticalInfo("CachingModuleManager.LoadModules", module.ModuleName.ToUpper() + " module successfully loaded.");
                                }
                                else
                                {
                                    // The ConfigurationException catch below rethrows this, so a
                                    // topology mismatch stops loading of the remaining modules.
                                    throw new ConfigurationException(module.ModuleName + " could not be loaded as it does not support " + cacheContext.CacheTopology + " Topology.");
                                }
                            }
                        }
                    }
                    catch (ArgumentException e)
                    {
                        // ArgumentException is logged and loading moves on to the next module.
                        // This covers a duplicate-name Add, the missing-class error from
                        // LoadCachingModule, duplicate parameter names, and the
                        // ArgumentNullException raised when the loaded class does not derive from
                        // CachingModule. The duplicate case is recognised by its message text.
                        if (e.Message.Contains("An item with the same key has already been added"))
                        {
                            ConfigurationException configurationException = new ConfigurationException("A module with the name " + module.ModuleName + " has already been loaded");
                            cacheContext.NCacheLog.Error("CachingModuleManager.LoadModules", configurationException.ToString());
                        }
                        else
                        {
                            cacheContext.NCacheLog.Error("CachingModuleManager.LoadModules", e.ToString());
                        }
                    }
                    catch (ConfigurationException)
                    {
                        // Configuration errors, including a module missing from modules.ncconf and
                        // a bad IndexPath, end LoadModules with the original exception.
                        throw;
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        // The directory error's text goes into the message of a new
                        // ManagementException, with no inner exception.
                        throw new ManagementException("An error occurred while loading module " + module.ModuleName + " :" + e.ToString());
                    }
                    catch (Exception e)
                    {
                        cacheContext.NCacheLog.Error("CachingModuleManager.LoadModules", e.ToString());
                        // throw e rethrows the same exception object, but its stack trace then
                        // starts here.
                        throw e;
                    }
                }
            }
        }

        private void LogModuleFeatureUsage(string ModuleName)
        {
            // Ordinal, case-sensitive comparison with the Lucene module name.
            if (ModuleName.Equals(ModuleUtil.LUCENE_MODULE_NAME))
            {
                FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NCACHELUCENEMODULE).UpdateUsageTime();
            }
        }

        /// <summary>
        /// Gets the configuration of the caching module specified.
        /// </summary>
        /// <param name="moduleName">Caching module name</param>
        /// <returns>External module configuration</returns>
        public ExternalModuleConfiguration GetModuleConfigrution(string moduleName)
        {
            ModuleConfigManager configManager = new ModuleConfigManager();
            var config = configManager.GetModuleConfiguration(moduleName);

            if (config != null)
                return config;

            return null;
        }

        /// <summary>
        /// Register a caching module with the specified configuration.
        /// </summary>
        /// <param name="moduleConfiguration">External module configuration</param>
        public void RegisterCachingModule(ExternalModuleConfiguration moduleConfiguration)
        {
            // Modules already loaded by this manager are not touched; the new entry is picked up
            // by the next LoadModules call.
            ModuleConfigManager configMgr = new ModuleConfigManager();
            configMgr.RegisterCachingModule(moduleConfiguration);
        }

        /// <summary>
        /// Gets the instance of the loaded module
        /// </summary>
        /// <param name="moduleName"></param>
        /// <returns></returns>
        public CachingModule GetModule(string moduleName)
        {      
            CachingModule module = null;
            // Lookup ignores case; returns null when the module was not loaded.
            modules.TryGetValue(moduleName, out module);
            return module;
        }
        
        /// <summary>
        /// Gives list of all the configured modules
        /// </summary>
        /// <returns></returns>
        public List<ExternalModuleConfiguration> GetAllConfiguredModules()
        {
            // Lists every entry in the modules file, whether or not it is loaded here;
            // ConfiguredModules holds only the loaded names.
            ModuleConfigManager configMgr = new ModuleConfigManager();
            ModuleConfiguration modules = configMgr.GetAllConfiguredModules();

            List<ExternalModuleConfiguration> configuredModules = new List<ExternalModuleConfiguration>();
            if (modules != null && modules.ExternalModules != null)
            {
                foreach (var module in modules.ExternalModules)
                {
                    configuredModules.Add(configMgr.GetModuleConfiguration(module.ModuleName));
                }
            }

            return configuredModules;
        }

        /// <summary>
        /// Closes all the modules
        /// </summary>
        public void Dispose()
        {
            try
            {
                // One try wraps the whole loop, so an exception from one module's Dispose ends the
                // loop and is discarded.
                foreach (var module in modules)
                    module.Value.Dispose();          
            }
            catch (Exception){}
        }

        private CachingModule LoadCachingModule(string moduleName, Alachisoft.NCache.Config.Dom.Parameter[] parameters, ExternalModuleConfiguration moduleConfiguration, CacheRuntimeContext cacheContext)
        {
            // Every enabled module needs an entry in the modules file; otherwise loading fails
            // with ConfigurationException.
            if (moduleConfiguration == null)
                throw new ConfigurationException(moduleName + " does not exist in modules.ncconf");

            ValidateIndexPath(parameters);

            // For a module named m with assembly m.dll, the path is ModulesDir, then m, then
            // m.dll.
            string assemblyPath = Path.Combine(Path.Combine(AppUtil.ModulesDir, moduleName), moduleConfiguration.AssemblyName);

            Type moduleType = null;
            Type loadedType = Assembly.LoadFrom(assemblyPath).GetType(moduleConfiguration.ClassName);
            if (loadedType == null)
                throw new ArgumentException("The Class " + moduleConfiguration.ClassName + " does not exist in the Assembly " + moduleConfiguration.AssemblyName);

            // If the type does not derive from CachingModule, moduleType stays null and
            // Activator.CreateInstance throws ArgumentNullException.
            if (typeof(CachingModule).IsAssignableFrom(loadedType))
                moduleType = loadedType;

            var moduleConfig = new ModuleConfig();

            if (parameters != null)
            {
                moduleConfig.Parameters = new Dictionary<string, string>();
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Dictionary.Add throws ArgumentException when two parameters share a name.
                    moduleConfig.Parameters.Add(parameters[i].Name, parameters[i].ParamValue);
                }
            }

            // Path points to the folder of the specific module. eg. Bin/Extensions/Modules/<module>
            moduleConfig.ModuleAssembliesPath = Path.Combine(AppUtil.ModulesDir, moduleName);

            CacheContext moduleContext = new CacheContext
            {
                CacheRuntimeContext = cacheContext,
                Config = moduleConfig
            };

            try
            {
                // Exceptions from the module's constructor arrive wrapped in
                // TargetInvocationException; the catch rethrows the inner one so callers see the
                // module's own exception type.
                return (CachingModule)Activator.CreateInstance(moduleType, new object[] { moduleContext });
            }
            catch (Exception e)
            {
                if (e.InnerException != null) throw e.InnerException;
                throw;
            }
        }


        /// <summary>
        /// Calculates the total size/load of all modules on Cache configured
        /// </summary>
        /// <returns>total load on Cache from modules</returns>
        public long GetTotalModuleSize()
        {
            long totalModuleSize = 0;
           

            if (modules != null)
            {
                foreach (var module in modules)
                {
                    // Adds up each loaded module's ModuleSize; with none loaded the total is 0.
                    totalModuleSize += module.Value.ModuleSize;
                }
            }

            return totalModuleSize;
        }

        /// <summary>
        /// A check performed to assure a valid path is set in index path
        /// </summary>
        /// <param name="parameters"></param>
        private void ValidateIndexPath(Alachisoft.NCache.Config.Dom.Parameter[] parameters)
        {
            if (parameters == null)
                return;

            for (int i = 0; i < parameters.Length; i++)
            {
                // Only a parameter named exactly IndexPath, with that casing, is checked.
                if (parameters[i].Name.Equals("IndexPath"))
                {
                    try
                    {
                        // When service is started by SmartClient, this environment variable does not exist, therefore expand it
                        // by defining environment variable on system level
                        string expandedPath = Environment.ExpandEnvironmentVariables(parameters[i].ParamValue);
                        // Environment variables in the value are expanded first, so %TEMP%
                        // resolves against this process's environment. A missing absolute path is
                        // created, and a missing relative path is rejected.
                        if (!Directory.Exists(expandedPath))
                        {
                            if (AppUtil.IsFullPath(expandedPath))
                            {
                                Directory.CreateDirectory(expandedPath);
                            }
                            else
                            {
                                throw new ConfigurationException("The given IndexPath: '" + expandedPath + "' is not a valid path. Please provide an absolute path.");
                            }

                        }
                    }
                    catch (Exception exc)
                    {
                        // Every failure, including the relative-path error above, is wrapped
                        // again, so its message reads "Error: The given IndexPath: ...".
                        throw new ConfigurationException("Error: " + exc.Message, exc);
                    }
                }

            }
        }

        
    }
}
