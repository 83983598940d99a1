/*
 * Implements a PowerShell cmdlet that copies a distributed Lucene index from one stopped
 * partitioned cache to another. It validates the parameters, then connects to every node of the
 * source cache and the target cache. For each cache it checks topology, store type, running state,
 * bucket status and disk space, and it stores index paths, sizes, bucket counts and distribution
 * info in instance fields that later steps read. It then turns the target's bucket ownership map
 * into per-address lists of bucket ids, asks each source node to push its index data, and polls
 * the source nodes until the summed transfer percentage reaches 100. Source validation must run
 * before target validation, because the target's space and bucket-total checks compare against
 * values the source step stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Runtime;
using System.Threading;

using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using System.Net.NetworkInformation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;
using Parameter = Alachisoft.NCache.Config.Dom.Parameter;



namespace Alachisoft.NCache.Automation.ToolsBase
{
    using Module = Alachisoft.NCache.Config.Dom.Module;
    using ServerNode = Alachisoft.NCache.Config.NewDom.ServerNode;

    /// <summary>   
    /// Class to transfer lucene index from one cache to another cache 
    /// </summary>
    /// 

    [Cmdlet("Import", "DistributedLuceneIndex")]
    public class ImportDistributedLuceneIndex : ImportDistributedLuceneIndexParameters, IConfiguration
    {

        #region[Variables]
        /// <summary>
        /// Status value that every hash-map bucket must carry before the import proceeds; both
        /// isStateTransferred and OwnershipMapMapper compare bucket status against it.
        /// </summary>
        private const byte BucketOperationEnabled = 4;

        /// <summary>
        /// Per-node connections keyed by node IP, filled by ServiceValidationOfCacheNodes and
        /// disposed and cleared in Dispose.
        /// </summary>
        private Dictionary<string, ICacheServer> _sourceServerConnection = new Dictionary<string, ICacheServer>();
        private Dictionary<string, ICacheServer> _targetServerConnection = new Dictionary<string, ICacheServer>();

        /// <summary>
        /// Connection to the single server named by SourceCacheServer, used for configuration and
        /// distribution lookups rather than per-node work.
        /// </summary>
        private NCacheRPCService _sourceCacheService;
        private ICacheServer _sourceCacheServer;
        private NCacheRPCService _targetCacheService;
        private ICacheServer _targetCacheServer;

        /// <summary>
        /// Sum of the directory sizes reported by every source node; it must be positive to
        /// continue, and the target's free drive space is compared against it.
        /// </summary>
        private long _indexSizeFromSourceCache = 0;
        private long _indexBucketCountFromSourceCache;
        /// <summary>
        /// Target bucket count measured after validation and before any data is pushed.
        /// </summary>
        private long _indexBucketCountFromTargetCacheInitial;

        private ServerNode[] _sourceCacheNodes;
        private ServerNode[] _targetCacheNodes;

        private DistributionInfo _distributionInfoOfSourceCache;
        private DistributionInfo _distributionInfoOfTargetCache;

        private CacheServerConfig _sourceCacheConfig;
        private CacheServerConfig _targetCacheConfig;

        private string _sourceCacheIndexPath;
        private string _sourceCacheTopology;

        private string _targetCacheIndexPath;
        private string _targetCacheTopology;


        /// <summary>
        /// Members of the target cache as reported by the target server; their addresses are the
        /// keys looked up in the ownership map.
        /// </summary>
        private Node[] _targetCacheServers;
        #endregion

        #region [IConfiguration Implementation]
        /// <summary>
        /// Fills this object's parameter properties from raw command-line arguments through a
        /// dynamic reference, so the tool can also run outside PowerShell.
        /// </summary>
        public void InitializeCommandLinePrameters(String[] args)
        {
            var curObject = (dynamic)this;
            CommandLineArgumentParser.CommandLineParser(ref curObject, args);
        }
        #endregion

        #region--- GetIndexSizeFromCache ---

        /// <summary>
        /// DirectoryInfo checks the file system of the machine running the cmdlet, not a cache
        /// node.
        /// </summary>
        private bool HasIndex(string indexPath)
        {
            DirectoryInfo indexDirectory = new DirectoryInfo(indexPath);
            if (indexDirectory.Exists)
                return true;

            return false;
        }

        /// <summary>
        /// With an empty dictionary the result is 0, which SourceCacheValidation reports as index
        /// not found.
        /// </summary>
        private long GetIndexSizeFromCache(Dictionary<string, ICacheServer> connectedServers, string indexPath, string topology)
        {
            long indexSize = 0;

            foreach (KeyValuePair<string, ICacheServer> pair in connectedServers)
            {
                indexSize += pair.Value.GetDirectorySize(indexPath, topology);
            }

            return indexSize;
        }

        /// <summary>
        /// Adds up the value each source node returns for the source index path. ShowProgress
        /// passes false while polling and passes true once the loop ends, as Dispose also does. The
        /// sum, not a per-node value, is what ShowProgress compares with 100, so two nodes
        /// reporting 60 and 40 count as complete.
        /// </summary>
        private float GetIndexSentPercentageOrDeleteClient(Dictionary<string, ICacheServer> connectedServers, bool flag)
        {
            float indexSendPercentage = 0;

            foreach (ICacheServer connectedServer in connectedServers.Values)
            {
                indexSendPercentage += connectedServer.GetIndexTransferredPercentageOrDeleteClient(_sourceCacheIndexPath, flag);
            }

            return indexSendPercentage;
        }

        /// <summary>
        /// Returns 0 when no nodes are connected.
        /// </summary>
        private long GetIndexBucketCountFromCache(Dictionary<string, ICacheServer> connectedServers, string indexPath, string topology)
        {
            long bucketCount = 0;

            foreach (KeyValuePair<string, ICacheServer> pair in connectedServers)
            {
                bucketCount += pair.Value.GetbucketCount(indexPath, topology);
            }
            return bucketCount;
        }
        #endregion

        //----- Validating Parameters to be sure that compulsory parameters are provided
        #region[validate]
        public bool ValidateParameters()
        {
            // Only the first missing parameter is reported, checked in the order source cache,
            // target cache, source server, target server.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            if (string.IsNullOrEmpty(SourceCache))
            {
                OutputProvider.WriteErrorLine("Error: Source cache is not specified");
                return false;
            }
            else if (string.IsNullOrEmpty(TargetCache))
            {
                OutputProvider.WriteErrorLine("Error: Target cache is not specified");
                return false;
            }
            else if (string.IsNullOrEmpty(SourceCacheServer))
            {
                OutputProvider.WriteErrorLine("Error: Source cache server is not specified");
                return false;
            }
            else if (string.IsNullOrEmpty(TargetCacheServer))
            {
                OutputProvider.WriteErrorLine("Error: Target cache server is not specified");
                return false;
            }
            return true;
        }
        #endregion

        #region ---- Validate Cache and its server ---- 
        /// <summary>
        /// Fails on the first node where the cache is running, so the import continues only when
        /// the cache is stopped on every connected node; an empty dictionary passes.
        /// </summary>
        private bool CacheValidation(IDictionary<string, ICacheServer> servers, String cache)
        {
            foreach (ICacheServer server in servers.Values)
            {
                if (server.IsRunning(cache))
                {
                    OutputProvider.WriteErrorLine($"Error: Specified cache {cache} is running on server {server}. Cache must be stopped to import distributed lucene index");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens a connection to each node's IP with a 30-second timeout and stores it under that
        /// IP. Each RPC service object is disposed right after its server handle is taken. An empty
        /// node array returns true without connecting.
        /// </summary>
        private bool ServiceValidationOfCacheNodes(ServerNode[] servers, IDictionary<string, ICacheServer> serverConnections)
        {
            if (servers.Length > 0)
            {
                ICacheServer serverConnection = null;
                foreach (ServerNode node in servers)
                {
                    NCacheRPCService nCacheRPCService = new NCacheRPCService(node.IP);

                    if (nCacheRPCService != null)
                    {
                        serverConnection = nCacheRPCService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine("Service is not runnning on " + node.IP);
                        nCacheRPCService.Dispose();
                        return false;
                    }

                    // Dictionary.Add throws ArgumentException if two nodes in the list share an
                    // IP.
                    serverConnections.Add(node.IP, serverConnection);
                    nCacheRPCService.Dispose();
                }
            }
            return true;

        }
        #endregion

        #region  ------  Source Cache Validation ------

        /// <summary>
        /// Each failing check writes its own error line and returns false, which makes
        /// ImportDistributedLuceneIndexMain stop without going on to the target.
        /// </summary>
        private bool SourceCacheValidation()
        {
            _sourceCacheService = new NCacheRPCService(SourceCacheServer);
            _sourceCacheServer = _sourceCacheService?.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

            if (_sourceCacheServer == null)
            {
                OutputProvider.WriteErrorLine("Error: Specified Server[" + SourceCacheServer + "] is not running.");
                return false;
            }

            if (_sourceCacheServer.IsRunning(SourceCache))
            {
                OutputProvider.WriteErrorLine("Error: Specified cache " + SourceCache + " is in running state. Stop cache and try again");
                return false;
            }

            _sourceCacheConfig = _sourceCacheServer.GetNewConfiguration(SourceCache);

            if (_sourceCacheConfig == null)
            {
                OutputProvider.WriteErrorLine("Error: Specified cache " + SourceCache + " does not exist");
                return false;
            }
            // The topology is lower-cased before comparison, so "Partitioned-Replica" is accepted
            // too.
            _sourceCacheTopology = _sourceCacheConfig.CacheSettings.CacheTopology.Topology.ToLower().ToString();
            if (!(_sourceCacheTopology.Equals("partitioned") || _sourceCacheTopology.Equals("partitioned-replica")))
            {
                OutputProvider.WriteErrorLine("Error: Import-DistributedLuceneIndex only supports partitioned and partitioned-replica cache");
                return false;
            }
            if (_sourceCacheConfig.Store != "distributed-lucene")
            {
                OutputProvider.WriteErrorLine("Error: Import-DistributedLuceneIndex only supports " + ToolsUtil.GetStoreDisplayName("distributed-lucene", "").ToLower());
                return false;
            }

            // Connections to all nodes are opened first, and then every node is checked for the
            // cache running.
            _sourceCacheNodes = _sourceCacheConfig.CacheDeployment.Servers.ServerNodeList;
            if (!ServiceValidationOfCacheNodes(_sourceCacheNodes, _sourceServerConnection))
                return false;

            if (!CacheValidation(_sourceServerConnection, SourceCache))
                return false;

            // This check is needed separately because ServiceValidationOfCacheNodes returns true
            // for an empty node array.
            if (_sourceCacheNodes.Length == 0)
            {
                OutputProvider.WriteErrorLine("Error: $" + SourceCache + " does not exist");
                return false;
            }

            // The path comes from the IndexPath parameter of the enabled Lucene module, or is
            // empty when no such module or parameter exists.
            _sourceCacheIndexPath = GetLuceneIndexPathFromCache(_sourceCacheConfig.CacheSettings.Modules.ExternalModules, SourceCache);
            _distributionInfoOfSourceCache = _sourceCacheServer.GetDistributionInfo(SourceCache, _sourceCacheIndexPath);

            // Refuses while any source bucket has a status other than BucketOperationEnabled.
            if (!isStateTransferred(_distributionInfoOfSourceCache))
            {
                OutputProvider.WriteErrorLine("Error: Specified source cache " + SourceCache +"'s state transfer or cluster change is in process.");
                return false;    
            }

            // Appends a "data" folder and makes all separators match the style the path already
            // uses. On Windows, "C:\idx/lucene" becomes "C:\idx/lucene\data" after Combine and
            // then "C:\idx\lucene\data" after Replace. A path with no separator at all gets no
            // "data" suffix.
            if (_sourceCacheIndexPath.Contains(Path.DirectorySeparatorChar))
            {
                _sourceCacheIndexPath = Path.Combine(_sourceCacheIndexPath, "data");
                _sourceCacheIndexPath = _sourceCacheIndexPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            else if (_sourceCacheIndexPath.Contains(Path.AltDirectorySeparatorChar))
            {
                _sourceCacheIndexPath = Path.Combine(_sourceCacheIndexPath, "data");
                _sourceCacheIndexPath = _sourceCacheIndexPath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // Both values are measured on the path with the "data" suffix, summed over every
            // source node.
            _indexSizeFromSourceCache = GetIndexSizeFromCache(_sourceServerConnection, _sourceCacheIndexPath, _sourceCacheTopology);
            _indexBucketCountFromSourceCache = GetIndexBucketCountFromCache(_sourceServerConnection, _sourceCacheIndexPath, _sourceCacheTopology);

            // Only the size decides whether the index exists; the bucket count is not checked
            // here.
            if (_indexSizeFromSourceCache <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Specified Index not found in Cache");
                return false;
            }

            return true;
        }
        #endregion

        # region  --------------- Target Cache Validation ---------------

        /// <summary>
        /// Mirrors SourceCacheValidation, but it reads _indexSizeFromSourceCache and
        /// _distributionInfoOfSourceCache, so it gives meaningful results only after the source
        /// step has succeeded.
        /// </summary>
        private bool TargetCahceValidation()
        {

            _targetCacheService = new NCacheRPCService(TargetCacheServer);
            try
            {
                // For the target, a failed connection is handled as an exception rather than by a
                // null check.
                _targetCacheServer = _targetCacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

            }
            catch (Exception)
            {
                OutputProvider.WriteErrorLine("Error: Specified server[" + TargetCacheServer + "] is not running.");
                return false;
            }

            if (_targetCacheServer.IsRunning(TargetCache))
            {
                OutputProvider.WriteErrorLine("Error: Specified cache " + TargetCache + " is in running state. Stop cache and try again");
                return false;
            }

            // The member list is fetched here and used later by OwnershipMapMapper to look up
            // bucket owners.
            _targetCacheServers = _targetCacheServer.GetCacheServers(TargetCache);
            _targetCacheConfig = _targetCacheServer.GetNewConfiguration(TargetCache);

            if (_targetCacheConfig == null)
            {
                OutputProvider.WriteErrorLine("Error: Specified cache " + TargetCache + " does not exist");
                return false;
            }

            _targetCacheTopology = _targetCacheConfig.CacheSettings.CacheTopology.Topology.ToLower().ToString();
            if (!(_targetCacheTopology.Equals("partitioned") || _targetCacheTopology.Equals("partitioned-replica")))
            {
                OutputProvider.WriteErrorLine("Error: Import-DistributedLuceneIndex only supports partitioned and partitioned-replica cache");
                return false;
            }

            if (_targetCacheConfig.Store != "distributed-lucene")
            {
                OutputProvider.WriteErrorLine("Error: Specified cache store $" + TargetCache + " is not " + ToolsUtil.GetStoreDisplayName("distributed-lucene", "").ToLower());
                return false;
            }

            _targetCacheNodes = _targetCacheConfig.CacheDeployment.Servers.ServerNodeList;

            if (!ServiceValidationOfCacheNodes(_targetCacheNodes, _targetServerConnection))
                return false;

            if (!CacheValidation(_targetServerConnection, TargetCache))
                return false;

            _targetCacheIndexPath = GetLuceneIndexPathFromCache(_targetCacheConfig.CacheSettings.Modules.ExternalModules, TargetCache);

            // Free space is checked on the configured path before "data" is appended. For example,
            // a 5 GB source index needs at least 5 GB reported as available.
            string index_path = _targetCacheIndexPath;
            if (_targetCacheServer.GetDrivesAvailableSpace(index_path) < _indexSizeFromSourceCache)
            {
                OutputProvider.WriteErrorLine("Error: Specified target cache " + TargetCache + " does not have enough space");
                return false;
            }


            _distributionInfoOfTargetCache = _targetCacheServer.GetDistributionInfo(TargetCache, _targetCacheIndexPath);

            if (!isStateTransferred(_distributionInfoOfTargetCache))
            {
                OutputProvider.WriteErrorLine("Error: Specified target cache " + TargetCache + "'s state transfer or cluster change is in process.");
                return false;    
            }


            if (_targetCacheIndexPath.Contains(Path.DirectorySeparatorChar))
            {
                _targetCacheIndexPath = Path.Combine(_targetCacheIndexPath, "data");
                _targetCacheIndexPath = _targetCacheIndexPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            else if (_targetCacheIndexPath.Contains(Path.AltDirectorySeparatorChar))
            {
                _targetCacheIndexPath = Path.Combine(_targetCacheIndexPath, "data");
                _targetCacheIndexPath = _targetCacheIndexPath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // The ownership map sent to the source nodes is built from target bucket ids, and this
            // check requires both caches to have the same bucket total.
            if (_distributionInfoOfTargetCache.TotalBuckets != _distributionInfoOfSourceCache.TotalBuckets)
            {
                OutputProvider.WriteErrorLine("Error: Bucket configuration of source and target cache must be identical.");
                return false;
            }

            // Recorded before any data is pushed, on the same "data" path the import writes to.
            _indexBucketCountFromTargetCacheInitial = GetIndexBucketCountFromCache(_targetServerConnection, _targetCacheIndexPath, _targetCacheTopology);

            return true;
        }


        #endregion

        /// <summary>
        /// Returns true only when every bucket in the hash map is BucketOperationEnabled. A single
        /// bucket in another state, such as during state transfer, fails the check. An empty map
        /// passes.
        /// </summary>
        private bool isStateTransferred(DistributionInfo info)
        {
            foreach(HashMapBucket hb in info.DistributionMaps.Hashmap)
            {
                if(hb.Status != BucketOperationEnabled)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Builds a map from each target member's address string to the ids of the buckets it owns,
        /// looking up the Hashtable by the member's Address object. On the first bucket that is not
        /// enabled, it logs and returns whatever has been built so far, which may already hold
        /// earlier members.
        /// </summary>
        private IDictionary<string, List<int>> OwnershipMapMapper(Hashtable ownerShipMap)
        {
            //Opertion status
            IDictionary<string, List<int>> mappedOwnershipMap = new Dictionary<string, List<int>>();
            foreach (Node node in _targetCacheServers)
            {
                // A member whose address is not in the map yields null here, and iterating it
                // throws NullReferenceException, which BeginProcessing reports.
                ArrayList bucketsOfServer = (ArrayList)ownerShipMap[node.Address];
                List<int> bucketIds = new List<int>();

                foreach (HashMapBucket b in bucketsOfServer)
                {
                    if (b.Status == BucketOperationEnabled)
                    {
                        bucketIds.Add(b.BucketId);

                    }
                    else
                    {
                        OutputProvider.WriteErrorLine(TargetCache + " is transferring the state.");
                        return mappedOwnershipMap;
                    }
                }
                mappedOwnershipMap.ContainsKey(node.Address.ToString());
                // Removing before adding replaces an earlier entry for the same address string
                // instead of throwing on a duplicate key.
                mappedOwnershipMap.Remove(node.Address.ToString());
                mappedOwnershipMap.Add(node.Address.ToString(), bucketIds);
            }

            return mappedOwnershipMap;
        }


        /// <summary>
        /// Each stage writes its own error before the early return. On those paths the connections
        /// are released by EndProcessing's Dispose.
        /// </summary>
        public void ImportDistributedLuceneIndexMain()
        {
            if (!ValidateParameters())
            {
                return;
            }

            if (!SourceCacheValidation())
            {
                return;
            }

            if (!TargetCahceValidation())
            {
                return;
            }


            Hashtable ownerShipMap = _distributionInfoOfTargetCache.DistributionMaps.BucketsOwnershipMap;
            IDictionary<string, List<int>> newOwnershipMap = OwnershipMapMapper(ownerShipMap);


            // An empty map results when there are no target members, or when the first member's
            // buckets include one that is not enabled.
            if (newOwnershipMap.Count == 0)
            {
                OutputProvider.WriteErrorLine("Error: Bucket ownership map of " + TargetCache +" is not found.");
                return;
            }

            // Each source node is given the bucket-per-address map with the target cache and
            // server names. The push only starts here; completion is tracked by ShowProgress.
            foreach (ICacheServer server in _sourceServerConnection.Values)
            {
                server.DataPusher(_sourceCacheIndexPath, _sourceCacheTopology, newOwnershipMap, TargetCache,TargetCacheServer, true);
            }

            OutputProvider.WriteWarning("Please do not start source cache and target cache until import of distributed index completed.");
            OutputProvider.WriteLine("Index Importing....");

            // Blocks the pipeline until the source nodes report completion.
            ShowProgress(_targetServerConnection, _sourceServerConnection, _targetCacheIndexPath, _targetCacheTopology, _sourceCacheTopology);
            OutputProvider.WriteLine("Index Imported");

            // Dispose runs here and again in EndProcessing; the per-node dictionaries are already
            // empty on the second call.
            Dispose();

        }

        //------ ProgressBar ------
        #region [ ProgressBar ]
        private void ShowProgress(Dictionary<string, ICacheServer> targetServers, Dictionary<string, ICacheServer> sourceServers, string indexPath, string targetTopology, string sourceTopology)
        {

            ProgressRecord partialProgress = new ProgressRecord(1, "Indexes Imported...", "Percentage Completed");

            int percentage = 0;
            double sentPercentage = 0.0;
            // The loop ends only when the summed value is exactly 100; 99.5 polls again.
            while (sentPercentage != 100)
            {
                partialProgress.RecordType = ProgressRecordType.Processing;
                sentPercentage = GetIndexSentPercentageOrDeleteClient(sourceServers, false);
                // The cast truncates, so 99.7 is shown as 99.
                percentage = (int)sentPercentage;
                partialProgress.PercentComplete = percentage;
                partialProgress.StatusDescription = percentage.ToString() + "/" + (100).ToString() + "%";

                // Polls every 5 seconds, and the record is written after the sleep, so the display
                // lags one interval behind.
                Thread.Sleep(5000);
                WriteProgress(partialProgress);
            }
            partialProgress.RecordType = ProgressRecordType.Completed;
            GetIndexSentPercentageOrDeleteClient(sourceServers, true);
        }


        #endregion

        #region[ Dispose ]
        /// <summary>
        /// Makes the flag-true call to every source node first, then disposes the two single-server
        /// handles and services and every per-node connection. It clears both dictionaries so a
        /// later call makes no remote calls and disposes no node twice.
        /// </summary>
        public void Dispose()
        {
            GetIndexSentPercentageOrDeleteClient(_sourceServerConnection, true);
            if (_sourceCacheServer != null)
            {
                _sourceCacheServer.Dispose();
            }
            if (_sourceCacheService != null)
            {
                _sourceCacheService.Dispose();
            }
            if (_targetCacheServer != null)
            {
                _targetCacheServer.Dispose();
            }
            if (_targetCacheService != null)
            {
                _targetCacheService.Dispose();
            }
            foreach (ICacheServer cacheServer in _sourceServerConnection.Values)
            {
                cacheServer.Dispose();
            }
            _sourceServerConnection.Clear();
            foreach (ICacheServer cacheServer in _targetServerConnection.Values)
            {
                cacheServer.Dispose();
            }
            _targetServerConnection.Clear();
        }

        #endregion

        //---------Start Framework methods---------
        #region ---Start Framework Methods---
        protected override void BeginProcessing()
        {
            try
            {
                // OutputProvider must be set before the main flow, because ValidateParameters
                // prints through it. Any exception from the flow is reported by its message and
                // followed by Dispose.
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Import-DistributedLuceneIndex";
                ImportDistributedLuceneIndexMain();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: " + exc.Message);
                Dispose();
            }
        }

        /// <summary>
        /// Disposes again, which covers the early-return paths of the main flow.
        /// </summary>
        protected override void EndProcessing()
        {
            Dispose();
            base.EndProcessing();
        }
        #endregion

        /// <summary>
        /// Scans the external modules for enabled ones named ModuleUtil.LUCENE_MODULE_NAME and
        /// returns their IndexPath value. It returns an empty string when modules are null or
        /// nothing matches. If an exception is thrown, it prints the exception to the console and
        /// returns a one-space string.
        /// </summary>
        private String GetLuceneIndexPathFromCache(Module[] externalModules, string cacheId)
        {
            try
            {
                String _indexPath = "";
                if (externalModules != null)
                {
                    foreach (Module module in externalModules)
                    {
                        if (module.Enable && module.ModuleName.Equals(ModuleUtil.LUCENE_MODULE_NAME))
                        {
                            Parameter[] parameters = module.Parameters;
                            if (parameters != null)
                            {
                                for (int i = 0; i < parameters.Length; i++)
                                {

                                    if (parameters[i].Name.Equals("IndexPath"))
                                    {
                                        _indexPath = parameters[i].ParamValue;
                                        // The break exits only the parameter loop, so with several
                                        // enabled Lucene modules the last one with IndexPath wins.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    return _indexPath;
                }

                return _indexPath;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return " ";
            }
        }

    }
}
