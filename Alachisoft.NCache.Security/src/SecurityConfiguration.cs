/*
 * Locates configuration files on disk, looking first beside the executing assembly and then in the
 * config folder under the installation directory given by AppUtil.InstallDir. ConfigurationPath
 * resolves security.ncconf and ConfigurationPathAPI resolves config.ncconf. Each returns the first
 * path that exists and throws when neither location has the file.
 */
using Alachisoft.NCache.Common;
using System;
using System.IO;
using System.Reflection;


namespace Alachisoft.NCache.Security
{
    public class SecurityConfiguration
    {
        private static string s_configFileName = "";
        private static string s_configDir = "";
        private const string DIRNAME = "config";
        private const string FILENAME = "security.ncconf";
        private const string FILENAMEAPI = "config.ncconf";

        public SecurityConfiguration() { }

        /// <summary>
        /// Gets security file
        /// </summary>
        public static string ConfigurationPath
        {
            get
            {
                string filePath;

                // A copy next to the assembly takes precedence. If both bin/security.ncconf and
                // the installed config/security.ncconf exist, the bin copy is returned.
                filePath = GetFileLocalPath(FILENAME);
                if (filePath != null)
                {
                    return filePath;
                }

                filePath = GetFileGlobalPath(FILENAME, DIRNAME);
                if (filePath != null)
                {
                    return filePath;
                }
                // Callers get an exception, never null, when the file is in neither place.
                throw new Exception("Missing security config file ");
            }
        }


        /// <summary>
        /// Getting local config file for C# API in NCache.runtime
        /// </summary>
        public static string ConfigurationPathAPI
        {
            get
            {
                string filePath;
                // Same two-step search as ConfigurationPath, only for the API file name.
                filePath = GetFileLocalPath(FILENAMEAPI);
                if (filePath != null)
                {
                    return filePath;
                }

                filePath = GetFileGlobalPath(FILENAMEAPI, DIRNAME);
                if (filePath != null)
                {
                    return filePath;
                }
                throw new Exception("Missing config file ");
            }
        }

        /// <summary> Get Path of File that was stored in the assembly's path </summary>
        private static string GetFileLocalPath(string fileName)
        {
            // This is the location of this security assembly, so the search folder depends on
            // where that assembly is deployed, not on the current directory.
            FileInfo assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            string localFilePath = assemblyFile.DirectoryName + Path.DirectorySeparatorChar + fileName;
            if (File.Exists(localFilePath))
            {
                return localFilePath;
            }
            return null;
        }

        /// <summary> Get Path of File that was stored in the NCache's Install Path </summary>
        private static string GetFileGlobalPath(string fileName, string directoryName)
        {
            string ncacheInstallDir = AppUtil.InstallDir;
            string configDir = string.Empty, globalFilePath = string.Empty;

            // A missing install directory, config folder or file each yields null, which the
            // property getters turn into their exception.
            if (ncacheInstallDir == null) return null;

            configDir = Path.Combine(ncacheInstallDir, directoryName);
            if (!Directory.Exists(configDir)) return null;

            globalFilePath = Path.Combine(configDir, fileName);

            if (!File.Exists(globalFilePath))
                return null;

            return globalFilePath;
        }
    }
}
