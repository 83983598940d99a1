/*
 * Exports a cache into a folder tree of newline-separated JSON files, as a PowerShell cmdlet that
 * does all its work in BeginProcessing. DumpCacheData validates the parameters and connects to the
 * cache. It then backs up topics and messages from every server running the cache, writes a
 * dump.config of key=value settings, and finally writes the cache entries in two passes: plain
 * data first, then the data-structure entries deferred during that pass. Records are buffered in a
 * MemoryStream and appended to numbered files under Path/name/kind/nnnnn. CreateFolderOrFile keeps
 * the cmdlet's Path property pointing at the current directory, and the writers and
 * GetItemDependency build their file names from it. Per-item failures are counted in a field
 * shared by both passes, and the export stops once that count reaches the error threshold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.DataStructures;
using System.Reflection;
using Alachisoft.NCache.Automation.ToolsObject;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Automation;
using Alachisoft.NCache.Common.Messaging;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Client.DataTypes.Collections;
using Alachisoft.NCache.Client.DataTypes.Counter;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Client.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Serialization.Formatters;
using Exception = System.Exception;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Registered with PowerShell as Export-CacheData; BeginProcessing sets the same name as
    /// TOOLNAME for the logo.
    /// </summary>
    [Cmdlet(VerbsData.Export, "CacheData")]
    public class DumpCacheDataBase : DumpCacheDataParameters, IConfiguration
    {
        /// <summary>
        /// Number of message ids requested from a server in one GetTopicMessages call; 250 ids are
        /// fetched as 100, 100 and 50.
        /// </summary>
        private const int MessageBatchSize = 100;
        /// <summary>
        /// 1 MiB (1,048,576 bytes): the initial capacity of every write buffer, and the size at
        /// which MakeBackup and WriteMessages flush a buffer to disk.
        /// </summary>
        private const int CAPACITY = 1048576;
        /// <summary>
        /// Exception messages containing this text abort the whole backup in MakeBackup instead of
        /// being counted as one failed item.
        /// </summary>
        private const string FAILEDASSEMBLY = "Failed to resolve assembly: ";
        private static String RootPath;
        private static readonly string CacheItemIdentifier = "CacheItems";
        private static readonly string DataStructureIdentifier = "DataStructures";
        private static readonly string DumpConfigFileName = "dump.config";
        /// <summary>
        /// Shared by every JSON record: null members are omitted and output is unindented, so each
        /// record fits on one line of the dump files.
        /// </summary>
        internal static readonly JsonSerializerSettings DumpSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Newtonsoft.Json.Formatting.None
        };
        /// <summary>
        /// Counts failed items across both MakeBackup passes and is never reset, so failures among
        /// plain cache items count toward the threshold of the data-structure pass too.
        /// </summary>
        private int failedFiles = 0;
        /// <summary>
        /// Set when failedFiles reaches ErrorThreshhold, so DumpCacheData can tell a threshold stop
        /// from other failures.
        /// </summary>
        private bool thresholdreached=false;
        private bool failedresolver = false;
        /// <summary>
        /// The same connection as cache, seen through IToolCache for internal item reads and the
        /// store type; null when the cache object does not implement it.
        /// </summary>
        private IToolCache _toolcache;
        /// <summary>
        /// Opened in DumpCacheData and disposed in its finally block; GetProtoCacheItem reads data
        /// structures through it.
        /// </summary>
        private Client.ICache cache;

        #region Custom Code

        /// <summary>
        /// Checks run in order, and the first failure writes its message and returns false, so only
        /// one error is reported per run. The backup target is Path combined with the lower-cased
        /// cache name, and an existing directory there is refused, so an old backup is never
        /// appended to. The logo is printed only after every check passes.
        /// </summary>
        public bool ValidateParameters()
        {
            if (String.IsNullOrEmpty(this.Name))
            {
                this.OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            else if (String.IsNullOrEmpty(this.Path))
            {
                this.OutputProvider.WriteErrorLine("Error: Please provide path for Dump files.");
                return false;
            }
            if (!String.IsNullOrEmpty(this.Path))
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(this.Path, Name.ToLower())))
                {
                    this.OutputProvider.WriteErrorLine("\nBackup for " + this.Name + " already exists at " + this.Path + "\nPlease choose another location or clear the previous backup.");
                    return false;
                }
            }
            // FileSize is in megabytes: the writers compare a file's length against FileSize *
            // 1,000,000 bytes.
            if (this.FileSize < 1 || this.FileSize > 100)
            {
                this.OutputProvider.WriteErrorLine("Error: File size should be between 1 and 100.");
                return false;
            }
            if (this.ErrorThreshhold < 1 || this.ErrorThreshhold > 10000)
            {
                this.OutputProvider.WriteErrorLine("Error: Error Threshold should be between 1 and 10000.");
                return false;
            }
            ToolsUtil.PrintLogo(this.OutputProvider, this.printLogo, this.TOOLNAME);
            return true;
        }

        /// <summary>
        /// Writes every entry the enumerator yields and returns true only if no item raised an
        /// exception; a false return with thresholdreached set means the error limit stopped it.
        /// Called first with dsBackup false over the whole cache, it collects entries that are not
        /// plain cache data into dsKeys. It then calls itself with dsBackup true to write those
        /// under DataStructures, and combines the results of both passes with &amp;&amp;.
        /// </summary>
        private bool MakeBackup(Alachisoft.NCache.Client.ICache cache, string path, Dictionary<string, string> dumpConfig = null, bool dsBackup = false, Dictionary<String, Client.CacheItem> dsKeys = null)
        {
            // The data-structure pass needs the dictionary built by the first pass; without it
            // there is nothing to write.
            if (dsBackup && dsKeys == null)
            {
                return true;
            }

            if (!dsBackup)
            {
                this.OutputProvider.WriteLine("Starting Backup ...\n");
            }
            int memCapacity = CAPACITY;
            // True means success here: it turns false only when an exception is caught for an
            // item, and it is the method's return value.
            bool errorOccured = true; 
            System.Collections.IDictionaryEnumerator enm = null;
            // The enumerator of Dictionary<K,V> implements IDictionaryEnumerator, so both sources
            // are read through the same Key and Value members.
            if (dsBackup) enm = (System.Collections.IDictionaryEnumerator)dsKeys.GetEnumerator();
            else
                enm = (System.Collections.IDictionaryEnumerator)cache.GetEnumerator();

            if (enm != null)
            {
                // CreateFolderOrFile receives these as (folder, file) into parameters named (file,
                // folder), so here folder ends up numbering the data file within a directory and
                // file numbering the directory. Trace: with folder 0 and file 1, the first call
                // creates directory 00001, sets folder to 1 and sets file to 2.
                int file = 1;
                int folder = 0;
                // Records collect here and are appended to the current data file once the buffer
                // reaches CAPACITY, and once more after the loop.
                MemoryStream mstream = new MemoryStream(memCapacity);
                Stream destStream = null;
                ItemInfo infoType = dsBackup ? Util.ItemInfo.DataStructures : Util.ItemInfo.CacheItems;
                // Gives the first pass a place to defer data-structure entries; the second pass
                // receives this same dictionary.
                if (dsKeys == null) dsKeys = new Dictionary<string, Client.CacheItem>();

                while (enm.MoveNext())
                {
                    // A new directory is started only when folder is a multiple of 50000, which
                    // holds for the first item (0) and again once the file number reaches 50000.
                    CreateFolderOrFile(ref folder, ref file, ref path, infoType, Operations.CreateFolder);

                    CreateFolderOrFile(ref folder, ref file, ref path, infoType, Operations.CreateFileIfNotExist);

                    // Only what has already been flushed is measured; records still buffered in
                    // mstream are not counted in this length.
                    FileInfo info = new FileInfo(this.Path + infoType.ToString() + folder.ToString().PadLeft(5, '0'));
                    // With FileSize 5, writing moves to the next numbered file once the current
                    // one holds 5,000,000 bytes or more.
                    if (info.Length >= this.FileSize * 1000000)
                    {
                        CreateFolderOrFile(ref folder, ref file, ref path, infoType, Operations.SwitchToNewFile);                        
                    }
                    
                    try
                    {
                        Client.CacheItem item = null;
                        // In the second pass the item is the one captured by the first pass; in
                        // the first pass it is read fresh by key through the tool cache.
                        if (dsBackup) item = (Client.CacheItem)enm.Value;
                        else
                            item = _toolcache.GetInternalCacheItem(enm.Key.ToString());

                        // Entries that are not plain cache data are deferred into dsKeys and
                        // skipped in this pass, so they are not counted as failures or written
                        // here. A null item is passed on to the null branch below and counted
                        // there.
                        if (!dsBackup && item != null && item.EntryType != Common.Caching.EntryType.CacheData)
                        {
                            dsKeys.Add(enm.Key.ToString(), item);
                            continue;
                        }

                        if (item != null)
                        {

                            // Dependencies go to a separate file in the current directory, one
                            // JSON line per key, before the item itself is buffered.
                            if (item.Dependency != null)
                            {
                                GetItemDependency(enm.Key.ToString(), item.Dependency, dsBackup);
                            }

                            // In the data-structure pass the record carries the structure's
                            // contents as a typed payload; otherwise it carries the value's
                            // serialized bytes.
                            DumpRecord record = GetProtoCacheItem(enm.Key.ToString(), item, dsBackup ? true : false);
                            
                            if (record != null)
                            {
                                WriteJsonRecord(mstream, record);
                                // Flushing empties the buffer: WriteIntoTheFile replaces mstream
                                // through the ref with a new stream.
                                if (mstream.Length >= memCapacity)
                                {
                                    string dataDumpLoc = this.Path + infoType.ToString() + folder.ToString().PadLeft(5, '0');
                                    WriteIntoTheFile(dataDumpLoc, ref mstream);
                                }

                            }
                            else
                            {
                                this.OutputProvider.WriteErrorLine("\nError: Unable to generate serializable cacheItem for key: " + enm.Key.ToString());
                                failedFiles++;
                                // With ErrorThreshhold 3, the third failed item ends this pass and
                                // the whole backup.
                                if (failedFiles >= this.ErrorThreshhold)
                                {
                                    thresholdreached = true;
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // No item came back for this key; it counts as a failed item, though
                            // no message is written.
                            failedFiles++;
                            if (failedFiles >= this.ErrorThreshhold)
                            {
                                thresholdreached = true;
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        // A missing assembly is treated as fatal for the whole run, so the
                        // exception propagates to DumpCacheData instead of being counted.
                        if (ex.Message.Contains(FAILEDASSEMBLY))
                        {
                            throw ex;
                        }
                        this.OutputProvider.WriteErrorLine(ex.Message);
                        failedFiles++;
                        // The item is counted and the loop moves on, but the pass now reports
                        // failure even if the threshold is never reached.
                        errorOccured = false;
                        if (failedFiles >= this.ErrorThreshhold)
                        {
                            thresholdreached = true;
                            return false;
                        }
                    }
                }
                // Writes whatever is still buffered after the last entry to the current data file.
                if (mstream.Length > 0)
                {
                    string dataDumpLoc = this.Path + infoType.ToString() + folder.ToString().PadLeft(5, '0');
                    WriteIntoTheFile(dataDumpLoc, ref mstream);
                }
                if (destStream != null)
                    destStream.Close();
                
                // The second pass ends here; only the first pass starts it.
                if(dsBackup) return errorOccured;  

                // The second pass writes into DataStructures with its own counters, starting again
                // at directory 00001.
                return MakeBackup(cache, path, dumpConfig, true, dsKeys) && errorOccured;
            }
            return errorOccured;
        }


        /// <summary>
        /// Keeps the numbered directory and file layout of the dump. CreateFolder makes
        /// Path/name/kind/nnnnn, numbered from folder with five digits and leading zeros, when file
        /// is a multiple of 50000; it points the cmdlet's Path at that directory, advances folder
        /// and sets file to 1. The file operations create kind plus the five-digit file number
        /// inside the current Path, and SwitchToNewFile first advances that number. Every caller
        /// passes its folder counter as file and its file counter as folder.
        /// </summary>
        private void CreateFolderOrFile(ref int file, ref int folder, ref string filePath, ItemInfo itemInfo, Operations operationType)
        {
            switch (operationType)
            {
                case Operations.CreateFolder:
                    {
                        if (file % 50000 == 0)
                        {
                            Directory.CreateDirectory(filePath + System.IO.Path.DirectorySeparatorChar + itemInfo.ToString() + System.IO.Path.DirectorySeparatorChar + folder.ToString().PadLeft(5, '0'));
                            // Later writes build file names by appending to this.Path, so it must
                            // end with the directory separator.
                            this.Path = filePath + System.IO.Path.DirectorySeparatorChar + itemInfo.ToString() + System.IO.Path.DirectorySeparatorChar + folder.ToString().PadLeft(5, '0') + System.IO.Path.DirectorySeparatorChar;
                            folder++;
                            file = 1;
                        }
                        break;
                    }
                case Operations.CreateFileIfNotExist:
                case Operations.SwitchToNewFile:
                    {
                        if(operationType == Operations.SwitchToNewFile) file++;
                        if (!System.IO.File.Exists(this.Path + itemInfo.ToString() + file.ToString().PadLeft(5, '0')))
                        {
                            // Dispose closes the handle that File.Create opens, so later appends
                            // through FileStream and reads through FileInfo can open the file.
                            System.IO.File.Create(this.Path + itemInfo.ToString() + file.ToString().PadLeft(5, '0')).Dispose();
                        }
                        break;
                    }                    
            }
        }

        #region Write Files

        /// <summary>
        /// The dump files are JSON Lines: one UTF-8 record per line, ended by \n, which is why
        /// unindented formatting is required.
        /// </summary>
        private static void WriteJsonRecord(Stream stream, object record)
        {
           string serializedRecord = JsonConvert.SerializeObject(record, DumpSerializerSettings);

            byte[] serializedRecordBytes = System.Text.Encoding.UTF8.GetBytes(serializedRecord + "\n");
            
            stream.Write(serializedRecordBytes, 0, serializedRecordBytes.Length);
        }

        /// <summary>
        /// Converts an object to a JSON tree with the same null-omitting settings as the record
        /// writer.
        /// </summary>
        private static JToken ToPayload(object value)
        {
            var serializer = JsonSerializer.Create(DumpSerializerSettings);
            return JToken.FromObject(value, serializer);
        }

        /// <summary>
        /// Builds the payload through NCache's JsonBinaryFormatter rather than Json.NET, then
        /// parses that text back into a JToken so it can sit inside a DumpRecord.
        /// </summary>
        private static JToken ToTypedPayload(object value)
        {
            string json = NCache.Serialization.Formatters.JsonBinaryFormatter.SerializeObject(value, false);
            return JToken.Parse(json);
        }


        /// <summary>
        /// Appends the buffer's contents to the file, creating the file if needed, and hands the
        /// caller a new empty buffer through the ref parameter. Without ref the caller would keep
        /// its full stream and write the same records again at the next flush.
        /// </summary>
        private void WriteIntoTheFile(string locatedPath, ref MemoryStream mstream)
        {
            FileStream destStream = new FileStream(locatedPath, FileMode.Append, FileAccess.Write);
            mstream.Position = 0;
            byte[] array = mstream.ToArray();
            destStream.Write(array, 0, array.Length);
            mstream = new MemoryStream(CAPACITY);
            destStream.Close();
        }

        /// <summary>
        /// Appends one JSON line holding the key and the protobuf form of its dependency to the
        /// CacheItemDependencies or DataStructureDependencies file. The file is created even when
        /// the dependency converts to null, in which case nothing is written. Exceptions propagate
        /// to MakeBackup's per-item catch.
        /// </summary>
        private void GetItemDependency(string key, Alachisoft.NCache.Runtime.Dependencies.CacheDependency ItemDependency, bool isDS)
        {
            try
            {
                ItemInfo infoType = isDS ? Util.ItemInfo.DataStructureDependencies : Util.ItemInfo.CacheItemDependencies;
                // this.Path is the current item directory set by CreateFolderOrFile, so each
                // numbered directory gets its own dependency file.
                string dependencyLoc = System.IO.Path.Combine(this.Path, infoType.ToString());
                if (!System.IO.File.Exists(dependencyLoc))
                {
                    System.IO.File.Create(dependencyLoc).Dispose();
                }
                Common.Protobuf.Dependency dependency = Common.Util.DependencyHelper.GetProtoBufDependency(ItemDependency);

                if (dependency != null)
                {
                    using (Stream destStream = File.Open(dependencyLoc, FileMode.Append))
                    {
                        DependencyItem depItem = new DependencyItem
                        {
                            key = key,
                            dependency = dependency
                        };

                        WriteJsonRecord(destStream, depItem);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds the serializable record for one entry. For a data structure it reads the entry
        /// again through the client cache and copies its contents into a DumpDSItem; for plain data
        /// it keeps the value's serialized bytes. The metadata below is copied in both cases.
        /// </summary>
        private DumpRecord GetProtoCacheItem(string key, Client.CacheItem item, bool dsStructure = false)
        {
            DumpRecord record = new DumpRecord();
            try
            {
                if (item != null)
                {
                    if (dsStructure)
                    {
                        DumpDSItem dumpItem = new DumpDSItem();
                        IList<Object> list = null;
                        IDictionary<String, Object> map = null;

                        // item.EntryType picks the branch while dsItem supplies the contents;
                        // entry types not listed here leave dumpItem as the empty instance created
                        // above.
                        var dsItem = this.cache.GetCacheItem(key);
                        switch (item.EntryType)
                        {

                            case Common.Caching.EntryType.DS_Counter:
                                {
                                    // A counter is stored as a one-element list holding its
                                    // current value.
                                    var val = ((ICounter)dsItem.GetValue<Object>()).Value;
                                    list = new List<Object>();
                                    list.Add(val);
                                    dumpItem = new DumpDSItem(key, dsItem.EntryType, list, null);
                                }
                                break;
                            case Common.Caching.EntryType.DS_Dictionary:
                                {
                                    // The distributed dictionary is copied into a plain Dictionary
                                    // so it serializes as ordinary JSON content.
                                    map = new Dictionary<string, object>((IDistributedDictionary<string, Object>)dsItem.GetValue<Object>());
                                    dumpItem = new DumpDSItem(key, dsItem.EntryType, default, map);
                                }
                                break;
                            case Common.Caching.EntryType.DS_List:
                                {
                                    var val = (IDistributedList<object>)dsItem.GetValue<Object>();
                                    // Lists, hash sets and queues are all flattened into a List in
                                    // their enumeration order.
                                    list = new List<Object>(val);
                                    dumpItem = new DumpDSItem(key, dsItem.EntryType, list, null);
                                }
                                break;
                            case Common.Caching.EntryType.DS_HashSet:
                                {
                                    var val = (IDistributedHashSet<Object>)dsItem.GetValue<Object>();
                                    list = new List<Object>(val);
                                    dumpItem = new DumpDSItem(key, dsItem.EntryType, list, null);
                                }
                                break;
                            case Common.Caching.EntryType.DS_Queue:
                                {
                                    var val = (IDistributedQueue<Object>)dsItem.GetValue<Object>();
                                    list = new List<Object>(val);
                                    dumpItem = new DumpDSItem(key, dsItem.EntryType, list, null);
                                }
                                break;
                        }
                        record.payload = ToTypedPayload(dumpItem);
                    }
                    else
                    {
                        record.onevalue = item.GetSerializedValue;
                    }
                    record.key = key;

                    if (!string.IsNullOrEmpty(item.EntryType.ToString()))
                    {
                        record.entryType = item.EntryType.ToString();
                    }

                    if (!string.IsNullOrEmpty(item.Group))
                    {
                        record.group = item.Group;
                    }
                    if (!string.IsNullOrEmpty(item.SubGroup))
                    {
                        record.subGroup = item.SubGroup;
                    }
                    record.priority = (int)item.Priority;
                    // This is the time of the export, not the time the item was created in the
                    // cache.
                    record.creationTime = DateTime.Now.Ticks;
                    // Both expiration branches store item.Expiration.ExpireAfter in the same
                    // remainingabs field, so it is set whenever either expiration is.
                    if (item.AbsoluteExpiration.Ticks != ConvHelper.NoAbsoluteExpiration.Ticks)
                    {
                        record.absExp = item.AbsoluteExpiration.Ticks;
                        record.remainingabs = item.Expiration.ExpireAfter.Ticks;
                    }
                    // TimeSpan.Zero is taken as no sliding expiration and leaves sldExp unset.
                    if (item.SlidingExpiration != TimeSpan.Zero)
                    {
                        record.sldExp = item.SlidingExpiration.Ticks;
                        record.remainingabs = item.Expiration.ExpireAfter.Ticks;
                    }
                    if (item.Version != null)
                    {
                        record.version = item.Version.Version;
                    }

                    if (item.Tags != null)
                    {
                        Hashtable tagInfoHashtable = new Hashtable();
                        ArrayList items = new ArrayList(item.Tags);
                        tagInfoHashtable.Add("type", record.objectType);
                        tagInfoHashtable.Add("tags-list", items);
                        record.tagInfo = Caching.Util.ProtobufHelper.GetTagInfoObj(tagInfoHashtable);
                    }

                    if (item.QueryInfo != null)
                    {
                        Hashtable queryInfo = new Hashtable();
                        queryInfo = item.QueryInfo;
                        record.queryInfo = Caching.Util.ProtobufHelper.GetQueryInfoObj(queryInfo);
                    }


                    // Named tag values and their types are gathered into two tables with the same
                    // keys, so the types are saved alongside the values.
                    if (item.NamedTags != null)
                    {
                        System.Collections.IEnumerator it = item.NamedTags.GetEnumerator();
                        Hashtable dataHt = new Hashtable();
                        Hashtable namedTagsList = new Hashtable();
                        Hashtable namedTagsTypesList = new Hashtable();

                        var obj = item.NamedTags as INamedTagTypeRetrieval;

                        while (it.MoveNext())
                        {
                            var kv = (DictionaryEntry)it.Current;
                            namedTagsList.Add(kv.Key, kv.Value);

                            // Relies on NamedTags also implementing INamedTagTypeRetrieval to look
                            // up each tag's type by its key.
                            var type = obj.GetTypeInternal(kv.Key);
                            namedTagsTypesList.Add(kv.Key, type);
                        }
                        dataHt.Add("named-tags-list", namedTagsList);
                        dataHt.Add("named-tags-types-list", namedTagsTypesList);
                        if (dataHt != null)
                        {
                            record.namedTagInfo = Caching.Util.ProtobufHelper.GetNamedTagInfoObj(dataHt, true);
                        }
                    }
                    // A missing object type is recorded as an empty string rather than left out.
                    record.objectType = (string.IsNullOrEmpty(item.ObjectType) ? string.Empty : item.ObjectType);
                    record.flag = item.FlagMap.Data;
                    record.isModuleData = item.IsModuleData;
                    // Module data also records the owning module's name and version.
                    if (item.IsModuleData)
                    {
                        record.moduleInfo = new NCache.Common.Protobuf.ModuleInfo();
                        record.moduleInfo.name = item.ModuleInfo.Name;
                        record.moduleInfo.version = item.ModuleInfo.Version;
                        if (this.failedresolver) this.failedresolver = false;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return record;
        }

        #endregion

        /// <summary>
        /// Returns null when there is no tool cache or the call throws; BackupTopics and
        /// StoreDumpConfig treat null or empty as no store type.
        /// </summary>
        private string GetStoreType()
        {
            try
            {
                return _toolcache != null ? _toolcache.GetStoreType() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Collects topics, durable subscriptions and messages from every listed server where the
        /// cache is running, and writes them under Path/name. The contact server comes from
        /// GetTopicsServer and the rest from its list of the cache's nodes. Any failure is rethrown
        /// wrapped. Because DumpCacheData calls this before writing the config or the items, such a
        /// failure ends the export before any cache data is written.
        /// </summary>
        private void BackupTopics(string path)
        {
            // Topics are backed up only when the cache reports a store type; with none, this
            // returns before contacting any server.
            if (string.IsNullOrEmpty(GetStoreType()))
            {
                return;
            }

            NCacheRPCService rpcService = new NCacheRPCService(string.Empty);
            NCache.Management.ICacheServer cacheServer = null;

            try
            {
                rpcService.ServerName = GetTopicsServer();
                // Waits up to 30 seconds for the management connection.
                cacheServer = rpcService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                if (cacheServer == null)
                {
                    throw new InvalidOperationException("Could not contact cache server " + GetTopicsServer() + ".");
                }

                byte[] userId = null;
                byte[] password = null;

                // Credentials are sent only when both a user and a password were given, each
                // encrypted; otherwise both stay null.
                if (!string.IsNullOrEmpty(this.UserId) && !string.IsNullOrEmpty(this.Password))
                {
                    userId = Common.EncryptionUtil.Encrypt(this.UserId);
                    password = Common.EncryptionUtil.Encrypt(this.Password);
                }

                // Case-insensitive, so a server reported under differently cased names is visited
                // once.
                HashSet<string> serverList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                serverList.Add(GetTopicsServer());

                Node[] cacheServers = cacheServer.GetCacheServers(Name.ToLower());
                if (cacheServers != null)
                {
                    foreach (Node node in cacheServers)
                    {
                        if (node?.Address?.IpAddress != null)
                        {
                            serverList.Add(node.Address.IpAddress.ToString());
                        }
                    }
                }

                // Shared across servers: topics merge by name ignoring case, and message ids are
                // remembered per topic so a message read from two servers is kept once.
                Dictionary<string, TopicBackupItem> topicsByName = new Dictionary<string, TopicBackupItem>(StringComparer.InvariantCultureIgnoreCase);
                List<TopicMessageItem> messages = new List<TopicMessageItem>();
                Dictionary<string, HashSet<string>> messageIdsByTopic = new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);
                int missedMessages = 0;

                foreach (string server in serverList)
                {
                    NCacheRPCService serverRpcService = new NCacheRPCService(string.Empty);
                    NCache.Management.ICacheServer serverCacheServer = null;

                    try
                    {
                        serverRpcService.ServerName = server;
                        serverCacheServer = serverRpcService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                        if (serverCacheServer == null)
                        {
                            throw new InvalidOperationException("Could not contact cache server " + server + ".");
                        }

                        // Servers where this cache is not running contribute nothing; the finally
                        // block still releases the connection.
                        if (!serverCacheServer.IsRunning(Name.ToLower()))
                            continue;

                        IList<TopicBackupItem> serverTopics = GetTopics(serverCacheServer, userId, password);
                        foreach (TopicBackupItem topic in serverTopics)
                        {
                            TopicBackupItem existingTopic;
                            // The first server to report a topic supplies its object; later copies
                            // only add subscriptions to it.
                            if (!topicsByName.TryGetValue(topic.TopicName, out existingTopic))
                            {
                                topicsByName.Add(topic.TopicName, topic);
                                continue;
                            }

                            foreach (TopicSubscriptionItem subscription in topic.Subscriptions)
                            {
                                // A subscription is added only if no existing one has the same
                                // name, policy and type; subscriptions that differ in any of the
                                // three are both kept.
                                if (!existingTopic.Subscriptions.Exists(item =>
                                    item.SubscriptionName == subscription.SubscriptionName &&
                                    item.SubscriptionPolicy == subscription.SubscriptionPolicy &&
                                    item.SubscriptionType == subscription.SubscriptionType))
                                {
                                    existingTopic.Subscriptions.Add(subscription);
                                }
                            }
                        }

                        ReadMessages(serverCacheServer, serverTopics, userId, password, messages, messageIdsByTopic, ref missedMessages);
                    }
                    catch (Exception ex)
                    {
                        // One unreachable or failing server aborts the whole topic backup rather
                        // than being skipped.
                        throw new InvalidOperationException("Failed to back up topics and messages from server " + server + ".", ex);
                    }
                    finally
                    {
                        if (serverCacheServer != null)
                        {
                            serverCacheServer.Dispose();
                        }

                        serverRpcService.Dispose();
                    }
                }

                // With no topic there can be no messages, so nothing is written.
                if (topicsByName.Count == 0)
                {
                    this.OutputProvider.WriteLine("No topic found in cache " + this.Name + ".");
                    return;
                }

                List<TopicBackupItem> topics = new List<TopicBackupItem>(topicsByName.Values);
                WriteTopics(topics, path);

                int subscriptionCount = 0;
                foreach (TopicBackupItem topic in topics)
                {
                    subscriptionCount += topic.Subscriptions.Count;
                }

                this.OutputProvider.WriteLine("Backed up " + topicsByName.Count + " topic(s) with " + subscriptionCount + " durable subscription(s) of cache " + this.Name + ".");

                // When some messages were missed and none were read, only the missed count below
                // is reported.
                if (messages.Count > 0)
                {
                    WriteMessages(messages, path);
                    this.OutputProvider.WriteLine("Backed up " + messages.Count + " message(s) of cache " + this.Name + ".\n");
                }
                else if (missedMessages == 0)
                {
                    this.OutputProvider.WriteLine("No message found in the topics of cache " + this.Name + ".\n");
                }

                if (missedMessages > 0)
                {
                    this.OutputProvider.WriteLine(missedMessages + " message(s) could not be read from their topic and were not backed up.\n");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to back up the topics of cache " + this.Name + ".", ex);
            }
            finally
            {
                if (cacheServer != null)
                {
                    cacheServer.Dispose();
                }

                rpcService.Dispose();
            }
        }

        /// <summary>
        /// Asks the server for the topics configured for backup, dropping null entries and the
        /// internal event topics.
        /// </summary>
        private IList<TopicBackupItem> GetTopics(NCache.Management.ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            List<TopicBackupItem> topics = new List<TopicBackupItem>();
            List<TopicBackupItem> configuredTopics = cacheServer.GetTopicsForBackup(Name.ToLower(), userId, password);

            if (configuredTopics == null)
            {
                return topics;
            }

            foreach (TopicBackupItem topic in configuredTopics)
            {
                if (topic != null && !IsDefaultTopicName(topic.TopicName))
                {
                    topics.Add(topic);
                }
            }

            return topics;
        }

        /// <summary>
        /// Reads each topic's message ids, then fetches the messages in batches of
        /// MessageBatchSize, adding only messages whose id was not already seen for that topic.
        /// Missed counts reported by the server are summed into missed; a null chunk is skipped
        /// without counting anything.
        /// </summary>
        private void ReadMessages(NCache.Management.ICacheServer cacheServer, IList<TopicBackupItem> topics, byte[] userId, byte[] password, IList<TopicMessageItem> messages, IDictionary<string, HashSet<string>> messageIdsByTopic, ref int missed)
        {
            foreach (TopicBackupItem topic in topics)
            {
                string[] messageIds = cacheServer.GetTopicMessageIds(Name.ToLower(), topic.TopicName, userId, password);

                if (messageIds == null || messageIds.Length == 0)
                {
                    continue;
                }

                for (int i = 0; i < messageIds.Length; i += MessageBatchSize)
                {
                    // The last batch takes what is left: with 250 ids, i runs 0, 100 and 200,
                    // giving counts of 100, 100 and 50.
                    int count = Math.Min(MessageBatchSize, messageIds.Length - i);
                    string[] batch = new string[count];
                    Array.Copy(messageIds, i, batch, 0, count);

                    TopicMessageChunk chunk = cacheServer.GetTopicMessages(Name.ToLower(), topic.TopicName, batch, userId, password);

                    if (chunk != null)
                    {
                        HashSet<string> topicMessageIds;
                        if (!messageIdsByTopic.TryGetValue(topic.TopicName, out topicMessageIds))
                        {
                            // Ids compare ordinally, so ids differing only in case are separate
                            // messages, while topic names themselves match ignoring case.
                            topicMessageIds = new HashSet<string>(StringComparer.Ordinal);
                            messageIdsByTopic.Add(topic.TopicName, topicMessageIds);
                        }

                        foreach (TopicMessageItem message in chunk.Messages)
                        {
                            if (topicMessageIds.Add(message.MessageId))
                            {
                                messages.Add(message);
                            }
                        }

                        missed += chunk.MissedMessages;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the server for the first management connection: the first comma-separated entry of
        /// Server, or this machine's name when Server is empty or holds only commas.
        /// </summary>
        private string GetTopicsServer()
        {
            if (string.IsNullOrEmpty(Server))
            {
                return System.Environment.MachineName;
            }

            string[] servers = Server.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (servers.Length == 0)
            {
                return System.Environment.MachineName;
            }

            // The entry's host only: a client port given with it ("127.0.0.1:9800") is not the
            // management port the topics are read on.
            return Alachisoft.NCache.Automation.NetCore.NCacheClient.NCacheClientBuilder.ParseServerList(servers[0].Trim())[0].Name;
        }

        /// <summary>
        /// Null or empty names count as default, so such topics are never backed up; the three
        /// internal event topic names are compared exactly, with case.
        /// </summary>
        internal static bool IsDefaultTopicName(string topicName)
        {
            if (string.IsNullOrEmpty(topicName))
            {
                return true;
            }

            return topicName.Equals("$ContinuousQueryEvents$") ||
                   topicName.Equals("$GeneralEvents$") ||
                   topicName.Equals("$ItemLevelEvents$");
        }

        /// <summary>
        /// Buffers every topic in memory and writes them with one append at the end. No size switch
        /// is made, so all topics land in one file, Topics00001, in directory Topics/00001.
        /// </summary>
        internal void WriteTopics(IList<TopicBackupItem> topics, string path)
        {
            int file = 1;
            int folder = 0;
            // This is only the starting capacity; the MemoryStream grows past it as topics are
            // added.
            const int memCapacity = CAPACITY;
            MemoryStream mstream = new MemoryStream(memCapacity);

            foreach (TopicBackupItem topic in topics)
            {
                CreateFolderOrFile(ref folder, ref file, ref path, Util.ItemInfo.Topics, Operations.CreateFolder);
                CreateFolderOrFile(ref folder, ref file, ref path, Util.ItemInfo.Topics, Operations.CreateFileIfNotExist);
                WriteJsonRecord(mstream, topic);
            }

            if (mstream.Length > 0)
            {
                string dumpLoc = this.Path + Util.ItemInfo.Topics.ToString() + folder.ToString().PadLeft(5, '0');
                WriteIntoTheFile(dumpLoc, ref mstream);
            }
        }

        /// <summary>
        /// Lays messages out the way MakeBackup lays out cache items: a new numbered file once the
        /// flushed size reaches FileSize megabytes, a flush whenever the buffer reaches CAPACITY,
        /// and a final flush of the rest.
        /// </summary>
        internal void WriteMessages(IList<TopicMessageItem> messages, string path)
        {
            int file = 1;
            int folder = 0;
            const int memCapacity = CAPACITY;
            MemoryStream mstream = new MemoryStream(memCapacity);

            foreach (TopicMessageItem message in messages)
            {
                CreateFolderOrFile(ref folder, ref file, ref path, Util.ItemInfo.Messages, Operations.CreateFolder);
                CreateFolderOrFile(ref folder, ref file, ref path, Util.ItemInfo.Messages, Operations.CreateFileIfNotExist);

                FileInfo info = new FileInfo(Path + Util.ItemInfo.Messages.ToString() + folder.ToString().PadLeft(5, '0'));
                if (info.Length >= FileSize * 1000000)
                {
                    CreateFolderOrFile(ref folder, ref file, ref path, Util.ItemInfo.Messages, Operations.SwitchToNewFile);
                }

                WriteJsonRecord(mstream, message);
                if (mstream.Length >= memCapacity)
                {
                    string dumpLoc = Path + Util.ItemInfo.Messages.ToString() + folder.ToString().PadLeft(5, '0');
                    WriteIntoTheFile(dumpLoc, ref mstream);
                }
            }

            if (mstream.Length > 0)
            {
                string dumpLoc = Path + Util.ItemInfo.Messages.ToString() + folder.ToString().PadLeft(5, '0');
                WriteIntoTheFile(dumpLoc, ref mstream);
            }
        }

        /// <summary>
        /// Writes dump.config in the backup root as key=value lines: serializationFormat always,
        /// storeType and ncacheVersion only when known. The dictionary is also returned through the
        /// out parameter. It always returns true, so it never keeps DumpCacheData from running the
        /// item backup.
        /// </summary>
        private bool StoreDumpConfig(out Dictionary<string, string> dumpConfig, Client.ICache cache, string filePath)
        {
            dumpConfig = new Dictionary<string, string>();
            var serializationFormat = ((cache as Client.Cache).SerializationFormat);
            dumpConfig.Add("serializationFormat", serializationFormat.ToString());

            string storeType = GetStoreType();
            if (!string.IsNullOrEmpty(storeType))
                dumpConfig.Add("storeType", storeType);

            string ncacheVersion = ProductVersion.GetVersion();
            if (!string.IsNullOrEmpty(ncacheVersion))
                dumpConfig.Add("ncacheVersion", ncacheVersion);

            var filepath = filePath + System.IO.Path.DirectorySeparatorChar + DumpConfigFileName;
            
            // A no-op when the topic backup already created the root; File.Create then truncates
            // any earlier config before the lines are appended.
            Directory.CreateDirectory(filePath);

            File.Create(filepath).Close();

            foreach (KeyValuePair<string, string> row in dumpConfig)
            {
                File.AppendAllText(filepath, row.Key + "=" + row.Value + "\n");
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Runs the whole export and reports its outcome; every exception is caught here and
        /// printed with its full details. Order matters: topics first, then dump.config, then cache
        /// items. The cache connection is disposed in finally whatever happens.
        /// </summary>
        public void DumpCacheData()
        {
            try
            {
                if (!ValidateParameters())
                {
                    return;
                }
                CacheConnectionOptions options = new CacheConnectionOptions();
                // The export reads from the cache servers rather than through any local client
                // cache.
                options.IgnoreClientCache = true;
                // Credentials are attached only when both values differ from the empty string.
                if (UserId != string.Empty && Password != string.Empty)
                {
                    options.UserCredentials = new Credentials(UserId, Password);
                }
                options = Util.ToolsUtil.AddServersInCacheConnectionOptions(Server, options, Name, false);
                cache = CacheManager.GetCache(Name.ToLower(), options);
                _toolcache = cache as IToolCache;
                Stopwatch stopWatch = new Stopwatch();
                TimeSpan timeTaken = new TimeSpan();
                // The same root that ValidateParameters checked does not yet exist; the writers
                // build their subdirectories under it.
                String path = System.IO.Path.Combine(this.Path, Name.ToLower());
                stopWatch.Start();
                Dictionary<string, string> dumpConfig = null;
                BackupTopics(path);

                // The && short-circuits, so MakeBackup runs only after dump.config is written.
                if (StoreDumpConfig(out dumpConfig, cache, path) && MakeBackup(cache, path, dumpConfig, false))
                {
                    stopWatch.Stop();
                    timeTaken = stopWatch.Elapsed;

                    // Minutes and seconds keep two digits and milliseconds are shown in
                    // hundredths: 1 min 5.237 s prints as 00:01:05.23.
                    string elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", timeTaken.Hours, timeTaken.Minutes, timeTaken.Seconds, timeTaken.Milliseconds / 10);
                    this.OutputProvider.WriteLine("\n\nBackup created successfully at " + path);
                    this.OutputProvider.WriteLine("Time Taken: " + elapsedTime);
                }
                else
                {
                    // A false result without thresholdreached means at least one item threw an
                    // exception.
                    if (thresholdreached)
                    {
                        this.OutputProvider.WriteErrorLine("\nError Threshold reached!");
                    }
                    else
                    {
                        this.OutputProvider.WriteErrorLine("\nFailed to back up files to " + path + "\nFailed files: " + failedFiles);
                    }
                }
            }
            catch (Exception ex)
            {
                this.OutputProvider.WriteErrorLine("\nError: " + ex.Message);
                this.OutputProvider.WriteErrorLine(ex.ToString());
            }
            finally
            {
                if (cache != null)
                    cache.Dispose();
            }
            this.OutputProvider.WriteLine(Environment.NewLine);
        }

        /// <summary>
        /// Resolves an assembly by loading the DLL with the same simple name from
        /// integrations/DistributedLucene, found three directories above the folder holding the
        /// executing assembly. Any failure returns null, leaving the load to fail as it otherwise
        /// would.
        /// </summary>
        private System.Reflection.Assembly ModuleAssemblyHandler(object sender, ResolveEventArgs args)
        {
            try
            {
                string directory = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).Parent.Parent.Parent.FullName;
                string integrationPath = System.IO.Path.Combine(directory, "integrations");
                string path = System.IO.Path.Combine(integrationPath, "DistributedLucene");
                string assemblyPath = System.IO.Path.Combine(path, new AssemblyName(args.Name).Name + ".dll");
                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Hands this instance, boxed as object, to CommandLineParser together with args.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }


        /// <summary>
        /// PowerShell calls this once per invocation, so the export runs once regardless of
        /// pipeline input. Output goes to the PowerShell host, and the assembly resolver is
        /// attached before the export starts; each call adds one more subscription to
        /// AssemblyResolve.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                this.OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);
                this.TOOLNAME = "Export-CacheData";
                DumpCacheData();
            }
            catch (Exception ex)
            {
                this.OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Left empty because all work happens in BeginProcessing.
        /// </summary>
        protected override void ProcessRecord()
        {
            
        }
    }
}
