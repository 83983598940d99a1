/*
 * Keeps the registered caching modules in a static ModuleConfiguration and mirrors it to a modules
 * file under the installation's config folder. Each new ModuleConfigManager reloads that file
 * through LoadConfiguration, which first writes a file if none exists, so all instances share one
 * static state that the latest construction refreshes from disk. RegisterCachingModule adds or
 * replaces an entry in memory and then rewrites the whole file; lookups read only the in-memory
 * copy. Failures clear the cached file path and surface as ManagementException.
 */
using System;
using System.IO;
using System.Text;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Extensibility.Configuration
{

    internal class ModuleConfigManager
    {
        internal static String ENDSTRING = "\r\n";
        /// <summary>
        /// Held by SaveConfiguration while it rewrites the file.
        /// </summary>
        private static object _lock = new object();

         /// <summary>
        /// Loads the module configuration
        /// </summary>
        public ModuleConfigManager() 
        {
            LoadConfiguration();
        }

        /// <summary>
        /// Register a new Caching Module 
        /// </summary>        
        /// <param name="config">contains configuration of the module which will stored in the module.conf file</param>
        public void RegisterCachingModule(ExternalModuleConfiguration config)
        {
            try
            {
                // Recomputes the path because a failure in an earlier call may have cleared it;
                // throws if the installation folder is unknown.
                CombinePath();

                if (_configuration == null)
                {
                    _configuration = new ModuleConfiguration();
                }

                if (_configuration.ExternalModules != null)
                {
                    ExternalModuleConfiguration[] externalModules = _configuration.ExternalModules;
                    // Matching ignores case, so registering "Lucene" while "lucene" is stored
                    // replaces that entry instead of adding a second one.
                    int moduleIndex = GetExistingModuleIndex(config.ModuleName);

                    if (moduleIndex == -1)
                    {
                        // Array.Resize allocates a new array and repoints only the local variable,
                        // which is why the result is assigned back to
                        // _configuration.ExternalModules below. With two modules stored and a new
                        // name, the array grows to three and config lands at index 2.
                        Array.Resize(ref externalModules, externalModules.Length + 1);

                        externalModules[externalModules.Length - 1] = config;
                        _configuration.ExternalModules = externalModules;
                    }
                    else
                    {
                        _configuration.ExternalModules[moduleIndex] = config;
                    }
                }
                else
                {
                    ExternalModuleConfiguration[] externalModules = new ExternalModuleConfiguration[1];

                    externalModules[0] = config;
                    _configuration.ExternalModules = externalModules;
                }
                
                SaveConfiguration();                
            }
            catch (ManagementException)
            {
                // Clearing the path makes the next SaveConfiguration or LoadXml rebuild it through
                // CombinePath.
                ModuleConfigManager.c_configFileName = "";
                //already formatted
                throw;
            }
            catch (Exception e)
            {
                ModuleConfigManager.c_configFileName = "";
                //not formatted and need to be formatted.
                throw new ManagementException(e.Message, e);
            }
        }


        /// <summary>
        /// Get a specified caching module
        /// </summary>
        /// <param name="ModuleName">Name of the module</param>
        /// <returns>External Module configuration</returns>
        public ExternalModuleConfiguration GetModuleConfiguration(string ModuleName)
        {
            if (_configuration != null && _configuration.ExternalModules != null)
            {
                foreach (ExternalModuleConfiguration config in _configuration.ExternalModules)
                {
                    // Exact, case-sensitive comparison, unlike GetExistingModuleIndex; the first
                    // match wins, and null is returned when nothing matches or nothing is loaded.
                    if (config.ModuleName == ModuleName)
                    {
                        return config;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get list of all the modules
        /// </summary>
        /// <returns></returns>
        public ModuleConfiguration GetAllConfiguredModules()
        {
            // Returns the shared static object itself, so a caller's changes to it alter what
            // every manager instance sees until the next reload.
            return _configuration;
        }

        /// <summary>
        /// Initialize module configuration
        /// </summary>
        public static void LoadConfiguration()
        {
            try
            {
                CombinePath();

                // A missing file is created from the current in-memory configuration, or from an
                // empty one, so LoadXml below always has a file to read.
                if (!File.Exists(c_configFileName))
                {
                    if (_configuration == null)
                    {
                        _configuration = new ModuleConfiguration();
                    }

                    SaveConfiguration();
                }

                LoadXml();
            }
            catch (ManagementException)
            {
                ModuleConfigManager.c_configFileName = "";
                //already formatted.
                throw;
            }
            catch (Exception e)
            {
                ModuleConfigManager.c_configFileName = "";
                //not formatted.
                throw new ManagementException(e.Message, e);
            }
        }



        private static void LoadXml()
        {
            if (string.IsNullOrEmpty(c_configFileName))
            {
                CombinePath();
            }

            ConfigurationBuilder builder = new ConfigurationBuilder(c_configFileName);
            builder.RegisterRootConfigurationObject(typeof(ModuleConfiguration));
            builder.ReadConfiguration();

            ModuleConfiguration tempConfig = null;

            if (builder.Configuration != null && builder.Configuration.Length > 0)
            {
                foreach (object conf in builder.Configuration)
                {
                    // Only the first object the builder returns is used; if it is not a
                    // ModuleConfiguration, the as cast gives null and the fallback below applies.
                    tempConfig = conf as ModuleConfiguration;
                    break;
                }
            }

            _configuration = tempConfig;

            // After this, _configuration is never null, though its ExternalModules may be.
            if (_configuration == null)
            {
                _configuration = new ModuleConfiguration();
            }
        }

        /// <summary>
        /// Writes the configuration file after configuring new module
        /// </summary>
        public static void SaveConfiguration()
        {
            if (c_configFileName == null || c_configFileName == "")
            {
                CombinePath();
            }

            bool fileLocked = false;
           
            FileStream file = null;
            StreamWriter tw = null;
            try
            {
                // Monitor.Enter blocks until the lock is taken and then sets fileLocked to true,
                // so the loop body runs once.
                while (!fileLocked)
                {
                    // lock is associated only with thread
                    System.Threading.Monitor.Enter(_lock, ref fileLocked);
                    
                    // FileMode.Create truncates an existing file, so the file ends up holding only
                    // the XML from ToXml.
                    file = new FileStream(c_configFileName, FileMode.Create);
                    tw = new StreamWriter(file);
                    tw.Write(ToXml());
                    tw.Flush();
                }
            }
            catch (Exception e)
            {
                throw new ManagementException(e.Message, e);
            }
            finally
            {
                if (tw != null) tw.Close();
                if (file != null) file.Close();
                if (fileLocked)
                {
                    System.Threading.Monitor.Exit(_lock); // release lock
                }
            }
        }


        private static string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            ConfigurationBuilder builder = new ConfigurationBuilder(new object[] { _configuration });
            builder.RegisterRootConfigurationObject(typeof(ModuleConfiguration));
            sb.Append(builder.GetXmlString());

            return sb.ToString();
        }

         /// <summary>
         /// Builds the path as the installation folder, then config, then modules.ncconf, creating
         /// the config folder when it is missing. Throws ManagementException when
         /// AppUtil.InstallDir is null or empty.
         /// </summary>
         private static void CombinePath()
        {
            c_configDir = AppUtil.InstallDir;

            if ((c_configDir == null) || (c_configDir.Length == 0))
            {
                throw new ManagementException("Missing installation folder information");
            }

            c_configDir = Path.Combine(c_configDir, DIRNAME);
            if (!Directory.Exists(c_configDir))
            {
                Directory.CreateDirectory(c_configDir);
            }

            c_configFileName = Path.Combine(c_configDir, FILENAME);
        }


        /// <summary>
        /// Linear scan for a case-insensitive name match, returning -1 when there is none; callers
        /// must ensure ExternalModules is not null first.
        /// </summary>
        private int GetExistingModuleIndex(string ModuleName)
        {
            for (int i = 0; i < _configuration.ExternalModules.Length; i++)
            {
                if (String.Equals(_configuration.ExternalModules[i].ModuleName, ModuleName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private static ModuleConfiguration _configuration = null;

        /// <summary>
        /// C# runs static initializers in textual order, so these two start out null because
        /// DIRNAME and FILENAME below are still unassigned; CombinePath sets both before they are
        /// used.
        /// </summary>
        private static string c_configDir = DIRNAME;
        private static string c_configFileName = FILENAME;

        private static string DIRNAME = "config";
        private static string FILENAME = "modules.ncconf";
    }
}
