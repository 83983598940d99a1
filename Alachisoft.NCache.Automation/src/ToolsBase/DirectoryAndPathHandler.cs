/*
 * Derives the paths the index-transfer tooling needs from a local index path, a cache name and the
 * cache's server configuration. Local values (split directory, temp metadata file, free space,
 * file sizes, bucket folders) come straight from Path. Server-side destinations come from the
 * IndexPath parameter of an enabled Lucene module in CacheConfig, so CacheConfig must be set
 * before those properties are read. GetDirectories arranges the split's bucket folders by the
 * number after their last hyphen. FilterDirectoriesBasedUponBackets then picks from that array the
 * folders for one node's main buckets, and CalculateIndexSize can total the result.
 */
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// This class handles initializing and storing paths, as well as calculating or getting information from paths for use by other classes.
    /// </summary>
    class DirectoryAndPathHandler
    {
        #region Constructor
        /// <summary>
        /// IndexName is the last path segment without its extension: "C:\idx\orders.v2" gives
        /// "orders".
        /// </summary>
        public DirectoryAndPathHandler(string path, string cacheName)
        {
            Path = path;
            _cacheName = cacheName;
            IndexName = System.IO.Path.GetFileNameWithoutExtension(Path);
        }
        #endregion
        #region Member Variables
        private readonly string _cacheName;
        #region GetSet
        /// <summary>
        /// This is set from outside; GetIndexPath, the destination paths and Topology all
        /// dereference it, so reading them while it is null throws.
        /// </summary>
        internal Alachisoft.NCache.Config.NewDom.CacheServerConfig CacheConfig { get; set; }
        #region Paths
        #region Readonly
        /// <summary>
        /// Free space on the drive holding Path, or 0 if the drive cannot be read.
        /// </summary>
        internal long GetLocalAvailableSpace
        {
            get
            {
                try
                {
                    DriveInfo d = new DriveInfo(Path);
                    return d.AvailableFreeSpace;
                }
                catch (Exception exc)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Counts only files directly in Path; subdirectories are not included.
        /// </summary>
        internal long IndexDirectorySize
        {
            get
            {
                // GetFiles throws here if Path does not exist; unlike free space, nothing is
                // caught.
                DirectoryInfo folder = new DirectoryInfo(Path);
                long folderSize = 0;
                foreach (FileInfo file in folder.GetFiles())
                    folderSize += file.Length;
                return folderSize;
            }
        }

        internal int IndexDirectoryCount
        {
            get
            {
                DirectoryInfo directory = new DirectoryInfo(GetIndexSplitPath);
                // Counts only the immediate subdirectories. It throws DirectoryNotFoundException
                // before the split directory exists, which the polling loop in SplitIndexes
                // absorbs.
                return directory.GetDirectories().Count();
            }
        }

        /// <summary>
        /// Example: a Path of C:\idx with cache "demo" gives C:\idx\demoindex-split.
        /// </summary>
        internal string GetIndexSplitPath
        {
            get { return System.IO.Path.Combine(Path, _cacheName + "index-split"); }
        }

        /// <summary>
        /// The resume state file lives inside the split directory, so SplitIndexes deleting that
        /// directory also drops any pending resume state.
        /// </summary>
        internal string GetTempMetaDataFilePath
        {
            get { return System.IO.Path.Combine(Path, _cacheName + "index-split", _cacheName + ".temp"); }
        }

        internal string GetIndexPath
        {
            // The lookup result is kept in _indexPath, so once it is found, later changes to
            // CacheConfig no longer affect any destination path.
            get { return GetLuceneIndexPathFromCache(CacheConfig.CacheSettings.Modules.ExternalModules); }
        }

        /// <summary>
        /// Separators are normalised to whichever style the configured IndexPath uses, so the
        /// remote server receives paths in its own form. Partitioned-replica appends "main".
        /// </summary>
        internal string GetDestinationPath
        {
            get
            {
                // Example on Windows: IndexPath "/srv/idx" and IndexName "orders" combine to
                // "/srv/idx\data\orders". Because '/' is present, the result becomes
                // "/srv/idx/data/orders". The forward slash is checked first, so an IndexPath
                // mixing both separators also ends up all '/'.
                string path = System.IO.Path.Combine(GetIndexPath, "data", IndexName);
                if (GetIndexPath.Contains(System.IO.Path.AltDirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                }
                else if (GetIndexPath.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                }

                // Any other topology, including plain "partitioned", returns the path without a
                // "main" segment.
                if (Topology == "partitioned-replica")
                {
                    return GetActiveDestinationPath(path);
                }
                return path;
            }
        }

        /// <summary>
        /// Gives the shared "data" folder above every index, for example "/srv/idx/data",
        /// normalised the same way as the destination paths.
        /// </summary>
        internal string GetIndexMetaInfoPath
        {
            get
            {
                string path = System.IO.Path.Combine(GetIndexPath, "data");
                if (GetIndexPath.Contains(System.IO.Path.AltDirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                }
                else if (GetIndexPath.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                }
                return path;
            }
        }

        internal string GetReplicaDestinationPath
        {
            get
            {
                // "replica" is appended whatever the topology, for example
                // "/srv/idx/data/orders/replica".
                string path = System.IO.Path.Combine(GetIndexPath, "data", IndexName, "replica");
                if (GetIndexPath.Contains(System.IO.Path.AltDirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                }
                else if (GetIndexPath.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                }
                return path;
            }
        }

        #endregion
        #region Property
        internal string Path { get; }
        #endregion
        #endregion Paths
        #region Strings
        internal string IndexName { get; }

        internal string Topology
        {
            // Lowercased so comparisons with "partitioned" and "partitioned-replica" do not depend
            // on configuration casing.
            get { return CacheConfig.CacheSettings.CacheTopology.Topology.ToLower(); }
        }
        #endregion
        #endregion
        #endregion
        #region IndexSplitPath
        /// <summary>
        /// The separator added by Combine follows the local platform, so the normalisation is
        /// repeated after appending "main".
        /// </summary>
        private string GetActiveDestinationPath(string path)
        {
            string activePath = System.IO.Path.Combine(path, "main");
            if (GetIndexPath.Contains(System.IO.Path.AltDirectorySeparatorChar))
            {
                activePath = activePath.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            }
            else if (GetIndexPath.Contains(System.IO.Path.DirectorySeparatorChar))
            {
                activePath = activePath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            }
            return activePath;
        }
        #endregion
        #region Cache paths
        /// <summary>
        /// A successful lookup is stored here and is never cleared.
        /// </summary>
        string _indexPath;

        /// <summary>
        /// Caches the first IndexPath found in an enabled Lucene module. It returns null when none
        /// is found, and repeats the lookup on each call until a value is found.
        /// </summary>
        private string GetLuceneIndexPathFromCache(Alachisoft.NCache.Config.Dom.Module[] externalModules)
        {
            if (!string.IsNullOrEmpty(_indexPath))
            {
                return _indexPath;
            }
            try
            {
                if (externalModules != null)
                {
                    foreach (Alachisoft.NCache.Config.Dom.Module module in externalModules)
                    {
                        // ModuleName.Equals is an ordinal, case-sensitive match against the Lucene
                        // module name.
                        if (module.Enable && module.ModuleName.Equals(ModuleUtil.LUCENE_MODULE_NAME))
                        {
                            Parameter[] parameterList = module.Parameters;
                            if (parameterList != null)
                            {
                                for (int i = 0; i < parameterList.Length; i++)
                                {
                                    if (parameterList[i].Name.Equals("IndexPath"))
                                    {
                                        _indexPath = parameterList[i].ParamValue;
                                        // The break ends only the parameter scan of this module.
                                        // The module loop continues, so a later enabled Lucene
                                        // module that has an IndexPath replaces the value found
                                        // earlier.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            // The value is null when no module supplies IndexPath. Path.Combine in the path
            // properties then throws ArgumentNullException.
            return _indexPath;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Sums the sizes of the top-level files in each directory. Null slots are skipped, which
        /// matters because GetDirectories can leave gaps.
        /// </summary>
        internal long CalculateIndexSize(DirectoryInfo[] info)
        {
            DirectoryInfo directoryInfo;
            long indexSize = 0;

            for (int i = 0; i < info.Length; i++)
            {
                if (info[i] != null)
                {
                    directoryInfo = info[i];
                    indexSize += directoryInfo
                        .EnumerateFiles()
                        .Sum(file => file.Length);
                }
            }
            return indexSize;
        }

        /// <summary>
        /// This method fetches all directories inside the split index path.
        /// </summary>
        internal DirectoryInfo[] GetDirectories()
        {
            using (FileManager fileManager = new FileManager())
            {
                DirectoryInfo[] bucketInfo = fileManager.GetDirectories(GetIndexSplitPath);
                DirectoryInfo[] directories = new DirectoryInfo[bucketInfo.Length];

                for (int i = 0; i < bucketInfo.Length; i++)
                {
                    if (bucketInfo[i] != null)
                    {
                        // The bucket id is the text after the last hyphen, so a folder named "x-7"
                        // maps to slot 7. A non-numeric suffix makes int.Parse throw
                        // FormatException, which propagates to the caller.
                        int bucketId = int.Parse(bucketInfo[i].Name.ToString().Split('-').Last());

                        // Ids at or past the folder count are dropped and their slots stay null.
                        // For example, folders with ids 0, 1 and 5 fill slots 0 and 1, while slot
                        // 2 stays null and id 5 is lost.
                        if (bucketId < bucketInfo.Length)
                        {
                            directories[bucketId] = bucketInfo[i];
                        }
                    }
                }
                return directories;
            }
        }

        /// <summary>
        /// Collects the directories of the main buckets assigned to this node's IP, indexed by
        /// HashMapBucket.BucketId. Replica buckets are not included.
        /// </summary>
        internal DirectoryInfo[] FilterDirectoriesBasedUponBackets(Hashtable backetDistrubtion, DirectoryInfo[] directories, Alachisoft.NCache.Common.Monitoring.Node node)
        {
            List<DirectoryInfo> bucketDirectories = new List<DirectoryInfo>();
            foreach (DictionaryEntry entry in backetDistrubtion)
            {
                ServerDistribution ServerBucketDistribution = entry.Value as ServerDistribution;
                // filter
                if (ServerBucketDistribution.ServerIP == node.Address.IpAddress.ToString())
                {
                    // This count check does not guarantee that each BucketId is within the
                    // directories array.
                    if (ServerBucketDistribution.MainNodeBucket.Count <= directories.Length)
                    {
                        // The returned array is packed in MainNodeBucket order; a directory's
                        // position in it is not its BucketId.
                        for (int j = 0; j < ServerBucketDistribution.MainNodeBucket.Count; j++)
                        {
                            Alachisoft.NCache.Common.DataStructures.HashMapBucket bucket = ServerBucketDistribution.MainNodeBucket[j] as Alachisoft.NCache.Common.DataStructures.HashMapBucket;
                            // A slot left null by GetDirectories is added as null, and
                            // CalculateIndexSize later skips it.
                            bucketDirectories.Add(directories[bucket.BucketId]);
                        }
                    }
                }
            }
            return bucketDirectories.ToArray();
        }
        #endregion
    }
}
