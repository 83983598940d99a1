/*
 * Exports persisted cache data from a persistence store into JSON files grouped by data type, or,
 * when only listing types, just collects the type names. Process validates inputs, optionally
 * impersonates a Windows user, and runs Export. Export opens the store read-only, splits dataset
 * ids into cache-item and data-structure sets, and reads the meta-info dataset to set up
 * decryption. It then passes each entry into the shared userDataTypes dictionary, which
 * JSONEXIMUtil flushes to disk every ChunkSize entries and after each dataset, then finalises,
 * closes and renames. With metadata included, a MetaInfo.json file carrying the exported count is
 * written last.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.DataPersistence;
using Alachisoft.NCache.Runtime.DataPersistence;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Security.Encryption;
using Alachisoft.NCache.Common.DataPersistence;
using Newtonsoft.Json;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    class ExportJob : MigrationJobBase
    {
        /// <summary>
        /// Maps a grouping key to the accumulated JSON array for that group; JSONEXIMUtil writes
        /// and closes from it by reference, and its keys are what AllDataTypes lists.
        /// </summary>
        private IDictionary<string, JsonUserData> userDataTypes = new Dictionary<string, JsonUserData>();
        /// <summary>
        /// Number of datasets found to export; it is the denominator of PercentCompleted.
        /// </summary>
        private long totalDatasetsCount;
        /// <summary>
        /// Counts only entries actually added after the type filter; it drives chunk flushes, the
        /// empty-type check in Process and the count written to the metadata file.
        /// </summary>
        private long _countExported;
        /// <summary>
        /// Incremented in finally blocks, so a dataset counts as done even if reading it fails.
        /// </summary>
        private int _datasetsExported;
        /// <summary>
        /// When true no backup directory is created and nothing is written; entries only accumulate
        /// so their types can be listed.
        /// </summary>
        private bool _showAllTypes;
        /// <summary>
        /// When non-empty, only entries whose grouping type matches exactly (ordinal,
        /// case-sensitive string.Equals) are kept.
        /// </summary>
        private string _exportSpecificType = string.Empty;
        protected bool _includeMetadata;
        private List<string> allTypes;
        private string DATASTRUCTUREFILENAME = "CacheDatastructures";
        /// <summary>
        /// Progress is measured by datasets rather than entries and is integer-divided: 3 of 8
        /// datasets gives 300 / 8 = 37.
        /// </summary>
        public override int PercentCompleted
        {
            get
            {
                if (totalDatasetsCount == 0)
                    return 0;
                return (int)((100 * _datasetsExported) / totalDatasetsCount);
            }
        }

        /// <summary>
        /// Rebuilds the list from the current keys on every read, so it reflects whatever has been
        /// collected so far, including keys such as 'UnknownTypes' or the 'Datastructure_' ones.
        /// </summary>
        public List<string> AllDataTypes
        {
            get
            {
                allTypes = new List<string>(userDataTypes.Keys);
                return allTypes;
            }
        }
        /// <summary>
        /// Export always uses the JSON format and passes no CSV configuration to the base.
        /// </summary>
        public ExportJob(string userName, string password, string cacheId, PersistenceProviderType providerType,
            string storeName, string connectionString, string path, string type, bool showAllTypes, bool includeMetadata) : base(userName,
                password, cacheId, providerType, storeName, connectionString, path, EXIMFormat.JSON, null)
        {
            this._showAllTypes = showAllTypes;
            this._includeMetadata = includeMetadata;
            this._exportSpecificType = type;
        }


        /// <summary>
        /// Failures are stored in _exception rather than thrown, and the completion event fires in
        /// every case through finally, so callers learn the outcome from the event and _exception.
        /// </summary>
        public override void Process()
        {
            try
            {
                ValidateParameters(_storeName, _connectionString, _path, _showAllTypes);

                string domainName = MigrationUtil.GetDomain(ref _userName);

                // Export runs under the current identity off Windows, or when neither a domain nor
                // a user name was given; otherwise it runs impersonated.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    || String.IsNullOrWhiteSpace(domainName) && String.IsNullOrWhiteSpace(_userName))
                {
                    Export();
                }
                else
                {
                    // On the impersonation path both a user name and a password are required.
                    if (String.IsNullOrWhiteSpace(_userName) || String.IsNullOrWhiteSpace(_password))
                        throw new Exception("User name or password not specified.");

                    using (SafeAccessTokenHandle userHandle = MigrationUtil.GetAccessHandle(domainName, _userName, _password))
                    {
                        // Export runs only when a handle was obtained.
                        if (userHandle != null)
                        {
                            WindowsIdentity.RunImpersonated(userHandle, () =>
                            {
                                Export();
                            });
                        }
                        userHandle?.Close();
                    }
                }

                // A type filter that matched nothing is reported as an error even though Export
                // returned normally; unless listing types, the backup directory already exists by
                // then.
                if (!String.IsNullOrEmpty(this._exportSpecificType))
                {
                    if (_countExported == 0)
                    {
                        throw new Exception("There is no persisted data of type '" + this._exportSpecificType + "'");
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
        /// Used for plain export without metadata: takes the type name from '$type' or, failing
        /// that, '$type$', keeps the part before the first comma, strips type info and appends the
        /// value to that type's array. Example: '$type' of 'Shop.Product, Shop' groups under
        /// 'Shop.Product'. Non-object tokens and objects without a type name go to 'UnknownTypes'.
        /// </summary>
        private void AddJObject(JToken cacheEntry)
        {
            string mappingType = null;
            if (cacheEntry is JObject)
            {
                if (cacheEntry["$type"] != null)
                    mappingType = ((string)(cacheEntry as JObject).GetValue("$type"));
                else if (cacheEntry["$type$"] != null)
                    mappingType = ((string)(cacheEntry as JObject).GetValue("$type$"));

                if (mappingType != null)
                    mappingType = mappingType.Split(',')[0];
                cacheEntry = RemoveTypeInfo((cacheEntry as JObject));
            }

            if (string.IsNullOrEmpty(mappingType))
                mappingType = "UnknownTypes";

            // Filtered entries return before counting, so _countExported counts only matching
            // entries.
            if(!string.IsNullOrEmpty(_exportSpecificType) && !string.Equals(mappingType, _exportSpecificType))
            {
                return;
            }

            if (userDataTypes.ContainsKey(mappingType))
            {

                userDataTypes[mappingType].JSONArray.Add(cacheEntry);
            }
            else
            {
                JsonUserData userData = new JsonUserData();
                userData.JSONArray = new JArray();
                userData.JSONArray.Add(cacheEntry);
                userDataTypes.Add(mappingType, userData);
            }
            _countExported++;
        }

        /// <summary>
        /// Type info is stripped from a deep clone, so the source object is not altered while it is
        /// being walked.
        /// </summary>
        private JObject RemoveTypeInfo(JObject cacheEntry)
        {
            var copycacheEntry = cacheEntry.DeepClone();
            RecursivelyRemoveTypeInfo(cacheEntry, copycacheEntry);
            cacheEntry = copycacheEntry as JObject;
            return cacheEntry;
        }

        /// <summary>
        /// Walks the original to find nested objects and removes '$type' (or '$type$' when there is
        /// no '$type') and '$id' at the matching position in the copy; mutating only the copy keeps
        /// the enumeration over the original valid. Only object-valued properties are descended, so
        /// objects inside arrays keep their type info.
        /// </summary>
        private void RecursivelyRemoveTypeInfo(JObject cacheEntry, JToken cacheEntryCopy)
        {
            foreach (var keyValuePair in cacheEntry)
            {
                if (keyValuePair.Value.Type == JTokenType.Object)
                {
                    /*Newtonsoft.Json linq framework doesn't allow values with "$" in title which is why this condition applies*/
                    RecursivelyRemoveTypeInfo((keyValuePair.Value as JObject), cacheEntryCopy[keyValuePair.Key]);
                }
            }

            if ((cacheEntryCopy as JObject).ContainsKey("$type"))
                (cacheEntryCopy as JObject).Remove("$type");
            else if ((cacheEntryCopy as JObject).ContainsKey("$type$"))
                (cacheEntryCopy as JObject).Remove("$type$");
            (cacheEntryCopy as JObject).Remove("$id");
        }

        /// <summary>
        /// Used when metadata is included: wraps each entry as {Key, DatasetID, Data, payload},
        /// where Data is the stored entry with its raw value removed and payload is the decoded
        /// value. The grouping type comes from the payload's '$type' or '$type$', before the first
        /// comma.
        /// </summary>
        private void AddCacheItem(JObject persistenceStoreCacheEntry, JToken payload,string datasetID,string key, PersistenceExportItemType itemType)
        {
            string mappingType = null;
           
            if (payload is JObject)
            {
                if (payload["$type"] != null)
                    mappingType = ((string)(payload as JObject).GetValue("$type"));
                else if (payload["$type$"] != null)
                    mappingType = ((string)(payload as JObject).GetValue("$type$"));


                if (mappingType != null)
                    mappingType = mappingType.Split(',')[0];
            }
            // For data-structure entries the stored entry is deserialized again to read its Type,
            // which overrides any type taken from the payload, and the binary UserObject is
            // removed from Entry; for plain cache items Data.Value is removed instead.
            if(itemType == PersistenceExportItemType.DatastructureEntry)
            {
                var params_type = PersistenceStoreSerializer.DeserializeData<DistributedEntryValueBase>(persistenceStoreCacheEntry.ToString()).Type;
                mappingType = params_type.ToString();
                if (mappingType != null)
                    mappingType = mappingType.Split(',')[0];
                (persistenceStoreCacheEntry.SelectToken("Entry") as JObject).Remove("UserObject");
            }
            else if(itemType == PersistenceExportItemType.CacheItem)
            {
                (persistenceStoreCacheEntry.SelectToken("Data") as JObject).Remove("Value");
            }
            if (string.IsNullOrEmpty(mappingType))
                mappingType = "UnknownTypes";

            if (!string.IsNullOrEmpty(_exportSpecificType) && !string.Equals(mappingType, _exportSpecificType))
            {
                return;
            }
            // Both branches build the same wrapper under the key from GetKeyForItemType;
            // data-structure cache items omit payload.
            if (userDataTypes.ContainsKey(GetKeyForItemType(mappingType, itemType)))
            {
                JObject obj = new JObject();
                obj["Key"] = key;
                obj["DatasetID"] = datasetID;
                obj["Data"] = persistenceStoreCacheEntry;
                if(itemType != PersistenceExportItemType.DatastructureCacheItem)
                    obj["payload"] = payload;
                userDataTypes[GetKeyForItemType(mappingType, itemType)].JSONArray.Add(obj);
            }
            else
            {
                JsonUserData userData = new JsonUserData();
                userData.JSONArray = new JArray();
                JObject obj = new JObject();
                obj["Key"] = key;
                obj["DatasetID"] = datasetID;
                obj["Data"] = persistenceStoreCacheEntry;
                if (itemType != PersistenceExportItemType.DatastructureCacheItem)
                    obj["payload"] = payload;
                userData.JSONArray.Add(obj);
                userDataTypes.Add(GetKeyForItemType(mappingType, itemType), userData);
            }
            _countExported++;
        }

        /// <summary>
        /// Cache items group under their type itself, all data-structure cache items share
        /// 'Datastructure_Cacheitems', and data-structure entries use 'Datastructure_' plus the
        /// type, e.g. type 'Foo' gives 'Datastructure_Foo'.
        /// </summary>
        private string GetKeyForItemType(string type, PersistenceExportItemType itemType)
        {
            if(itemType == PersistenceExportItemType.CacheItem)
            {
                return type;
            }
            else if(itemType == PersistenceExportItemType.DatastructureCacheItem)
            {
                return "Datastructure_Cacheitems";
            }
            else
            {
                return "Datastructure_"+type;
            }

        }

        /// <summary>
        /// Builds '&lt;cacheId&gt;-yyyyMMdd-HHmm' from local time under the given path; a second
        /// export of the same cache within the same minute finds the directory and throws.
        /// </summary>
        private string createBackupDirectory(string path)
        {
            string fileName = _cacheId + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
            fileName = Path.Combine(path, fileName);
            if (Directory.Exists(fileName))
                throw new Exception("The directory '" + fileName + "' already  exists");

            Directory.CreateDirectory(fileName);
            return fileName;
        }

        /// <summary>
        /// Step order matters: ids are gathered before any reading, meta info is read first so
        /// encryption is initialised before cache entries are decrypted, and the final flush,
        /// closing and renaming happen only after both passes.
        /// </summary>
        private void Export()
        {
            if (!_showAllTypes)
            {
                // _path is replaced by the new backup directory, so all later writes, including
                // MetaInfo.json, go inside it.
                _path = this.createBackupDirectory(_path);
            }

            JSONEXIMUtil eximBase = new JSONEXIMUtil();

            using (var provider = PersistenceProviderFactory.CreatePersistenceProvider(_storeName,
                    _connectionString, _providerType, 0, PersistenceProviderTestConnection.None, "", null, OpenDatabaseMode.Read))
            {
                provider.TestConnection(); // for ensuring that the basic initialization tasks have been performed on the persistence store
                try
                {
                    List<DatasetIdentifier> cacheItemsDatasetIds = new List<DatasetIdentifier>();
                    List<DatasetIdentifier> datastructureDatasetIds = new List<DatasetIdentifier>();

                    CreateListOfDatasetIds(ref cacheItemsDatasetIds, ref datastructureDatasetIds);

                    totalDatasetsCount = datastructureDatasetIds.Count + cacheItemsDatasetIds.Count;

                    // With zero datasets the export aborts before anything is read.
                    if (totalDatasetsCount == 0)
                    {
                        throw new Exception("There is no data in cache to export.");
                    }

                    DatasetIdentifier metaInfoDatasetId = Common.DataPersistence.PersistenceUtil.CreateUniqueDatasetId
                        (1, PersistedDataType.MetaInfo);

                    IDictionary<string, string> metaInfoBucket = provider.LoadDataset(metaInfoDatasetId);

                    // Must run before ExportCacheEntries, since it initialises decryption for
                    // _cacheId.
                    bool IsEncryptionEnabled = ExtractMetainfo(metaInfoBucket);
                    ExportCacheEntries(cacheItemsDatasetIds, provider,eximBase,IsEncryptionEnabled);
                    ExportDataStructures(datastructureDatasetIds, provider, eximBase);

                    if (!_showAllTypes)
                    {
                        // The final write passes true, then streams are closed and file extensions
                        // changed; none of this happens when only listing types.
                        eximBase.WriteUserData(_path, ref userDataTypes, true);
                        eximBase.CloseStreams(ref userDataTypes);
                        eximBase.ChangeAllFileExtensions(userDataTypes);
                    }

                    if (_includeMetadata)
                    {
                        StoreMetaInfo(provider,eximBase, metaInfoBucket, metaInfoDatasetId);
                    }
                }
                catch(Exception)
                {
                    // Open streams are closed before rethrowing; Process then records the
                    // exception.
                    eximBase.CloseStreams(ref userDataTypes);
                    throw;
                }
            }
            
        }

        /// <summary>
        /// Copies only the 'Loader-Job-Completed' and 'Version-Info' entries and puts a count
        /// document first, whose value is the exported entries plus the copied ones. Example: 2500
        /// exported entries with both keys present gives '2502'. ImportJob reads that value as its
        /// expected total.
        /// </summary>
        private void StoreMetaInfo(IDataPersistenceProvider provider, JSONEXIMUtil eximBase, IDictionary<string, string> metaInfoBucket, DatasetIdentifier metaInfoId)
        {
            IList<JSONDocument> metaInfoCollection = new List<JSONDocument>();
            int count = 0;

            try
            {
                if (metaInfoBucket != null)
                {
                    foreach (var metaInfo in metaInfoBucket)
                    {
                        if (metaInfo.Key.Equals("Loader-Job-Completed") || metaInfo.Key.Equals("Version-Info"))
                        {
                            metaInfoCollection.Add(new JSONDocument(metaInfo.Key, metaInfoId.DatasetId, metaInfo.Value));
                            count++;
                        }
                    }
                }
            }
            finally
            {
                // The meta-info dataset is disposed even if copying fails.
                provider.DisposeDataset(metaInfoId);
            }

            List<JSONDocument> docList = new List<JSONDocument>();
            docList.Add(new JSONDocument(eximBase.countKey, metaInfoId.DatasetId, (_countExported + count).ToString()));
            docList.AddRange(metaInfoCollection);

            eximBase.Write(Path.Combine(_path, PersistedDataType.MetaInfo.ToString() + ".json"), docList, _csvConfig, true);
        }

        /// <summary>
        /// Each stored value is deserialized, the bytes of its user object are decoded as UTF-8
        /// JSON, and the result is passed on as a data-structure entry.
        /// </summary>
        private void ExportDataStructures(List<DatasetIdentifier> datasetIds, IDataPersistenceProvider provider, JSONEXIMUtil eximBase)
        {
            foreach (var id in datasetIds)
            {
                try
                {
                    using (var reader = provider.GetDatasetReader(id))
                    {
                        while (reader.MoveNext())
                        {
                            KeyValuePair<string, string> kvp = reader.Current;
                            var persistenceStoreCacheEntry = JObject.Parse(kvp.Value);
                            var persistenceStoreObject = PersistenceStoreSerializer.DeserializeData<DistributedEntryValueBase>(persistenceStoreCacheEntry.ToString());

                            var value = persistenceStoreObject.Entry.ToUserBinaryObject().GetFullObject();

                            var type = PersistenceExportItemType.DatastructureEntry;
                            JToken jToken = JToken.Parse(Encoding.UTF8.GetString(value));
                            WriteUserData(persistenceStoreCacheEntry, jToken, eximBase, id.DatasetId, kvp,type);
                        }
                        // Anything still pending is flushed after every dataset, not only at chunk
                        // boundaries.
                        if (userDataTypes.Count > 0 && !_showAllTypes)
                        {
                            eximBase.WriteUserData(_path, ref userDataTypes, false);
                        }
                    }
                }
                finally
                {
                    // Runs even when reading fails, so progress advances and the dataset is
                    // released before the exception propagates.
                    _datasetsExported++;
                    provider.DisposeDataset(id);
                }
            }
        }

        private void ExportCacheEntries(List<DatasetIdentifier> datasetIds, IDataPersistenceProvider provider, JSONEXIMUtil eximBase, bool IsEncryptionEnabled)
        {
            foreach (var id in datasetIds)
            {
                try
                {
                    using (var reader = provider.GetDatasetReader(id))
                    {
                        while (reader.MoveNext())
                        {
                            KeyValuePair<string, string> kvp = reader.Current;
                            var persistenceStoreCacheEntry = JObject.Parse(kvp.Value);
                            var persistenceStoreObject = PersistenceStoreSerializer.DeserializeData<CacheEntry>(persistenceStoreCacheEntry.SelectToken("Data").ToString());

                            byte[] value = (persistenceStoreObject.Value as UserBinaryObject).GetFullObject();

                            // Plain cache items are always exported; other entry types are
                            // exported only when metadata is included, as data-structure cache
                            // items.
                            if (persistenceStoreObject.Type == EntryType.CacheItem || _includeMetadata)
                            {

                                var type = PersistenceExportItemType.CacheItem;
                                if (persistenceStoreObject.Type != EntryType.CacheItem)
                                {
                                    type = PersistenceExportItemType.DatastructureCacheItem;
                                }
                                // Bytes are decompressed first and then decrypted.
                                if (persistenceStoreObject.IsCompressed)
                                {
                                    value = CompressionUtil.Decompress(value);
                                }

                                if (IsEncryptionEnabled)
                                    value = EncryptionMgr.Decrypt(value, _cacheId);

                                JToken jToken;

                                // When bit 128 of Flag is set, the bytes are wrapped directly as a
                                // JToken value instead of being parsed; otherwise only cache items
                                // are parsed as UTF-8 JSON, and data-structure cache items get a
                                // null token.
                                if (persistenceStoreObject.Flag.IsBitSet(128))
                                {
                                    jToken = (JToken)value;
                                }
                                else
                                {
                                    string jsonVal = Encoding.UTF8.GetString(value);

                                    jToken = persistenceStoreObject.Type == EntryType.CacheItem ? JToken.Parse(jsonVal) : null;
                                }

                                WriteUserData(persistenceStoreCacheEntry, jToken, eximBase,id.DatasetId,kvp,type);
                            }
                        }
                        if (userDataTypes.Count > 0 && !_showAllTypes)
                        {
                            eximBase.WriteUserData(_path, ref userDataTypes, false);
                        }
                    }
                }
                finally
                {
                    _datasetsExported++;
                    provider.DisposeDataset(id);
                }
            }
        }

        /// <summary>
        /// Routes the entry to AddJObject or AddCacheItem depending on _includeMetadata, then
        /// flushes whenever the running count is a multiple of ChunkSize (1000 by default), e.g.
        /// after the 1000th and 2000th kept entry.
        /// </summary>
        private void WriteUserData(JObject persistenceStoreCacheEntry, JToken entryJsonValue,
           JSONEXIMUtil eximBase,string datasetId,KeyValuePair<string, string> kvp,PersistenceExportItemType itemType)
        {
            if (!_includeMetadata)
            {
                AddJObject(entryJsonValue);
            }

            else if (_includeMetadata)
            {
                AddCacheItem(persistenceStoreCacheEntry, entryJsonValue, datasetId, kvp.Key, itemType);
            }

            if ((_countExported % eximBase.ChunkSize == 0) && !_showAllTypes)
            {
                eximBase.WriteUserData(_path, ref userDataTypes, false);
            }
        }

        /// <summary>
        /// A present 'Encryption-Info' entry marks stored values as encrypted; its Key and Provider
        /// fields initialise EncryptionMgr for this cache id, which the later Decrypt calls rely
        /// on. Without the entry, values are treated as plain.
        /// </summary>
        private bool ExtractMetainfo(IDictionary<string, string> metaInfoBucket)
        {
            bool IsEncryptionEnabled = false;
            string encryptionInfo;
         
            if (metaInfoBucket.TryGetValue("Encryption-Info", out encryptionInfo))
            {
                IsEncryptionEnabled = true;
                var encryptionConfig = JObject.Parse(JsonConvert.DeserializeObject(encryptionInfo).ToString());
                var key = (string)encryptionConfig["Key"];
                var provider = (string)encryptionConfig["Provider"];
                EncryptionMgr.InitializeEncryption(true, key, _cacheId, provider);
            }
            return IsEncryptionEnabled;
        }
    }
}
