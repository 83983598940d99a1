/*
 * Imports JSON export files from a directory back into a persistence store. Process validates
 * inputs, optionally impersonates a Windows user, and runs Import. Import opens the store
 * read-write, loads MetaInfo.json first to learn the expected total, then loads every other file
 * in the directory. Each chunk returned by the EXIM reader is upserted as one dataset. Errors are
 * stored in _exception, and the completion event always fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Common.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    class ImportJob : MigrationJobBase
    {
        /// <summary>
        /// Expected total, read from the count document in MetaInfo.json; it includes the meta-info
        /// entries copied at export.
        /// </summary>
        private long totalCount;
        private long _countImported;
        /// <summary>
        /// Set once the count document is seen; data files are refused until then, and any later
        /// count document is stored as an ordinary entry.
        /// </summary>
        private bool _readCount;
        private EncryptionConfiguration _cacheEncryptionConfig;
        /// <summary>
        /// Integer percentage of entries stored, e.g. 450 of 1000 gives 45.
        /// </summary>
        public override int PercentCompleted
        {
            get
            {
                if (totalCount == 0) return 0;
                return (int)((100 * _countImported) / totalCount);
            }
        }

        public ImportJob(EncryptionConfiguration cacheEncryptionConfig, string userName, string password, string cacheId, PersistenceProviderType providerType,
            string storeName, string connectionString, string path, EXIMFormat format, CSVConfig csvConfig) : base(userName,
                password, cacheId, providerType, storeName, connectionString, path, format, csvConfig)
        {
            this._cacheEncryptionConfig = cacheEncryptionConfig;
            this.Name = "import";
        }

        public override void Process()
        {
            EXIMBase eximBase = null;
            try
            {
                ValidateParameters(_storeName, _connectionString, _path, false);

                string domainName = MigrationUtil.GetDomain(ref _userName);

                eximBase = MigrationUtil.GetEXIMObject();
                

                // Impersonation is used only on Windows and only when a domain or user name was
                // given.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    || String.IsNullOrWhiteSpace(domainName) && String.IsNullOrWhiteSpace(_userName))
                {
                    Import(eximBase);
                }
                else
                {
                    if (String.IsNullOrWhiteSpace(_userName) || String.IsNullOrWhiteSpace(_password))
                        throw new Exception("User name or password not specified.");

                    using (SafeAccessTokenHandle userHandle = MigrationUtil.GetAccessHandle(domainName, _userName, _password))
                    {
                        if (userHandle != null)
                        {
                            WindowsIdentity.RunImpersonated(userHandle, () =>
                            {
                                Import(eximBase);
                            });
                        }
                        userHandle?.Close();
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {

            }
            catch (ThreadInterruptedException tEx)
            {

            }
            catch (Exception ex)
            {
                _exception = ex;
            }
            finally
            {
                InvokeJobCompletionEvent();
            }
        }
        /// <summary>
        /// Compares the cache's encryption settings with the Key and Provider from an import's
        /// config, treating missing fields as null. Provider is checked before key, so a file with
        /// neither, imported into an encrypted cache, fails on the provider. With no cache config,
        /// any provided key or provider is rejected.
        /// </summary>
        private void VerifyEncryptionCredentials(EncryptionConfiguration cacheEncryptionConfig, JObject importEncryptionConfig)
        {
            string providedKey = null;
            string providedProvider = null;
            if (importEncryptionConfig != null)
            {
                if (importEncryptionConfig.ContainsKey("Key"))
                {
                    providedKey = importEncryptionConfig["Key"].ToString();
                }
                if (importEncryptionConfig.ContainsKey("Provider"))
                {
                    providedProvider = importEncryptionConfig["Provider"].ToString();
                }
            }
            if (cacheEncryptionConfig != null)
            {
                if (cacheEncryptionConfig.Provider != providedProvider)
                {
                    throw new Exception("Encryption provider does not match the one used in the cache.");
                }
                if (cacheEncryptionConfig.Key != providedKey)
                {
                    throw new Exception("Encryption key does not match the one used in the cache.");
                }
            }
            else
            {
                if (providedProvider != null || providedKey != null)
                    throw new Exception("Encryption was not enabled for this cache but the import file contains encrypted data.");
            }
        }

        /// <summary>
        /// MetaInfo.json must be read before the data files so that totalCount is known.
        /// </summary>
        private void Import(EXIMBase eximBase)
        {
            using (var provider = PersistenceProviderFactory.CreatePersistenceProvider(_storeName,
                   _connectionString, _providerType, 0, PersistenceProviderTestConnection.None, "", null, OpenDatabaseMode.ReadWrite))
            {
                provider.TestConnection(); // for ensuring that the basic initialization tasks have been performed on the persistence store
                string metaFile = string.Empty;

                metaFile = Path.Combine(_path, PersistedDataType.MetaInfo.ToString() + ".json");
                if (!File.Exists(metaFile))
                    throw new Exception("Metainfo file was not found in the specified directory");

                ReadData(eximBase, metaFile, provider, true);

                // Every top-level file other than MetaInfo.json is read, whatever its extension;
                // Directory.GetFiles gives no guaranteed order.
                foreach (var dataFileName in Directory.GetFiles(_path))
                {
                    if (!dataFileName.EndsWith(PersistedDataType.MetaInfo.ToString() + ".json"))
                    {
                        if (!_readCount)
                        {
                            throw new Exception("Could not find data count in import file.");
                        }
                        ReadData(eximBase, dataFileName, provider, false);
                    }
                }
                // An import that stored nothing fails; otherwise the stored count may fall short
                // of totalCount by at most one, e.g. a total of 100 needs at least 99.
                if (_countImported == 0)
                {
                    throw new Exception("File is Empty.");
                }

                if (_countImported < totalCount - 1)
                {
                    throw new Exception("Could not load complete data");
                }
            }
        }

        /// <summary>
        /// Turns each chunk into one dataset whose id is the DatasetID of the chunk's first
        /// document, and upserts every document into it. A duplicate key within one chunk makes
        /// Dictionary.Add throw. An empty chunk leaves DatasetId null and stores nothing.
        /// </summary>
        private void ReadData(EXIMBase eximBase, string filePath, IDataPersistenceProvider provider, bool isMetainfo)
        {
            IDictionary<string, StorageEntryInfo> kvDictionary = new Dictionary<string, StorageEntryInfo>();
            foreach (var docList in eximBase.ReadData(filePath, _cacheEncryptionConfig, _cacheId, isMetainfo))
            {
                DatasetIdentifier datasetId = new DatasetIdentifier() { IsMetaDataDataset = isMetainfo };
                bool first = false;
                foreach (var doc in docList)
                {
                    if (!first)
                    {
                        datasetId.DatasetId = doc.DatasetID;
                        first = true;
                    }
                    StorageEntryInfo storageEntryInfo = new StorageEntryInfo() { Data = doc.Data, StoreOperationType = StoreOperationType.Upsert };
                    if (isMetainfo)
                    {
                        // The count document sets totalCount and is not stored itself.
                        if (!_readCount && doc.Key.Equals(eximBase.countKey))
                        {
                            totalCount = long.Parse(doc.Data);
                            _readCount = true;
                        }
                        else
                        {
                            kvDictionary.Add(doc.Key, storageEntryInfo);
                        }
                    }
                    else
                    {
                        kvDictionary.Add(doc.Key, storageEntryInfo);
                    }
                }
                if (datasetId.DatasetId != null)
                {
                    // Stored entries, including meta-info ones, count toward _countImported; the
                    // dataset is released and the dictionary cleared for the next chunk.
                    provider.StoreData(datasetId, kvDictionary);
                    _countImported += kvDictionary.Count;
                    provider.DisposeDataset(datasetId);
                    kvDictionary.Clear();
                }
            }
        }
    }
}
