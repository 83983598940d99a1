/*
 * Keeps a list of index entries in a modules-metadata.ncconf XML file inside an index folder. Each
 * entry holds a name, path, UID, main or replica type and taxonomy flag. LoadMetaData creates the
 * folder and the file when they are missing and then parses the file into MetaData.
 * SaveConfiguration rewrites the whole file from MetaData. Registering and unregistering reload
 * from disk, change the list and save, all under a static lock, so they work on what the file
 * holds at that moment. The class also counts entries and measures the size of an index folder on
 * disk.
 */
using System;
using System.IO;
using System.Linq;

using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Common.Module.Dom
{
    public class ModuleMetaDataManager
    {
        /// <summary>
        /// Static, so every instance shares it; it guards only the file write in SaveConfiguration.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Also static, so register, unregister and the missing-file check are serialized across
        /// instances. Monitor locks are reentrant, so LoadMetaData can take this lock again inside
        /// RegisterIndexMetadata without deadlocking.
        /// </summary>
        private static object _metaDataLock = new object();

        private string _metaDataFileName;

        private string _indexPath = "";

        private string _fileName = "modules-metadata.ncconf";

        private LuceneModuleMetaData _metaData;

        public LuceneModuleMetaData MetaData
        {
            get
            {
                return _metaData;
            }
            set { _metaData = value; }
        }

        internal static string ENDSTRING = "\r\n";

        private static ModuleMetaDataManager _instance;

        public ModuleMetaDataManager(string indexPath)
        {
            this._indexPath = indexPath;

            // A new object's _metaData is always null at this point, so every construction loads
            // or creates the file.
            if (_metaData == null)
            {
                this.LoadMetaData();
            }
        }

        public static ModuleMetaDataManager GetInstance(string indexPath)
        {
            // The path counts only on the first call; later calls get the same instance whatever
            // path they pass.
            if (_instance == null)
            {
                _instance = new ModuleMetaDataManager(indexPath);
            }

            return _instance;
        }

        public string IndexPath
        {
            get { return _indexPath; }
        }

        public bool RegisterIndexMetadata(string indexName, string dirPath, string objectUID, bool isMirror,bool isTaxonomy)
        {
            lock (_metaDataLock)
            {
                // Reloads first, so the duplicate check below runs against the current file
                // contents and not a stale in-memory list.
                LoadMetaData();

                Index[] indexes = MetaData.Indexes.Index;
                Index index = null;
                bool isNew = false;
                if (indexes != null && indexes.Length > 0)
                {
                    index = this.GetExistingModuleIndex(indexName, isMirror);
                }

                if (index == null)
                {
                    index = new Index();
                    index.Name = indexName;
                    index.Path = dirPath;
                    index.UId = objectUID;
                    // These same two strings are what GetExistingModuleIndex and
                    // GetAllConfiguredIndexesCount match on.
                    index.Type = isMirror ? "replica" : "main";
                    isNew = true;
                }
                // The taxonomy flag is only raised here, never cleared.
                if (index.IsTaxonomy == false && isTaxonomy)
                {
                    index.IsTaxonomy = isTaxonomy;
                }
                
                // Saves only when an entry was added. Returns true for a new entry and false when
                // one with that name and type already existed.
                if (isNew)
                {
                    MetaData.Indexes.Add(index);
                    SaveConfiguration();
                }

                return isNew;
            }
        }

        /// <summary>
        /// Only the main entry (isMirror false) is removed. The first lookup reads the in-memory
        /// list without the lock, so a name missing there returns false without the file being
        /// read.
        /// </summary>
        public bool UnRegisterIndexMetadata(string indexName)
        {
            Index[] indexes = MetaData.Indexes.Index;
            if (indexes != null && indexes.Length > 0)
            {
                //We dont await here,we just need to make sure we remove the metatdata about this index from the lucene folder

                Index index = this.GetExistingModuleIndex(indexName, false);
                if (index != null)
                {
                    lock (_metaDataLock)
                    {
                        LoadMetaData();
                        // Looks the entry up again in the reloaded list, so the object removed is
                        // the one that list holds.
                        index = this.GetExistingModuleIndex(indexName, false);
                        // The entry may have left the file since the unlocked check.
                        if (index == null)
                        {
                            return false;
                        }
                        MetaData.Indexes.Remove(index);
                        SaveConfiguration();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A linear scan that returns the first entry whose name and type both match, ignoring
        /// case; ("Docs", true) matches an entry named "docs" of type "Replica". It returns null
        /// when the list is null or nothing matches.
        /// </summary>
        public Index GetExistingModuleIndex(string indexName, bool isMirror)
        {
            string type = isMirror ? "replica" : "main";
            if (MetaData.Indexes.Index != null)
            {
                for (int i = 0; i < MetaData.Indexes.Index.Length; i++)
                {
                    if (string.Equals(MetaData.Indexes.Index[i].Name, indexName, StringComparison.OrdinalIgnoreCase)
                        &&
                        string.Equals(MetaData.Indexes.Index[i].Type, type, StringComparison.OrdinalIgnoreCase))
                    {
                        return MetaData.Indexes.Index[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts entries whose type is exactly "replica" when isMirror is true, or exactly "main"
        /// when false, compared case-sensitively. For entries main, replica, main the result is 2
        /// for false and 1 for true.
        /// </summary>
        public int GetAllConfiguredIndexesCount(bool isMirror)
        {
            int count = 0;

            if (MetaData.Indexes.Index != null)
            {
                var indexes =MetaData.Indexes.Index.ToArray();
                foreach (var item in indexes)
                {
                    if (item.Type.Equals("replica") && isMirror == true)
                    {
                        count++;
                    }
                    else if (item.Type.Equals("main") && isMirror == false)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// CombinePath may create the index folder. When the file is absent, the in-memory
        /// metadata, or a new one holding an empty Indexes, is written first so that LoadXml has a
        /// file to read.
        /// </summary>
        public void LoadMetaData()
        {
            try
            {
                if (string.IsNullOrEmpty(_metaDataFileName))
                {
                    CombinePath();
                }

                lock (_metaDataLock)
                {
                    if (File.Exists(_metaDataFileName) == false)
                    {
                        if (_metaData == null)
                        {
                            _metaData = new LuceneModuleMetaData();
                            _metaData.Indexes = new Indexes();
                        }
                        SaveConfiguration();
                    }
                }
                this.LoadXml();
            }
            catch (Exception ex)
            {
                // Only a missing-directory message becomes a DirectoryNotFoundException. The
                // cached file name is cleared so the next call recomputes it. Any other exception
                // stops here and is not rethrown, and MetaData keeps whatever it held.
                if (ex.Message.Contains("Could not find a part of the path"))
                {
                    _metaDataFileName = "";
                    throw new DirectoryNotFoundException(" Could not find index path " + _indexPath);
                }
            }
        }

        /// <summary>
        /// Replaces _metaData with a fresh object, so Index references taken earlier belong to the
        /// old list. When nothing is read, or the cast yields null, a new empty
        /// LuceneModuleMetaData is used instead.
        /// </summary>
        private void LoadXml()
        {
            if (string.IsNullOrEmpty(_metaDataFileName))
            {
                this.CombinePath();
            }

            ConfigurationBuilder builder = new ConfigurationBuilder(_metaDataFileName);
            builder.RegisterRootConfigurationObject(typeof(LuceneModuleMetaData));
            builder.ReadConfiguration();
            LuceneModuleMetaData metaData = null;
            object[] configs = builder.Configuration;
            
            if (configs != null && configs.Length > 0)
            {
                for (int i = 0; i < configs.Length; i++)
                {
                    metaData = configs[i] as LuceneModuleMetaData;
                    // The loop exits after its first pass, so only configs[0] is ever examined.
                    break;
                }
            }
            
            this._metaData = metaData;
            if (this._metaData == null)
            {
                this._metaData = new LuceneModuleMetaData();
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so the whole file is replaced by the XML of
        /// MetaData.
        /// </summary>
        public void SaveConfiguration()
        {
            if (string.IsNullOrEmpty(_metaDataFileName))
            {
                CombinePath();
            }

            FileStream dataFile = null;
            StreamWriter dataWriter = null;

            lock (_lock)
            {
                try
                {
                    dataFile = new FileStream(_metaDataFileName, FileMode.Create, FileAccess.Write);
                    dataWriter = new StreamWriter(dataFile);
                    dataWriter.Write(this.ToXml());
                    dataWriter.Flush();
                }
                catch (Exception ex)
                {
                    // Rethrown as a plain Exception that keeps the original message and inner
                    // exception. The finally block closes the writer and the stream either way.
                    throw new Exception(ex.Message, ex);
                }
                finally
                {
                    if (dataWriter != null)
                    {
                        dataWriter.Close();
                    }
                    if (dataFile != null)
                    {
                        dataFile.Close();
                    }
                }
            }
        }

        private string ToXml()
        {
            System.Text.StringBuilder metadataXml = new System.Text.StringBuilder();

            // Registers the same root type that LoadXml reads, so the written XML can be parsed
            // back.
            ConfigurationBuilder builder = new ConfigurationBuilder(new object[] { _metaData });
            builder.RegisterRootConfigurationObject(typeof(LuceneModuleMetaData));

            metadataXml.Append(builder.GetXmlString());
            return metadataXml.ToString();
        }

        /// <summary>
        /// Throws when no index path is set, creates the folder if it is missing, and caches the
        /// file path; index path "idx" gives "idx" combined with modules-metadata.ncconf.
        /// </summary>
        private void CombinePath()
        {
            if (_indexPath == null || _indexPath.Length == 0)
            {
                throw new Exception("Missing lucene folder information");
            }
            if (!Directory.Exists(_indexPath))
            {
                Directory.CreateDirectory(_indexPath);
            }
            _metaDataFileName = Path.Combine(_indexPath, _fileName);
        }

        /// <summary>
        /// Returns a new array holding the same Index objects, or null when there are no entries.
        /// </summary>
        public Index[] GetAllConfiguredIndexes()
        {
            Index[] indicesArray = MetaData.Indexes.Index;
            if (indicesArray == null)
                return null;

            return MetaData.Indexes.Index.ToArray();
        }

        /// <summary>
        /// Only computes and returns the total byte size of the entry's folder. It returns 0 when
        /// the entry or its folder does not exist.
        /// </summary>
        public long UpdateIndexSize(string indexName, bool isMirror)
        {
            Index index = this.GetExistingModuleIndex(indexName, isMirror);

            if (index != null)
            {
                // If the stored path is absolute, Path.Combine returns it unchanged; otherwise it
                // is resolved under the index path.
                string path = Path.Combine(_indexPath, index.Path);

                return CalculateIndexSize(path);
            }

            return 0;
        }

        private long CalculateIndexSize(string indexPath)
        {
            long result = 0;

            if (Directory.Exists(indexPath))
                result += DirectorySize(new DirectoryInfo(indexPath));

            return result;
        }

        /// <summary>
        /// Adds up the file lengths in this folder, then recurses into each subfolder. If a file or
        /// folder disappears during the walk, only the failing call returns 0, so its subtree
        /// counts as 0 while sizes already summed by its parent remain. Other exception types
        /// propagate.
        /// </summary>
        private long DirectorySize(DirectoryInfo directory)
        {
            long result = 0;
            try
            {
                // 1) Get files for current directory and calculate its sum
                FileInfo[] files = directory.GetFiles();
                for (int i = 0; i < files.Length; ++i)
                {
                    FileInfo file = files[i];

                    if (file != null && file.Exists)
                        result += file.Length;
                }

                // 2) Combine with recoursive sum for directory's child directory
                DirectoryInfo[] directories = directory.GetDirectories();
                for (int i = 0; i < directories.Length; ++i)
                {
                    DirectoryInfo subdir = directories[i];

                    if (subdir != null && subdir.Exists)
                        result += this.DirectorySize(subdir);
                }
            }
            catch (FileNotFoundException)
            {
                //Result must be rolled back.
                //Possibility that this operation gets failed, when there is some write operation in process,

                return 0;
            }
            catch (DirectoryNotFoundException)
            {
                return 0;
            }

            return result;
        }
    }
}
