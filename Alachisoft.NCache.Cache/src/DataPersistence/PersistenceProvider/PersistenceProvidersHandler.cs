/*
 * Loads the persistence providers assembly once, in the static constructor, and forwards each
 * public operation to a static method of a factory type inside it, found by name through
 * reflection. The assembly path depends on the platform. On Linux it comes from the lib folder
 * under the install directory. Otherwise the registry is scanned for an installed .NET Framework
 * of at least 4.7.2 before the service folder is used. Connection strings are Base64 decoded and
 * decrypted before four of the six calls that take one. The static OS, version and install fields
 * are written during that one-time load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.DataPersistence;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.DataPersistence.PersistenceProvider
{
    /// <summary>
    /// This class is a wrapper for PersisenceProvider.
    /// </summary>
    public class PersistenceProvidersHandler
    {
        /// <summary>
        /// Defaults to Windows and switches to UNIX only when the runtime reports Linux; it is set
        /// before the assembly path is chosen.
        /// </summary>
        private static OSInfo currentOS = OSInfo.WINDOWS;

        private static IDataPersistenceProvider persistenceProviderInstance = null;

        private static object providerFactory = null;

        private const string Persistence_Providers_Assembly_Name = "Alachisoft.NCache.PersistenceProviders.dll";

        /// <summary>
        /// Folder used for the assembly on Windows, computed from the install directory when the
        /// type initializes.
        /// </summary>
        private static string path = Path.Combine(AppUtil.InstallDir, "bin", "service");

        /// <summary>
        /// Registry subkey under the local machine hive whose child keys are scanned for a .NET
        /// Framework component entry.
        /// </summary>
        private static string componentsKeyName = @"SOFTWARE\Microsoft\Active Setup\Installed Components";

        private static string componentName;

        /// <summary>
        /// Holds the version text of the component most recently examined; GetNETFrameworkVersion
        /// writes it and CheckVersion reads it, so the two share state through this field.
        /// </summary>
        private static string version;

        /// <summary>
        /// Set only by CheckVersion. It stays false when no matching component passes, and then no
        /// Windows assembly path is built.
        /// </summary>
        private static bool isInstalled = false;

        /// <summary>
        /// Full name of the factory type that every public method looks up in the loaded assembly.
        /// </summary>
        private static string typeName = "Alachisoft.NCache.PersistenceProviders.PersistenceProviderFactory";

        private static Assembly _persistenceProvidersAssembly = null;
        /// <summary>
        /// Runs once, before the first use of any static member. If loading throws, the runtime
        /// wraps the exception in a TypeInitializationException, and every later use of this type
        /// fails the same way.
        /// </summary>
        static PersistenceProvidersHandler()
        {
            _persistenceProvidersAssembly = LoadPersistenceProvidersAssembly();
        }
        internal static IDataPersistenceProvider GetPersistenceProvider(PersistenceConfiguration persistenceConfiguration, ILogger logger = null)
        {
            // The factory type is resolved again on each call rather than cached. Invoke with a
            // null target calls a static method, and the argument array is positional.
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Each call creates a new provider with the test-connection flag set to False and the
            // database opened rather than created. The as-cast yields null when the result is not
            // an IDataPersistenceProvider.
            return factoryType.GetMethod("CreatePersistenceProvider").Invoke(null,
                                        new object[] {
                                                            persistenceConfiguration.StoreName,
                                                            GetDecryptedConnectionString(persistenceConfiguration.ConnectionString),
                                                            persistenceConfiguration.ProviderType,
                                                            persistenceConfiguration.CacheSize,
                                                            PersistenceProviderTestConnection.False,
                                                            string.Empty, logger,
                                                            OpenDatabaseMode.OpenDatabase
                                                        }) as IDataPersistenceProvider;
        }


        public static PersistenceConnectionTest TestPersisenceProviderConnection(PersistenceProviderTestConnection testConnection, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Unlike GetPersistenceProvider, this uses a direct cast, so a non-null result of an
            // unrelated type throws InvalidCastException.
            return (PersistenceConnectionTest)factoryType.GetMethod("TestPersisenceHandlerConnection").Invoke(null, new object[]
                                                                                               { testConnection,
                                                                                                 createNewStore,
                                                                                                 storeName,
                                                                                                 persistenceProviderType,
                                                                                                 parameters
                                                                                               });
        }

        public static PersistenceConnectionTest CreatePersistenceProvider(bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Parameters are forwarded exactly as given; nothing is decrypted on this path.
            return (PersistenceConnectionTest)factoryType.GetMethod("CreatePersistenceProviderHandler").Invoke(null,
                                                                                            new object[]
                                                                                            {   createNewStore,
                                                                                                storeName,
                                                                                                persistenceProviderType,
                                                                                                parameters
                                                                                            });
        }

        /// <summary>
        /// Tests the connection of this node with the persistence store through the provider factory.
        /// </summary>
        public static void TestNodeConnectionWithPersisenceProvider(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // The connection string is decrypted before the call, and any value the factory method
            // returns is discarded.
            factoryType.GetMethod("TestNodeConnectionWithPersisenceProvider").Invoke(null, new object[]
                                                                                                {   storeName,
                                                                                                    persistenceProviderType,
                                                                                                    GetDecryptedConnectionString(connectionString),
                                                                                                    cacheName
                                                                                                });
        }

        public static void DestroyPersistenceProvider(string storeName, string connectionString, PersistenceProviderType persistenceProviderType, string cacheName)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Here the connection string comes before the provider type in the array, while
            // RemovePersistenceOwnershipInfo below passes them the other way round; keep each
            // array's order when editing.
            factoryType.GetMethod("DestroyPersisenceHandler").Invoke(null, new object[]
                                                                                                {   storeName,
                                                                                                    GetDecryptedConnectionString(connectionString),
                                                                                                    persistenceProviderType,  
                                                                                                    cacheName
                                                                                                });
        }

        public static bool RemovePersistenceOwnershipInfo(string storeName, string connectionString, PersistenceProviderType persistenceProviderType, string cacheName)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Convert.ToBoolean turns a null result into false, so a method that returns nothing
            // reads as false.
            return Convert.ToBoolean(factoryType.GetMethod("RemovePersistenceOwnershipInfo").Invoke(null, new object[]
                                                                                                {   storeName,
                                                                                                    persistenceProviderType,
                                                                                                    GetDecryptedConnectionString(connectionString),
                                                                                                    cacheName
                                                                                                }));
        }

        public static void ImportPersistenceData(EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId,PersistenceProviderType providerType, string storeName, string connectionString, string path, EXIMFormat format, CSVConfig csvConfig)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // The connection string is forwarded as received, without the decryption that the
            // provider, test, destroy and ownership methods apply.
            factoryType.GetMethod("ImportPersistenceData").
                Invoke(null, new object[] { cacheEncryptionConfig, userName, password, cacheId, providerType, storeName, connectionString, path, format, csvConfig });

        }
        public static void ExportPersistenceData(string userName, string password, string cacheId, PersistenceProviderType providerType, string storeName, string connectionString, string path, string type, bool showAllTypes, bool includeMetadata)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // As with import, the connection string is passed through unchanged, and the export
            // options follow the path in the array.
            factoryType.GetMethod("ExportPersistenceData").
                Invoke(null, new object[] { userName, password, cacheId, providerType, storeName, connectionString, path, type, showAllTypes, includeMetadata });
        }

        public static ProgressBarResult GetMigrationJobPercentage(string cacheId)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Progress is looked up by cache id alone, and the result is cast directly to
            // ProgressBarResult.
            return (ProgressBarResult)factoryType.GetMethod("GetMigrationJobPercentage").Invoke(null, new object[] { cacheId });
        }

        public static void StopMigrationJob(string cacheId)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            factoryType.GetMethod("StopMigrationJob").Invoke(null, new object[] { cacheId });
        }

        public static EXIMFormat ValidateReadAccess(string userName, string password, string path)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            // Returns the factory's result cast to EXIMFormat.
            return (EXIMFormat)factoryType.GetMethod("ValidateReadAccess").Invoke(null, new object[] { userName, password, path });
        }

        public static void ValidateWriteAccess(string userName, string password, string path)
        {
            Type factoryType = _persistenceProvidersAssembly.GetType(typeName);

            factoryType.GetMethod("ValidateWriteAccess").Invoke(null, new object[] { userName, password, path });
        }

        /// <summary>
        /// Chooses the assembly path by platform and loads it. It is called once, from the static
        /// constructor.
        /// </summary>
        private static Assembly LoadPersistenceProvidersAssembly()
        {
            // Only Linux changes the OS flag; any other platform keeps the Windows default and
            // goes through the registry check.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                currentOS = OSInfo.UNIX;
            }

            string assemblyPath = string.Empty;

            if (currentOS == OSInfo.WINDOWS)
            {
                // Works only through side effects, filling version and isInstalled for the check
                // below.
                GetNETFrameworkVersion();

                if (isInstalled)
                {
                    assemblyPath = Path.Combine(path, Persistence_Providers_Assembly_Name);
                }
                else
                {
                    // Only an error event is logged in this branch, and assemblyPath keeps its
                    // empty value.
                    AppUtil.LogEvent("PersistenceProvider", ".NET Frameowrk of Version 4.7.2 or greater must be installed to start the persistence store.", EventLogEntryType.Error, 1, 1017, true);
                }
            }
            else if (currentOS == OSInfo.UNIX)
            {
                assemblyPath = Path.Combine(AppUtil.InstallDir, "lib",
                    Persistence_Providers_Assembly_Name);
            }

            return Assembly.LoadFrom(assemblyPath);
        }

        /// <summary>
        /// Walks the installed-component subkeys and checks only those whose default value contains
        /// .NET Framework and whose comma-separated Version has at least three parts. The scan
        /// stops at the first component that passes CheckVersion.
        /// </summary>
        private static void GetNETFrameworkVersion()
        {
            RegistryKey componentKey = Registry.LocalMachine.OpenSubKey(componentsKeyName);

            string[] subKeyNames = componentKey.GetSubKeyNames();

            for (int i = 0; i < subKeyNames.Length; i++)
            {
                string subKeyName = subKeyNames[i];

                RegistryKey subKey = componentKey.OpenSubKey(subKeyName);

                // GetValue(null) reads the subkey's default value; subkeys without one give null
                // and are skipped.
                componentName = (string)subKey.GetValue(null);

                if (componentName != null)
                {
                    if (componentName.IndexOf(".NET Framework") >= 0)
                    {
                        version = (string)subKey.GetValue("Version");

                        if (version != null)
                        {
                            // Splitting on commas, for example "4,7,2" gives three parts, which is
                            // enough for CheckVersion to read index 2.
                            string[] versions = version.Split(new char[] { ',' }, StringSplitOptions.None);

                            if (versions.Length >= 3)
                            {
                                // A failing component leaves isInstalled false, and the loop moves
                                // on to the next subkey.
                                CheckVersion();

                                if (isInstalled)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void CheckVersion()
        {
            // Every part is parsed, so a non-numeric part makes double.Parse throw.
            double[] versionsAsDouble = Array.ConvertAll<string, double>(version.Split(new char[] { ',' }, StringSplitOptions.None), double.Parse);

            // Compares major, minor and patch against 4.7.2. "4,7,2" passes (4 == 4, 7 == 7, 2 >=
            // 2), "4,8,0" passes on minor 8 > 7, "5,0,0" passes on major, and "4,6,9" fails.
            if (versionsAsDouble[0] > 4 || (versionsAsDouble[0] == 4 && (versionsAsDouble[1] > 7 || (versionsAsDouble[1] == 7 && versionsAsDouble[2] >= 2))))
            {
                isInstalled = true;
            }
            else
            {
                isInstalled = false;
            }
        }

        private static string GetDecryptedConnectionString(string encConnectionString)
        {
            // The stored value is Base64 text, decoded to bytes before EncryptionUtil.Decrypt.
            // Null input throws ArgumentNullException and malformed text throws FormatException
            // from Convert.FromBase64String.
            return EncryptionUtil.Decrypt(Convert.FromBase64String(encConnectionString));
        }
    }
}
