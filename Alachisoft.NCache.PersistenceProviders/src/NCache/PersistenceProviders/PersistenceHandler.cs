/*
 * Opens data-persistence providers through PersistenceProviderFactory to create, verify,
 * connection-test, destroy or release persistence stores, and builds the connection strings those
 * providers need from a parameter dictionary. Ownership metadata (the owning cache's name and its
 * topology) is kept in a metadata dataset named by MetaInfoDatasetId. The public operations read
 * these entries before changing anything, so that a store already recorded for another cache or a
 * different topology is rejected with a ConfigurationException. Each operation opens its provider
 * inside a using block. Each metadata read or write builds a fresh DatasetIdentifier and releases
 * it with DisposeDataset in a finally block, so an entry is never held open across calls.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Exceptions;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Alachisoft.NCache.PersistenceProviders
{
    public static class PersistenceHandler
    {
        /// <summary>
        /// Checks that a store can be reached and, for an existing store, that it may be used by
        /// this cache. On success it returns the connection string encrypted and Base64-encoded.
        /// When createNewStore is true, only a connection test is made and no metadata is read or
        /// written. Otherwise the store is verified, the recorded topology and owner are compared
        /// with CacheType and CacheName, and the owner name is then written. This write is an
        /// Update when an owner is already recorded and an Insert when none is.
        /// </summary>
        internal static PersistenceConnectionTest TestPersisenceHandlerConnection(PersistenceProviderTestConnection testConnection, bool createNewStore,
            string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            PersistenceConnectionTest persistenceProviderConnectionTest = new PersistenceConnectionTest();
            // Built first, and it throws before any provider is opened.
            // GetPersistenceConnectionString calls parameters.Contains without a null check, so
            // parameters must be non-null here even though the lookups below test for null.
            string connectionString = GetPersistenceConnectionString(storeName, persistenceProviderType, parameters, createNewStore);

            string cacheName = string.Empty;
            string cacheType = string.Empty;
            if (parameters != null && parameters.Contains("CacheName"))
            {
                cacheName = parameters["CacheName"] as string;
            }
            if(parameters != null && parameters.Contains("CacheType"))
            {
                cacheType = parameters["CacheType"] as string;
            }

            string cacheServerCount = string.Empty;
            if (parameters != null && parameters.Contains("CacheServerCount"))
            {
                cacheServerCount = parameters["CacheServerCount"] as string;
            }

            // UpdateStoreOwnerName defaults to false, so the owner check runs unless the caller
            // asks to skip it. Convert.ToBoolean accepts a bool or the strings "true"/"false" in
            // any case, and throws on other strings.
            bool updateOwner = false;
            if (parameters != null && parameters.Contains("UpdateStoreOwnerName"))
            {
                updateOwner = Convert.ToBoolean(parameters["UpdateStoreOwnerName"]);
            }

            // The provider is opened in CreateStoreOrUseExisting mode with the caller's
            // test-connection mode and server count. It is disposed when the using block ends,
            // even if a check below throws.
            using (IDataPersistenceProvider persistenceProvider = PersistenceProviderFactory.CreatePersistenceProvider(storeName, connectionString, persistenceProviderType,
                0, testConnection, cacheServerCount, logger: null, OpenDatabaseMode.CreateStoreOrUseExisting))
            {
                if (createNewStore)
                {
                    persistenceProvider.TestConnection();
                }
                else
                {
                    //Performing Read and Delete for BucketCacheLoader
                    persistenceProvider.VerifyStore();

                    //Fetching ownership information.
                    var ownerTopology = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheType);
                    // A blank or missing recorded topology is accepted. Otherwise CacheType must
                    // match it ignoring case. For example, a recorded "clustered-cache" fails
                    // against an empty CacheType, because string.Empty does not equal it.
                    if (!string.IsNullOrWhiteSpace(ownerTopology) && !cacheType.Equals(ownerTopology, StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException("Topology of the existing persistence store does not match with the new persistence store.");

                    //Fetching ownership information and verifying whether persistence store already exist and having different owner.
                    if (!updateOwner)
                    {
                        // Runs only when UpdateStoreOwnerName was not set. With the flag set, the
                        // recorded owner is not checked and the owner-name write below overwrites
                        // it with this cache's name.
                        var ownerInfo = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);
                        if (!string.IsNullOrWhiteSpace(ownerInfo) && !cacheName.Equals(ownerInfo, StringComparison.InvariantCultureIgnoreCase))
                            throw new ConfigurationException($"Persistence store is already in use of another Cache \"{ownerInfo}\".");
                    }

                    //Storing ownership information.
                    StoreOwnerInfoInDB(MetaInfoDatasetId, persistenceProvider, cacheName, Enum.StoreOwnerInfo.OwnerCacheName);
                }

                // The encoding here is the inverse of the decoding in
                // GetPersistenceConnectionString. The returned value can therefore be passed back
                // later as the "ConnectionString" parameter.
                persistenceProviderConnectionTest.ConnectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(connectionString));
            }

            return persistenceProviderConnectionTest;
        }

        /// <summary>
        /// Creates a new store or adopts an existing one for this cache, and returns the plain
        /// connection string. A new store is created and tagged with the topology. An existing
        /// store must pass verification, the topology check, the owner check and the
        /// encryption-credential check. In both cases the cache name is then recorded as owner.
        /// </summary>
        internal static PersistenceConnectionTest CreatePersistenceProviderHandler(bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            PersistenceConnectionTest persistenceProviderConnectionTest = new PersistenceConnectionTest();
            string connectionString = GetPersistenceConnectionString(storeName, persistenceProviderType, parameters, createNewStore);

            string cacheName = string.Empty;
            string cacheTopology = string.Empty;
            if (parameters != null && parameters.Contains("CacheName"))
            {
                cacheName = parameters["CacheName"] as string;
            }
            if (parameters != null && parameters.Contains("CacheType"))
            {
                cacheTopology = parameters["CacheType"] as string;
            }
            // Opened in ReadWrite test mode with an empty server count, unlike the test method,
            // which passes through the caller's values.
            using (IDataPersistenceProvider persistenceProvider = PersistenceProviderFactory.CreatePersistenceProvider(storeName, 
                connectionString, persistenceProviderType, 0, PersistenceProviderTestConnection.ReadWrite, "", logger: null, OpenDatabaseMode.CreateStoreOrUseExisting))
            {
                if (createNewStore)
                {
                   // CreateStore must come before the topology entry is written, because that
                   // entry lives in the metadata dataset of the store being created. The owner
                   // name is written after the if/else, so both branches record it.
                   persistenceProvider.CreateStore();
                    //Storing ownership information.
                    StoreOwnerInfoInDB(MetaInfoDatasetId, persistenceProvider, cacheTopology, Enum.StoreOwnerInfo.OwnerCacheType);
                }
                else
                {
                    //Performing Read and Delete for BucketCacheLoader
                    persistenceProvider.VerifyStore();
                    //Fetching ownership information.
                    var ownerTopology = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheType);
                    // Same rule as in the test method: a blank recorded topology passes, and any
                    // other value must match CacheType ignoring case.
                    if (!string.IsNullOrWhiteSpace(ownerTopology) && !cacheTopology.Equals(ownerTopology, StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException("Topology of the existing persistence store does not match with the new persistence store.");

                    //Fetching ownership information
                    string ownerInfo = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);
                    // Here the owner check is not optional. A store recorded for a different cache
                    // name always throws, and a blank record lets this cache claim it.
                    if (!string.IsNullOrWhiteSpace(ownerInfo) && !cacheName.Equals(ownerInfo, StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException($"Persistence store is already in use of another Cache \"{ownerInfo}\".");

                    // Runs only for existing stores, after the ownership checks. A store that
                    // belongs to another cache therefore fails on ownership before its encryption
                    // settings are read.
                    VerifyEncryptionCredentials(parameters, persistenceProvider);
                }
                //Storing ownership information.
                StoreOwnerInfoInDB(MetaInfoDatasetId, persistenceProvider, cacheName, Enum.StoreOwnerInfo.OwnerCacheName);

                // Unlike TestPersisenceHandlerConnection, the connection string is returned as
                // plain text, not encrypted.
                persistenceProviderConnectionTest.ConnectionString = connectionString;
            }

            return persistenceProviderConnectionTest;
        }

        /// <summary>
        /// Used with an already known connection string to confirm that the store is reachable and
        /// belongs to cacheName. The recorded topology, when present, must be "clustered-cache".
        /// Nothing is written to the store.
        /// </summary>
        internal static void TestNodeConnectionWithPersisenceProvider(string storeName, PersistenceProviderType persistenceProviderType,
            string connectionString, string cacheName)
        {
            try
            {
                using (IDataPersistenceProvider persistenceProvider = PersistenceProviderFactory.CreatePersistenceProvider(storeName,
                    connectionString, persistenceProviderType, 0, PersistenceProviderTestConnection.NoOperation,"", logger: null, OpenDatabaseMode.CreateStoreOrUseExisting))
                {
                    persistenceProvider.VerifyStore();

                    //Fetching ownership information.
                    var ownerTopology = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheType);
                    // The expected topology is fixed to the literal "clustered-cache" rather than
                    // taken from a parameter. A blank recorded value still passes.
                    if (!string.IsNullOrWhiteSpace(ownerTopology) && !ownerTopology.Equals("clustered-cache", StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException("Topology of the existing persistence store does not match with the new persistence store.");
                    string ownerInfo = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);
                    if (!string.IsNullOrWhiteSpace(ownerInfo) && !cacheName.Equals(ownerInfo, StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException($"Persistence store is already in use of another Cache \"{ownerInfo}\".");
                }
            }
            catch (Exception ex)
            {
                // Every failure, ownership and topology mismatches included, surfaces as this
                // generic exception. The original is kept as InnerException.
                throw new Exception("Connection with persistence store failed.", ex);
            }
        }

        /// <summary>
        /// Destroys the store only when no owner is recorded or the recorded owner equals cacheName
        /// ignoring case. Any failure is rethrown as a new exception that carries only the original
        /// message text.
        /// </summary>
        internal static void DestroyPersisenceHandler(string storeName, string connectionString, PersistenceProviderType persistenceProviderType, string cacheName)
        {
            try
            {
                using (IDataPersistenceProvider persistenceProvider = PersistenceProviderFactory.CreatePersistenceProvider(storeName, connectionString,
                    persistenceProviderType, 0, PersistenceProviderTestConnection.NoOperation,"", logger: null, OpenDatabaseMode.CreateStoreOrUseExisting))
                {
                    //Fetching ownership information and verifying whether persistence store already exist and having different owner.
                    var ownerInfo = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);
                    if (!string.IsNullOrWhiteSpace(ownerInfo) && !cacheName.Equals(ownerInfo, StringComparison.InvariantCultureIgnoreCase))
                        throw new ConfigurationException($"Persistence store is already in use of another Cache \"{ownerInfo}\".");

                    // Reached only after the owner check passes, so a store recorded for another
                    // cache is never destroyed through this method.
                    persistenceProvider.Destroy();
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is copied into the new exception. The original exception and its
                // stack trace are not attached.
                throw new Exception($"Removing persisence handler failed. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the owner-name entry so that another cache can claim the store. It returns true
        /// on success. It returns false when the inner block fails, including when the store is
        /// owned by another cache. It throws only if opening or disposing the provider fails.
        /// </summary>
        internal static bool RemovePersistenceOwnershipInfo(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            try
            {
                using (IDataPersistenceProvider persistenceProvider = PersistenceProviderFactory.CreatePersistenceProvider(storeName, connectionString,
                    persistenceProviderType, 0, PersistenceProviderTestConnection.NoOperation,"", logger: null, OpenDatabaseMode.CreateStoreOrUseExisting))
                {
                    try
                    {
                        //Fetching ownership information and verifying whether persistence store already exist and having different owner.
                        var ownerInfo = FetchOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);
                        if (!string.IsNullOrWhiteSpace(ownerInfo) && !cacheName.Equals(ownerInfo, StringComparison.InvariantCultureIgnoreCase))
                            throw new ConfigurationException($"Persistence store is in ownership of another Cache \"{ownerInfo}\".");

                        // Only the owner-name entry is removed. The recorded topology stays, so a
                        // later owner must still use a matching topology.
                        RemoveOwnerInfoFormDB(MetaInfoDatasetId, persistenceProvider, Enum.StoreOwnerInfo.OwnerCacheName);

                        return true;
                    }
                    catch (Exception)
                    {

                        // The ownership ConfigurationException thrown above is caught here as well
                        // and turned into false. A caller cannot tell a foreign owner apart from a
                        // storage error.
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner try, such as when creating the provider.
                // Only the message text is kept.
                throw new Exception($"Removal of store ownership info failed. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses connString with SqlConnectionStringBuilder, so a malformed string throws here.
        /// For a new store, the catalog is replaced: "Data Source=s;Initial Catalog=old" with
        /// dbName "st1" becomes "...Initial Catalog=st1". For an existing store, the string is
        /// returned re-serialized but must already name a catalog.
        /// </summary>
        private static string UpdateInitialCatalog(string connString, string dbName, bool createNewStore)
        {
            SqlConnectionStringBuilder sqlConnectionString = new SqlConnectionStringBuilder(connString);

            if (createNewStore)
                sqlConnectionString.InitialCatalog = dbName;
            else
                if (string.IsNullOrEmpty(sqlConnectionString.InitialCatalog))
                throw new Exception("Initial Catalog should be mentioned for existing store");

            return sqlConnectionString.ConnectionString;

        }

        /// <summary>
        /// A "ConnectionString" entry takes precedence. It is expected to be Base64 of an encrypted
        /// string, in the form TestPersisenceHandlerConnection returns. Without it, only the
        /// FileSystem type gets a string built from separate parameters, and every other type gets
        /// an empty string. storeName and createNewDatabase do not affect the result.
        /// </summary>
        private static string GetPersistenceConnectionString(string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters, bool createNewDatabase)
        {
            if (parameters.Contains("ConnectionString")) //For Backwards Compatibility
            {
                // Validate
                var connectionString = parameters["ConnectionString"] as string;
                ValidateConnectionString(connectionString);
                // The value is checked for null or empty before decoding. Convert.FromBase64String
                // throws FormatException on text that is not valid Base64.
                return EncryptionUtil.Decrypt(Convert.FromBase64String(connectionString));
            }

            string persistenceConnectionString = "";
            
            if(persistenceProviderType == PersistenceProviderType.FileSystem)
            {
                persistenceConnectionString = GetFileSystemConnectionString(parameters);
            }

            return persistenceConnectionString;
        }

        /// <summary>
        /// Reads the "Encryption-Info" entry from the metadata dataset and deserializes its JSON
        /// into an EncryptionConfiguration. It returns null when the entry value is null or empty,
        /// which callers treat as a store without encryption. The dataset is released in the
        /// finally block even if loading or parsing throws.
        /// </summary>
        private static EncryptionConfiguration GetEncryptionConfigurationInformation(IDataPersistenceProvider provider)
        {
            DatasetIdentifier identifier = new DatasetIdentifier()
            {
                DatasetId = MetaInfoDatasetId,
                IsMetaDataDataset = true
            };

            try
            {
                var entry = provider.LoadData(identifier, "Encryption-Info");
                // Copied into a KeyValuePair<string, string>, so the entry's Key and Value must be
                // strings or convert implicitly to them.
                KeyValuePair<string, string> encryptionConfigurationEntry = new KeyValuePair<string, string>(entry.Key, entry.Value);

                if (!String.IsNullOrEmpty(encryptionConfigurationEntry.Value))
                {
                    //We do not have to do anything if empty
                    return JsonConvert.DeserializeObject<EncryptionConfiguration>(encryptionConfigurationEntry.Value);
                }
            }
            finally
            {
                // Runs on both the return path and the exception path, so the identifier's dataset
                // is released whether deserialization succeeds or not.
                provider.DisposeDataset(identifier);
            }

            return null;
        }

        /// <summary>
        /// Writes _data under the entry named by ownerInfo.ToString() in the metadata dataset. A
        /// lookup comes first so the write is an Update when the entry already has a value and an
        /// Insert otherwise. An entry that exists with a null value is therefore written as an
        /// Insert.
        /// </summary>
        private static void StoreOwnerInfoInDB(string dataSetId, IDataPersistenceProvider persistenceProvider, string _data, Enum.StoreOwnerInfo ownerInfo)
        {
            DatasetIdentifier identifier = new DatasetIdentifier() { DatasetId = dataSetId, IsMetaDataDataset = true };
            try
            {
                bool _isExistingEntry = false;

                //Checking whether entry already exist in persistence store.
                var existingEntry = persistenceProvider.LoadData(identifier, ownerInfo.ToString());
                // LoadData's result is read through Value, so a missing entry must come back with
                // a null Value rather than as null itself.
                if (existingEntry.Value != null)
                    _isExistingEntry = true;

                StorageEntryInfo entry = new StorageEntryInfo()
                {
                    Data = _data,
                    StoreOperationType = _isExistingEntry ? StoreOperationType.Update : StoreOperationType.Insert
                };
                // The entry key is the enum member name, for example "OwnerCacheName" or
                // "OwnerCacheType". FetchOwnerInfoFormDB and RemoveOwnerInfoFormDB use the same
                // key, so the three methods must stay in step.
                persistenceProvider.StoreData(identifier, ownerInfo.ToString(), entry);
            }
            finally
            {
                persistenceProvider.DisposeDataset(identifier);
            }
        }

        /// <summary>
        /// Compares this cache's encryption settings with those recorded in an existing store. When
        /// the store has a configuration, the provider must equal the parameter value and the
        /// stored key, once decrypted, must equal EncryptionKey. When the store has none, supplying
        /// either value throws. When neither side has settings, it passes.
        /// </summary>
        private static void VerifyEncryptionCredentials(IDictionary parameters, IDataPersistenceProvider provider)
        {
            EncryptionConfiguration encryptionConfiguration = GetEncryptionConfigurationInformation(provider);

            string encryptionKey = null;
            string encryptionProvider = null;

            //Add the encryption key and provider into the dictionary
            if (parameters.Contains("EncryptionKey"))
            {
                encryptionKey = parameters["EncryptionKey"] as string;
                // EncryptionProvider is read only when EncryptionKey is present. A provider given
                // without a key stays null and is not compared.
                encryptionProvider = parameters["EncryptionProvider"] as string;
            }

            if(encryptionConfiguration != null)
            {
                //Check credentials
                if(encryptionConfiguration.Provider != encryptionProvider)
                    throw new Exception("Encryption provider does not match the one used in the existing persistence store.");


                // The stored key is held encrypted and is decrypted only for this comparison. The
                // second argument, false, is passed as is. A null EncryptionKey fails this check
                // whenever the store has a key.
                if (EncryptionUtil.DecryptKey(encryptionConfiguration.Key, false) != encryptionKey)
                    throw new Exception("Encryption key does not match the one used in the existing persistence store.");
            }
            else if(encryptionProvider != null || encryptionKey != null)
            {
                // Covers a store without recorded encryption when the caller supplies a key. It
                // also fires when only a provider is supplied, since either value being non-null
                // is enough.
                throw new Exception("Encryption was enabled for this cache but the existing persistence store does not contain encrypted data.");
            }
        }


        /// <summary>
        /// Returns the string stored under ownerInfo in the metadata dataset, or null when there is
        /// no value. Every caller treats null, empty or whitespace as "no owner recorded" and lets
        /// the operation go on.
        /// </summary>
        private static string FetchOwnerInfoFormDB(string dataSetId, IDataPersistenceProvider persistenceProvider, Enum.StoreOwnerInfo ownerInfo)
        {
            DatasetIdentifier identifier = new DatasetIdentifier() { DatasetId = dataSetId, IsMetaDataDataset = true };
            try
            {
                var existingEntry = persistenceProvider.LoadData(identifier, ownerInfo.ToString());
                if (existingEntry.Value != null)
                    return existingEntry.Value;

                return null;
            }
            finally
            {
                persistenceProvider.DisposeDataset(identifier);
            }
        }

        /// <summary>
        /// Deletes the ownerInfo entry from the metadata dataset and always releases the dataset in
        /// finally, even if the removal throws.
        /// </summary>
        private static void RemoveOwnerInfoFormDB(string dataSetId, IDataPersistenceProvider persistenceProvider, Enum.StoreOwnerInfo ownerInfo)
        {
            DatasetIdentifier identifier = new DatasetIdentifier() { DatasetId = dataSetId, IsMetaDataDataset = true };

            try
            {
                persistenceProvider.RemoveData(identifier, ownerInfo.ToString());
            }
            finally
            {
                persistenceProvider.DisposeDataset(identifier);
            }
        }


        // cosmos DB
        private static void ValidateCosmosParameters(string storeName, IDictionary parameters)
        {
            // Each failing check overwrites errorMessage, so when several fail, only the last
            // one's message is thrown. For example, a missing PrimaryKey together with an empty
            // store name reports "Store name should not be empty.". A null dictionary is rejected
            // first, before any lookup.
            string errorMessage = String.Empty;
            if (parameters == null)
            {
                throw new ArgumentNullException("Required Parameters are null.");
            }

            if (!parameters.Contains("EndPointUri"))
            {
                errorMessage = "Required endPoint Parameter is not provided.";
            }
            if (!parameters.Contains("PrimaryKey"))
            {
                errorMessage = "Required primaryKey Parameter is not provided.";
            }
            if (String.IsNullOrEmpty(parameters["EndPointUri"] as string))
            {
                errorMessage = "endPoint should not be empty.";
            }
            if (String.IsNullOrEmpty(parameters["PrimaryKey"] as string))
            {
                errorMessage = "primaryKey should not be empty.";
            }
            if (string.IsNullOrEmpty(storeName))
            {
                errorMessage = "Store name should not be empty.";
            }
            if (!string.IsNullOrEmpty(errorMessage))
            { throw new ArgumentNullException(errorMessage); }
        }

        /// <summary>
        /// Guards GetPersistenceConnectionString before Base64 decoding, so an empty value gives a
        /// ConfigurationException rather than a decoding error.
        /// </summary>
        private static void ValidateConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ConfigurationException("Connection string is null or empty.");
            }
        }

        // MongoDB
        private static void ValidateMongoParameters(string storeName, System.Collections.IDictionary parameters)
        {
            // Checks run in a fixed order: null dictionary, then the presence of each key, then
            // each value being non-empty, then the store name. The first failure throws, so only
            // one problem is reported per call. ReplicaSet is optional and is not checked.
            if (parameters == null)
            {
                throw new ConfigurationException($"Required Parameters are null.");
            }

            if (!parameters.Contains("Hosts"))
            {
                throw new ConfigurationException("Required Hosts Parameter is not provided.");
            }
            if (!parameters.Contains("AuthenticationSource"))
            {
                throw new ConfigurationException("Required authentication source Parameter is not provided.");
            }
            if (!parameters.Contains("UserName"))
            {
                throw new ConfigurationException("Required userName Parameter is not provided.");
            }
            if (!parameters.Contains("Password"))
            {
                throw new ConfigurationException("Required password Parameter is not provided.");
            }
            if (String.IsNullOrEmpty(parameters["Hosts"] as string))
            {
                throw new ConfigurationException("Hosts should not be empty.");
            }
            if (String.IsNullOrEmpty(parameters["AuthenticationSource"] as string))
            {
                throw new ConfigurationException("Authentication source should not be empty.");
            }
            if (String.IsNullOrEmpty(parameters["UserName"] as string))
            {
                throw new ConfigurationException("UserName should not be empty.");
            }
            if (String.IsNullOrEmpty(parameters["Password"] as string))
            {
                throw new ConfigurationException("Password should not be empty.");
            }
            if (string.IsNullOrEmpty(storeName))
            {
                throw new ConfigurationException("Store name should not be empty.");
            }
        }

        //MSSQL
        private static void ValidateMSSQLParameters(string storeName, System.Collections.IDictionary parameters)
        {
            // Same fail-fast order as the MongoDB check, covering DataSource, UserName and
            // Password, with the store name checked last.
            if (parameters == null)
            {
                throw new ConfigurationException($"Required Parameters are null.");
            }

            if (!parameters.Contains("DataSource"))
            {
                throw new ConfigurationException("Required dataSource Parameter is not provided.");
            }
            if (!parameters.Contains("UserName"))
            {
                throw new ConfigurationException("Required userName Parameter is not provided.");
            }
            if (!parameters.Contains("Password"))
            {
                throw new ConfigurationException("Required Parameter password is not provided.");
            }
            if (String.IsNullOrEmpty(parameters["DataSource"] as string))
            {
                throw new ConfigurationException("Data source should not be empty.");
            }
            if (String.IsNullOrEmpty(parameters["UserName"] as string))
            {
                throw new ConfigurationException("UserName should not be empty.");
            }
            if (String.IsNullOrEmpty(parameters["Password"] as string))
            {
                throw new ConfigurationException("Password should not be empty.");
            }
            if (string.IsNullOrEmpty(storeName))
            {
                throw new ConfigurationException("Store name should not be empty.");
            }
        }

        /// <summary>
        /// The store name becomes the Initial Catalog, so the SQL Server database carries the
        /// store's name. Values that are not strings become null through the as casts.
        /// </summary>
        private static string GetMSSQLConnectionString(System.Collections.IDictionary parameters, string storeName)
        {
            var sqlConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = parameters["DataSource"] as string,
                UserID = parameters["UserName"] as string,
                Password = parameters["Password"] as string,
                InitialCatalog = storeName
            };

            return sqlConnectionString.ConnectionString;

        }

        /// <summary>
        /// Only data source, user and password are set. databaseName does not appear in the
        /// resulting string.
        /// </summary>
        private static string GetOracleConnectionString(System.Collections.IDictionary parameters, string databaseName)
        {
            OracleConnectionStringBuilder oracleConnection = new OracleConnectionStringBuilder()
            {
                DataSource = parameters["DataSource"] as string,
                UserID = parameters["UserName"] as string,
                Password = parameters["Password"] as string
            };

            return oracleConnection.ConnectionString;
        }

        //FileSystem
        private static string GetFileSystemConnectionString(IDictionary parameters)
        {
            // Missing keys leave empty segments, so the result always has exactly two semicolons.
            // For example, Path "/data/s1", UserName "u" and Password "p" give "/data/s1;u;p", and
            // an empty dictionary gives ";;".
            string path = string.Empty;
            string userName = string.Empty;
            string password = string.Empty;

            if (parameters.Contains("Path")) //For Backwards Compatibility
            {
                path = parameters["Path"] as string;
            }
            if (parameters.Contains("UserName")) //For Backwards Compatibility
            {
                userName = parameters["UserName"] as string;
            }
            if (parameters.Contains("Password")) //For Backwards Compatibility
            {
                password = parameters["Password"] as string;
            }

            // Segments are joined by position with no escaping, so a semicolon inside the path or
            // credentials shifts the later fields.
            return string.Join(";", new string[] { path, userName, password });
        }

        //CosmosDB
        private static string GetCosmosConnectionString(System.Collections.IDictionary parameters, string storeName)
        {
            // Builds "AccountEndpoint=<uri>;AccountKey=<key>". For example, uri "E" and key "K"
            // give "AccountEndpoint=E;AccountKey=K". A missing key leaves its segment empty, but
            // the ";" separator is still present.
            string endPointUri = string.Empty;
            string endPointKey = string.Empty;
            if (parameters.Contains("EndPointUri")) //For Backwards Compatibility
            {
                endPointUri = "AccountEndpoint=" + (parameters["EndPointUri"] as string);
            }
            if (parameters.Contains("PrimaryKey")) //For Backwards Compatibility
            {
                endPointKey = "AccountKey=" + (parameters["PrimaryKey"] as string);
            }

            return string.Join(";", new string[] { endPointUri, endPointKey });
        }

        private static string GetMongoConnectionString(System.Collections.IDictionary parameters, string storeName)
        {
            // Writes go to a majority write concern with retryable writes on and TLS off. The
            // database name is the store name. Credentials, authentication source and an optional
            // replica set come from the dictionary.
            MongoDB.Driver.MongoUrlBuilder mongoConnection = new MongoDB.Driver.MongoUrlBuilder
            {
                DatabaseName = storeName,
                ////Optional if you are authenticating against the $external source
                Username = parameters["UserName"] as string,
                Password = parameters["Password"] as string,
                AuthenticationSource = parameters["AuthenticationSource"] as string,
                ReplicaSetName = parameters["ReplicaSet"] as string,
                UseTls = false,
                RetryWrites = true,
                W = MongoDB.Driver.WriteConcern.WValue.Parse("majority")
            };

            // Hosts is a comma-separated list of host:port pairs. For example, "h1:27017,h2:27018"
            // yields two server addresses. Whitespace is not trimmed, so " h2:27018" keeps its
            // leading space in the host name.
            string[] hostInfo = (parameters["Hosts"] as string).Split(',');

            List<MongoDB.Driver.MongoServerAddress> serverAddresses = new List<MongoDB.Driver.MongoServerAddress>();

            string baseErrrorMessage = "Invalid hosts provided.";

            foreach (var item in hostInfo)
            {
                ConfigurationException exception = null;

                // An item without a colon splits into one part and is rejected by the length check
                // below as well, so both paths lead to the same exception.
                if (!item.Contains(":"))
                {
                    exception = new ConfigurationException(baseErrrorMessage);
                }

                string[] hostPair = item.Split(':');

                // Exactly one colon is required. For example, "h1:27017" passes, while "h1" or
                // "h1:1:2" fail.
                if (hostPair.Length == 2)
                {
                    string host = hostPair[0];
                    string portInfo = hostPair[1];

                    if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(portInfo))
                    {
                        // The port must parse as an int. For example, "h1:abc" is rejected, while
                        // "h1:27017" yields MongoServerAddress("h1", 27017).
                        if (int.TryParse(portInfo, out int port))
                        {
                            MongoDB.Driver.MongoServerAddress mongoServerAddress = new MongoDB.Driver.MongoServerAddress(host, port);

                            serverAddresses.Add(mongoServerAddress);
                        }
                        else
                        {
                            exception = new ConfigurationException(baseErrrorMessage);
                        }
                    }
                    else
                    {
                        exception = new ConfigurationException(baseErrrorMessage);
                    }
                }
                else
                {
                    exception = new ConfigurationException(baseErrrorMessage);
                }

                // Thrown per item, so the first invalid host stops processing and no partial
                // server list is set on the builder.
                if (exception != null)
                {
                    throw exception;
                }
            }

            //// Provide the list of all the servers in the cluster/replicaset./..
            mongoConnection.Servers = serverAddresses;

            // An empty ReplicaSet value is turned into null so that it is treated as no replica
            // set, rather than as a replica set with an empty name.
            if (String.IsNullOrEmpty(mongoConnection.ReplicaSetName))
            {
                mongoConnection.ReplicaSetName = null;
            }

            // The URL is produced from the finished builder, after Servers and ReplicaSetName are
            // set. Changes made after this call would not be reflected.
            return mongoConnection.ToMongoUrl().Url;
        }


        /// <summary>
        /// The dataset that holds the owner-name, owner-topology and "Encryption-Info" metadata
        /// entries read and written above.
        /// </summary>
        public const string MetaInfoDatasetId = "metainfo_1";
        public const string ConnectionInfoDatasetId = "StoreConnectionInfo";
    }
}
