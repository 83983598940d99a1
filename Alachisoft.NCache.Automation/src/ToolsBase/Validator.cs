/*
 * Checks, in order, that a cache is ready to take an imported Lucene index split across its nodes.
 * The order is: parameters are given, the server's service can be reached, the cache is stopped
 * and exists, its store is distributed-lucene, its topology is partitioned or partitioned-replica,
 * the index holds at least 10 MB, and local free space is enough. The first failed check writes an
 * error and returns false. The loaded configuration stays in CacheConfig for the caller and is
 * also handed to the DirectoryAndPathHandler, whose size and free-space values drive the last
 * checks.
 */
using System;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    class Validator
    {
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes, the smallest index size accepted.
        /// </summary>
        private const int TEN_MB = 10 * 1024 * 1024;     //MB

        private readonly IOutputConsole _outputProvider;
        private readonly string _cacheName;
        private readonly string _path;
        private readonly string _server;

        private readonly DirectoryAndPathHandler _directoryAndPathHandler;

        internal CacheServerConfig CacheConfig { get; set; }

        internal Validator(IOutputConsole outputProvider, string cacheName, string path,  string server
            ,DirectoryAndPathHandler directoryAndPathHandler)
        {
            _outputProvider = outputProvider;
            _cacheName = cacheName;
            // Trailing slashes and backslashes are removed, so "C:\idx\" becomes "C:\idx". A null
            // path stays null, and a path made only of slashes becomes empty and fails
            // ValidateParameters.
            _path = path?.TrimEnd('\\', '/');
            _server = server;

            _directoryAndPathHandler = directoryAndPathHandler;
        }

        /// <summary>
        /// Returns true only when every check passes. Any exception is written as an error and
        /// reported as false.
        /// </summary>
        internal bool ValidateIndexerCopyState()
        {
            if (!ValidateParameters()) return false;

            ICacheServer server = null;
            NCacheRPCService ncacheService = null;
            try
            {

                ncacheService = new NCacheRPCService(_server);
                server = ncacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30),true);
                if (server.IsRunning(_cacheName))
                {
                    _outputProvider.WriteErrorLine("Error:  Specified cache is in running state. Stop cache and try again");
                    return false;
                }
               
                // CacheConfig is assigned before the store and topology checks. After a later
                // failure it can still hold the loaded configuration.
                CacheConfig = server.GetNewConfiguration(_cacheName);
                if (CacheConfig == null)
                {
                    _outputProvider.WriteErrorLine("Error: Specified cache does not exist on the server {0}", _server);
                    return false;
                }

                if (CacheConfig.Store != "distributed-lucene")
                {
                    _outputProvider.WriteErrorLine("Error: Specified Cache store is not " + ToolsUtil.GetStoreDisplayName("distributed-lucene","").ToLower());
                    return false;
                }

                // Topology names are compared in lowercase, so the casing in the configuration
                // does not matter.
                if (CacheConfig.CacheSettings.CacheTopology.Topology.ToLower() != "partitioned" &&
                    CacheConfig.CacheSettings.CacheTopology.Topology.ToLower() != "partitioned-replica")
                {
                    _outputProvider.WriteErrorLine("Error: Import-LuceneIndex is only supported on Partitioned or Partition-Replica Cache topologies");
                    return false;
                }

                // The handler gets the configuration before IndexDirectorySize and
                // GetLocalAvailableSpace are read from it.
                _directoryAndPathHandler.CacheConfig = CacheConfig;
                long indexDirectorySize = _directoryAndPathHandler.IndexDirectorySize;

                if (indexDirectorySize <= 0)
                {
                    _outputProvider.WriteErrorLine("Error:  Specified path does not have indexes to import.");
                    return false;
                }

                // An index of exactly 10,485,760 bytes passes, because only sizes strictly below
                // that are rejected.
                if (indexDirectorySize < TEN_MB)
                {
                    _outputProvider.WriteErrorLine("Error: Specified index is too short to split. The index size must be greater than 10 MB.");
                    return false;
                }
              
                // Partitioned-replica needs twice the index size free and partitioned needs the
                // size itself. A 40 MB index needs 80 MB or 40 MB of local space.
                if (((CacheConfig.CacheSettings.CacheTopology.Topology.ToLower() == "partitioned-replica") && _directoryAndPathHandler.GetLocalAvailableSpace < 2 * indexDirectorySize) ||
                    ((CacheConfig.CacheSettings.CacheTopology.Topology.ToLower() == "partitioned") && _directoryAndPathHandler.GetLocalAvailableSpace < indexDirectorySize))
                {
                    _outputProvider.WriteErrorLine("Error: Specified drive does not have enough space to process");
                    return false;
                }
            }
            catch (Exception e)
            {
                _outputProvider.WriteErrorLine("Error: " + e.Message);
                return false;
            }
            finally
            {
             
                // Runs on every return path, so the service and server connection are released
                // even when a check fails early.
                ncacheService?.Dispose();
                server?.Dispose();
            }

            return true;
        }


        /// <summary>
        /// Checks cache name, path and server in that order, stopping at the first empty one. The
        /// path is checked after trimming.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(_cacheName))
            {
                _outputProvider.WriteErrorLine("\n Erorr: Cache name not specified");
                return false;
            }

            if (string.IsNullOrEmpty(_path))
            {
                _outputProvider.WriteErrorLine("\n Error: Index path not specified");
                return false;
            }

            if (string.IsNullOrEmpty(_server))
            {
                _outputProvider.WriteErrorLine("\n Error: Server not specified");
                return false;
            }

            return true;
        }

        
       
    }
}
