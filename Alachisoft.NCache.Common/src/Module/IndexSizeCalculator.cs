/*
 * Adds up the bytes, or counts the bucket folders, of the Lucene indexes stored under one root
 * folder. The folder depth depends on the topology string. For "partitioned" it is
 * root/index/bucket/files. For "partitioned-replica" there is one more level: root/index/(main or
 * replica folder)/bucket/files. Any other topology, or a root that does not exist, gives 0. Each
 * call rebuilds the listings from disk and stores them in the fields, which serve as scratch space
 * between levels.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alachisoft.NCache.Common.Module
{
    public class IndexSizeCalculator : IDisposable
    {
        /// <summary>
        /// Set again from the path on every public call, so the latest state of the disk is read
        /// each time.
        /// </summary>
        private DirectoryInfo _directory;
        private DirectoryInfo _currentDirectory;
        private string _directoryPath = string.Empty;
        private string _topology = string.Empty;
        /// <summary>
        /// Listing of the folders inside one index, used only for the partitioned-replica layout.
        /// </summary>
        private IList<DirectoryInfo> _mainAndReplica = new List<DirectoryInfo>();
        private IList<DirectoryInfo> _indices = new List<DirectoryInfo>();
        private IList<DirectoryInfo> _indexBuckets = new List<DirectoryInfo>();
        private IList<FileInfo> _files = new List<FileInfo>();

        /// <summary>
        /// A null argument keeps the empty-string default, so neither field is ever null.
        /// </summary>
        public IndexSizeCalculator(string path, string topology)
        {
            if (path != null)
            {
                this._directoryPath = path;
            }
            if (topology != null)
            {
                this._topology = topology;
            }
        }

        /// <summary>
        /// Returns the total length in bytes of the files in every bucket folder, found by walking
        /// the folder levels for the topology.
        /// </summary>
        public long GetIndexSize()
        {
            long result = 0L;
            if (this._directoryPath != null)
            {
                this._directory = new DirectoryInfo(this._directoryPath);
                if (this._directory.Exists)
                {
                    // Compared with ==, which is case-sensitive, so "Partitioned" matches neither
                    // branch and the method returns 0.
                    if (this._topology == "partitioned")
                    {
                        return GetIndexSizeOfPartitionedCache();
                    }
                    if (this._topology == "partitioned-replica")
                    {
                        return GetIndexSizeOfPartitionedReplicaCache();
                    }
                }
                else
                {
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts bucket folders at the bucket level for the topology. Files are never opened.
        /// </summary>
        public long GetIndexBucketCount()
        {
            long result = 0L;
            if (this._directoryPath != null)
            {
                this._directory = new DirectoryInfo(this._directoryPath);
                if (this._directory.Exists)
                {
                    if (this._topology == "partitioned")
                    {
                        return GetIndexBucketCountOfPartitionedCache();
                    }
                    if (this._topology == "partitioned-replica")
                    {
                        return GetIndexBucketCountOfPartitionedReplicaCache();
                    }
                }
                else
                {
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// In the replica layout, buckets under both the main and replica folders are counted. For
        /// example, one index whose two folders each hold 3 buckets gives 6.
        /// </summary>
        private long GetIndexBucketCountOfPartitionedReplicaCache()
        {
            long result = 0L;
            lock (this._directory)
            {
                lock (this._indices)
                {
                    this._indices = this._directory.GetDirectories();
                    foreach (DirectoryInfo item in this._indices)
                    {
                        lock (this._mainAndReplica)
                        {
                            this._mainAndReplica = item.GetDirectories();
                            foreach (DirectoryInfo item2 in this._mainAndReplica)
                            {
                                lock (this._indexBuckets)
                                {
                                    this._indexBuckets = item2.GetDirectories();
                                    // Only direct child folders are counted, because
                                    // GetDirectories does not recurse.
                                    result += this._indexBuckets.Count;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds up each index's direct child folders. For example, index A with 3 buckets and index
        /// B with 2 gives 5.
        /// </summary>
        private long GetIndexBucketCountOfPartitionedCache()
        {
            long result = 0L;
            lock (this._directory)
            {
                lock (this._indices)
                {
                    this._indices = this._directory.GetDirectories();
                    foreach (DirectoryInfo item in this._indices)
                    {
                        lock (this._indexBuckets)
                        {
                            this._indexBuckets = item.GetDirectories();
                            result += this._indexBuckets.Count;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only files directly inside a bucket folder are counted. Files higher in the tree, or in
        /// folders nested inside a bucket, are not counted.
        /// </summary>
        private long GetIndexSizeOfPartitionedCache()
        {
            long result = 0L;
            lock (this._directory)
            {
                lock (this._indices)
                {
                    this._indices = this._directory.GetDirectories();
                    foreach (DirectoryInfo item in this._indices)
                    {
                        lock (this._indexBuckets)
                        {
                            this._indexBuckets = item.GetDirectories();
                            foreach (DirectoryInfo item2 in this._indexBuckets)
                            {
                                lock (this._files)
                                {
                                    // GetFiles lists this folder only. FileInfo.Length is the size
                                    // in bytes.
                                    this._files = item2.GetFiles();
                                    foreach (FileInfo file in this._files)
                                    {
                                        result += file.Length;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same sum as the partitioned case, with one more level, so files under main and replica
        /// copies are both included. For example, 4 MB in main plus 4 MB in replica gives 8 MB.
        /// </summary>
        private long GetIndexSizeOfPartitionedReplicaCache()
        {
            long result = 0L;
            lock (this._directory)
            {
                lock (this._indices)
                {
                    this._indices = this._directory.GetDirectories();
                    foreach (DirectoryInfo item in this._indices)
                    {
                        lock (this._mainAndReplica)
                        {
                            // Every child folder of an index is treated as a copy holder. Its name
                            // is not checked.
                            this._mainAndReplica = item.GetDirectories();
                            foreach (DirectoryInfo item2 in this._mainAndReplica)
                            {
                                lock (this._indexBuckets)
                                {
                                    this._indexBuckets = item2.GetDirectories();
                                    foreach (DirectoryInfo item3 in this._indexBuckets)
                                    {
                                        lock (this._files)
                                        {
                                            this._files = item3.GetFiles();
                                            foreach (FileInfo file in this._files)
                                            {
                                                result += file.Length;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The class holds only listings of folders and files, and Dispose releases nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
