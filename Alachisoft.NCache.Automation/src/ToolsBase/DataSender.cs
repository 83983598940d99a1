/*
 * Pushes on-disk index bucket directories to cache servers chunk by chunk, to a main node and,
 * when one exists, its replica. StartSenderTask first writes the index meta info to the target
 * servers, then sends each nominated directory as a bucket. Each bucket's outcome is reported to
 * the shared BucketStateHandler, which later decides whether unfinished buckets must be persisted.
 * Every non-null directory advances the progress count, whether or not its send succeeded.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    class DataSender
    {
        #region Properties
        /// <summary>
        /// Compared against how far a read advanced; a read shorter than this marks the chunk as
        /// the file's last.
        /// </summary>
        private const long ChunkSize = 1002400;

        /// <summary>
        /// Server proxies keyed by IP string; a node whose IP is not here gets nothing sent.
        /// </summary>
        readonly IDictionary<string, ICacheServer> _cacheServers;

        readonly BucketStateHandler _bucketStateHandler;
        #endregion
        #region GetSet
        readonly DirectoryAndPathHandler _directoryAndPathHandler;
        readonly ProgressReport _progressRecord;
        #endregion
        #region Constructor & Destructor
        public DataSender(IDictionary<string, ICacheServer> cacheServers, BucketStateHandler bucketStateHandler, DirectoryAndPathHandler directoryAndPathHandler, ProgressReport progressReport)
        {
            _cacheServers = cacheServers;
            _bucketStateHandler = bucketStateHandler;
            _directoryAndPathHandler = directoryAndPathHandler;
            _progressRecord = progressReport;
        }
        #endregion
        #region Methods
        internal void StartSenderTask(DirectoryInfo[] selecteddirectories, Node node)
        {
            // Metadata goes out before data. Its boolean result is ignored, so a metadata failure
            // does not stop the data send.
            SendMetadata(node.Address);

            SendData(selecteddirectories, node);

        }

        private void SendData(DirectoryInfo[] directories, Node server)
        {
            // One Bucket instance is reused for every directory. Its fields are reset on each
            // pass, and only its id and status are recorded in the state map.
            Bucket bucket = new Bucket();

            // send only directories nominated for this node
            for (int i = 0; i < directories.Length; i++)
            {
                DirectoryInfo directory = directories[i];
                if (directory != null)
                {
                    FileInfo[] directoryFiles = directory.GetFiles();

                    // The bucket id is the text after the last '-' in the directory name, so
                    // "x-17" gives 17. If that text does not parse, TryParse leaves 0.
                    int.TryParse(directory.Name.Split('-').Last(), out int bucketId);
                    bucket.Id = bucketId;
                    bucket.Name = directory.Name;
                    bucket.BucketItems = new List<string>();
                    bucket.Status = Status.NotStarted;
                    for (int j = 0; j < directoryFiles.Length; j++)
                    {
                        bucket.BucketItems.Add(directoryFiles[j].FullName);
                    }

                    bucket.PermanentAddress = server.Address.IpAddress.ToString();

                    // Status stays InProgress unless the send reports success, so any exception
                    // records the bucket as unfinished.
                    bucket.Status = Status.InProgress;
                    try
                    {
                        if (SendIndexInChunks(server.Address, bucket, directoryFiles, bucket.Id))
                        {
                            bucket.Status = Status.COMPLETED;
                        }

                        _bucketStateHandler.AddBucketStatus(bucket);
                    }
                    catch (OutOfMemoryException)
                    {
                        _bucketStateHandler.AddBucketStatus(bucket);
                    }
                    catch (Exception)
                    {
                        _bucketStateHandler.AddBucketStatus(bucket);
                    }

                    // Counted even for failed buckets.
                    _progressRecord.BucketsTransfered += 1;
                }
            }
        }

        /// <summary>
        /// Sends each file of the bucket in chunks to the main server, mirrors every chunk to the
        /// replica, then marks the bucket COMPLETED. Returns false on a null address or any
        /// exception. If the IP has no server proxy, nothing is sent, yet true is returned. files
        /// must be in the same order as BucketItems, which SendData builds from the same array.
        /// </summary>
        private bool SendIndexInChunks(Address server, Bucket bucket, FileInfo[] files, int bucketId)
        {
            FileHandler reader = new FileHandler(string.Empty);
            ICacheServer replicaServer = null;
            ICacheServer mainCacheServer = null;
            if (server == null)
            {
                return false;
            }
            string serverIp = server.IpAddress.ToString();
            try
            {
                if (_cacheServers != null && _cacheServers.ContainsKey(serverIp))
                {
                    mainCacheServer = _cacheServers[serverIp];
                    for (int i = 0; i < bucket.BucketItems.Count; i++)
                    {
                        // One chunk object per file, reused for all of that file's chunks.
                        DataChunk chunk = new DataChunk();
                        long offset = 0;
                        // Each pass reads from offset, and the next offset comes from the server's
                        // reply, so the server decides where reading resumes.
                        while (!reader.IsFileFullyRead(bucket.BucketItems[i]))
                        {
                            chunk.InitializeChunk(reader.ReadFile(bucket.BucketItems[i], offset), bucketId, files[i].Name,
                                bucket.PermanentAddress, bucket.Name, _directoryAndPathHandler.GetDestinationPath, offset);
                            if (reader.CurrentPosition - offset < ChunkSize)
                            {
                                chunk.IsFileCompleted = true;

                            }
                            offset = mainCacheServer.SendLuceneIndexByBucket(chunk);
                            //send bucket to servers

                            string replicaNodeIP = _bucketStateHandler.GetReplicaNode(server);

                            // Skips the replica when there is none, or when it is the same server,
                            // so data is not sent twice to one node. Once set, replicaServer is
                            // kept for later chunks and files.
                            if (replicaNodeIP != string.Empty && replicaNodeIP != serverIp)
                            {
                                replicaServer = _cacheServers[replicaNodeIP];
                            }
                            if (replicaServer != null)
                            {
                                // indexPath switches to the replica destination before this send,
                                // and the replica's returned offset replaces the main server's.
                                chunk.indexPath = _directoryAndPathHandler.GetReplicaDestinationPath;

                                offset = replicaServer.SendLuceneIndexByBucket(chunk);
                            }
                        }
                    }
                }
                bucket.Status = Status.COMPLETED;

                _bucketStateHandler.AddBucketStatus(bucket);

                return true;
            }
            catch (Exception ex)
            {
                // Records the current status. The partial bucket directory is then deleted from
                // the main destination and, if a replica was contacted, from the replica
                // destination.
                _bucketStateHandler.AddBucketStatus(bucket);
                reader.Dispose();
                if (mainCacheServer != null && bucket.Status != Status.COMPLETED)
                {
                    mainCacheServer.DeleteBucket(Path.Combine(_directoryAndPathHandler.GetDestinationPath, bucket.Name));
                    if (replicaServer != null)
                    {
                        replicaServer.DeleteBucket(Path.Combine(_directoryAndPathHandler.GetReplicaDestinationPath, bucket.Name));
                    }
                }
                return false;
            }
            finally
            {
                // reader is disposed on every exit path.
                reader.Dispose();
            }
        }

        /// <summary>
        /// For partitioned, makes one call on the main node with IndexName. For
        /// partitioned-replica, the main node gets IndexName combined with "main" and the flag
        /// false, and the replica gets "replica" and true. Any exception returns false.
        /// </summary>
        private bool SendMetadata(Address server)
        {
            ICacheServer replicaNodeServer = null;
            try
            {
                if (server == null)
                {
                    return false;
                }
                string serverIp = server.IpAddress.ToString();

                if (_cacheServers != null && _cacheServers.ContainsKey(serverIp))
                {
                    ICacheServer mainNodeServer = _cacheServers[serverIp];
                    if (_directoryAndPathHandler.Topology == "partitioned")
                    {
                        mainNodeServer.WriteIndexMetaInfo(_directoryAndPathHandler.GetIndexMetaInfoPath, _directoryAndPathHandler.IndexName, _directoryAndPathHandler.IndexName, false);
                    }
                    else if (_directoryAndPathHandler.Topology == "partitioned-replica")
                    {
                        string replicaNodeIp = _bucketStateHandler.GetReplicaNode(server);

                        if (replicaNodeIp != string.Empty)
                        {
                            replicaNodeServer = _cacheServers[replicaNodeIp];
                        }
                        mainNodeServer.WriteIndexMetaInfo(_directoryAndPathHandler.GetIndexMetaInfoPath, Path.Combine(_directoryAndPathHandler.IndexName, "main"), _directoryAndPathHandler.IndexName, false);
                        if (replicaNodeServer != null)
                        {
                            replicaNodeServer.WriteIndexMetaInfo(_directoryAndPathHandler.GetIndexMetaInfoPath, Path.Combine(_directoryAndPathHandler.IndexName, "replica"), _directoryAndPathHandler.IndexName, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
