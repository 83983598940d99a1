/*
 * Creates and initializes data-persistence providers, and gives one static entry point for store
 * handling and data migration. CreatePersistenceProvider handles the LiteDB provider type. It
 * splits a semicolon-separated connection string and chooses a plain or a credentialed LiteDB
 * provider. It then fills a settings dictionary with cache size, path, connection-test option and
 * server count, and calls Initialize with the store name before handing the provider back. The
 * other methods pass their arguments unchanged to PersistenceHandler or DataMigrationHandler. The
 * only state is a set of fixed names, and the SQL Server helper uses two of them when it creates
 * its tables.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.PersistenceProviders.LiteDB;
using Alachisoft.NCache.PersistenceProviders.Management;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.PersistenceProviders
{
    
    public class PersistenceProviderFactory
    {
        public static readonly string StoredProcedureName = "UpdateOrInsertInTable";
        /// <summary>
        /// Name of the cache-entry table, used by the SQL Server setup text for its existence check
        /// and CREATE TABLE. StringConstants.tableName holds the same text for the query builders,
        /// so the two must stay equal, as must MetaDataTableName and
        /// StringConstants.metaInfoTableName.
        /// </summary>
        public static readonly string PersistenceTableName = "nc_cache_entries";
        public static readonly string MetaDataTableName = "nc_meta_info";
        public static readonly string MetaDataXmlName = "MetaItems";
        public static readonly string PersistenceXmlName = "CacheItems";
        
        #region [For SyncAndAsyncDataPersistence]
        
        /// <summary>
        /// For the LiteDB type the connection string reads path;[domain\]user;password, and only
        /// the path is compulsory. For example, "D:\store;DOM\svc;pw" gives path "D:\store",
        /// user_id "DOM", user_id_password "svc" and password "pw", and leads to the credentialed
        /// provider.
        /// </summary>
        public static IDataPersistenceProvider CreatePersistenceProvider(string storeName, string connectionString, PersistenceProviderType providerType, long cacheSize = 0, PersistenceProviderTestConnection testConnection = PersistenceProviderTestConnection.DontTestConnection, string cacheServerCount = "", ILogger logger = null, OpenDatabaseMode databaseMode = OpenDatabaseMode.SharedReadWrite)
        {
            Dictionary<string, string> configParms = new Dictionary<string, string>();
            IDataPersistenceProvider dataPersistenceProvider = null;

            if (providerType == PersistenceProviderType.LiteDB)
            {
                string path = null;
                string user_id = null;
                string user_id_password = null;
                string password = null;

                // A null or blank connection string reaches the ConfigurationException in the else
                // branch, before any provider is built.
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    var parameters = connectionString.Split(';');
                    if (parameters.Length > 0)
                    {
                        // 1st compulsory param is path
                        path = parameters[0];
                    }
                    if (parameters.Length > 1)
                    {
                        user_id_password = parameters[1];
                        // A backslash splits domain from user name and only the first two pieces
                        // are kept. With no backslash the whole segment stays as the user name and
                        // user_id stays null.
                        var computerUser = user_id_password.Split('\\');
                        if (computerUser.Length > 1)
                        {
                            user_id = computerUser[0];
                            user_id_password = computerUser[1];
                        }
                    }
                    if (parameters.Length > 2)
                    {
                        password = parameters[2];
                    }

                    // CacheSize is recorded as text, so the default of 0 becomes "0".
                    configParms["CacheSize"] = cacheSize.ToString();
                    // A path segment of only spaces, or a string starting with ';', leaves no path
                    // and is rejected here.
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        configParms["Path"] = path;
                    }
                    else 
                    {
                        throw new ConfigurationException($"UNC path not configured for {providerType} provider");
                    }

                    // With no user part the plain provider is used, and a third segment is ignored
                    // even if present.
                    if (string.IsNullOrWhiteSpace(user_id) && string.IsNullOrWhiteSpace(user_id_password))
                    {
                        dataPersistenceProvider = new LiteDBProvider(databaseMode: databaseMode, logger: logger);
                    }
                    else
                    {
                        // Once any user part is present, both user name and password must be
                        // non-blank, while the domain part may still be null.
                        if (string.IsNullOrWhiteSpace(user_id_password) || string.IsNullOrWhiteSpace(password))
                        {
                            throw new ConfigurationException("User name or password not specified.");
                        }

                        dataPersistenceProvider = new SecureLiteDBProvider(user_id, user_id_password, password, databaseMode, logger: logger);
                    }

                }
                else
                {
                    throw new ConfigurationException($"Connection string was null for {providerType} persistence store");
                }

                // The enum member name is stored, for example "DontTestConnection" by default.
                configParms["ConnectionOption"] = testConnection.ToString();

                configParms["CacheServerCount"] = cacheServerCount;
            }

            // Initialize runs only after the dictionary is complete, so the provider sees every
            // setting at once.
            dataPersistenceProvider.Initialize(storeName, configParms);

            return dataPersistenceProvider;
        }

        #endregion
       
        #region [For DataPersistenceProvider]

        /// <summary>
        /// Each method in this region forwards its arguments unchanged to the matching
        /// PersistenceHandler method and returns its result where there is one.
        /// </summary>
        public static Common.DataPersistence.PersistenceConnectionTest TestPersisenceHandlerConnection(PersistenceProviderTestConnection testConnection, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            return PersistenceHandler.TestPersisenceHandlerConnection(testConnection, createNewStore, storeName, persistenceProviderType, parameters);
        }
        public static Common.DataPersistence.PersistenceConnectionTest CreatePersistenceProviderHandler(bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            return PersistenceHandler.CreatePersistenceProviderHandler(createNewStore, storeName, persistenceProviderType, parameters);
        }
        public static void TestNodeConnectionWithPersisenceProvider(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            PersistenceHandler.TestNodeConnectionWithPersisenceProvider(storeName, persistenceProviderType, connectionString, cacheName);
        }

        public static void DestroyPersisenceHandler(string storeName, string connectionString, PersistenceProviderType persistenceProviderType, string cacheName)
        {
            PersistenceHandler.DestroyPersisenceHandler(storeName, connectionString, persistenceProviderType, cacheName);
        }

        public static bool RemovePersistenceOwnershipInfo(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            return PersistenceHandler.RemovePersistenceOwnershipInfo(storeName, persistenceProviderType, connectionString, cacheName);
        }
        #endregion

        #region [For Management]
        /// <summary>
        /// Import and export forward to DataMigrationHandler. Import also carries the cache
        /// encryption settings and CSV options, and export carries a type filter and a metadata
        /// flag.
        /// </summary>
        public static void ImportPersistenceData(Common.DataPersistence.EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId ,PersistenceProviderType providerType, string storeName,string connectionString, string path, EXIMFormat format, Common.DataPersistence.CSVConfig csvConfig)
        {
            DataMigrationHandler.Import(cacheEncryptionConfig, userName , password,cacheId,providerType, storeName, connectionString ,  path, format, csvConfig);
        }

        public static void ExportPersistenceData(string userName, string password, string cacheId,PersistenceProviderType providerType, string storeName, string connectionString, string path, string type, bool showAllTypes, bool includeMetadata)
        {
            DataMigrationHandler.ExportPersistenceData(userName, password, cacheId,providerType, storeName, connectionString, path, type, showAllTypes, includeMetadata);
        }

        /// <summary>
        /// Progress lookup and stopping are keyed by the cache id passed in.
        /// </summary>
        public static Common.ProgressBarResult GetMigrationJobPercentage(string cacheId)
        {
            return DataMigrationHandler.GetPercentageCompleted(cacheId);
        }

        public static void StopMigrationJob(string cacheID)
        {
            DataMigrationHandler.StopMigrationJob(cacheID);
        }

        /// <summary>
        /// The read check returns the handler's EXIMFormat for the path, while the write check
        /// returns nothing.
        /// </summary>
        public static EXIMFormat ValidateReadAccess(string userName, string password, string path)
        {
            return DataMigrationHandler.ValidateReadAccess(userName, password, path);
        }

        public static void ValidateWriteAccess(string userName, string password, string path)
        {
            DataMigrationHandler.ValidateWriteAccess(userName, password, path);
        }
        #endregion
    }
}
