/*
 * Imports a Lucene index from a local folder into a stopped cache by splitting it into one
 * directory per bucket and copying each server's buckets to it in parallel. BeginProcessing sets
 * up output and Ctrl+C handling, then runs LoadAndSendLuceneIndex, which validates the index copy
 * state, connects to every server of the cache, checks disk space and starts one sender task per
 * server. The steps share the _cacheServers connection map, the _precondition flag and
 * progressReport. The finally block reports the result and disposes connections only while
 * _precondition is true, and StopProcess releases index clients when Ctrl+C is pressed or
 * PowerShell stops the cmdlet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation.Runspaces;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tools;
using Alachisoft.NCache.Automation.Misc;
using System.IO;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [System.Management.Automation.Cmdlet("Import", "LuceneIndex")]
    public class ImportLuceneIndexBase : Alachisoft.NCache.Automation.ToolsParametersBase.ImportLuceneIndexParameters, IConfiguration
    {
        /// <summary>
        /// GetServerConnections sets this to false when a node cannot be reached, so the caller can
        /// tell that case apart from a node where the cache is running.
        /// </summary>
        bool isSeviceRunningOnAllNodes = true;
        /// <summary>
        /// Connections keyed by node IP string, filled by GetServerConnections and used by the disk
        /// check, the senders, the finally block and StopProcess.
        /// </summary>
        IDictionary<string, ICacheServer> _cacheServers = new Dictionary<string, ICacheServer>();
        /// <summary>
        /// Cleared when a check fails, which makes the finally block skip the result report and
        /// disposal; the low disk space return leaves it set.
        /// </summary>
        bool _precondition = true;
        // Configuration Variables
        DirectoryAndPathHandler _directoryAndPathHandler;
        BucketStateHandler _bucketStateHandler;
        /// <summary>
        /// Shared with the splitter and sender, which update the counts that ProcessRecord reports.
        /// </summary>
        ProgressReport progressReport = new ProgressReport();
        NCacheRPCService nCacheRPCService;
        MetaInfoPersistor _metaInfoPersistor;
        ICacheServer cacheServer;
        DataSpliter _dataSpliter;
        Validator _validator;
        DataSender _sender;

        //Reading from Command Line
        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser takes a ref object, so this instance is passed through an object variable
            // to have its parameter properties filled.
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        public void LoadAndSendLuceneIndex()
        {
            try
            {
                ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

                // The handler receives the path without trailing slashes or backslashes.
                _directoryAndPathHandler = new DirectoryAndPathHandler(Path.TrimEnd('\\', '/'), CacheName);
                _validator = new Validator(OutputProvider, CacheName, Path, Server, _directoryAndPathHandler);

                // Returns before any server connection is made, and with _precondition false the
                // finally block does nothing.
                if (!_validator.ValidateIndexerCopyState())
                {
                    _precondition = false;
                    return;
                }
                else
                {
                    OutputProvider.WriteWarning("Please do not start target cache until the import of Lucene index is complete.");
                }

                nCacheRPCService = new NCacheRPCService(Server);
                // This connection, with a 30-second timeout, to the server named on the command
                // line supplies the bucket distribution and the cache's server list.
                cacheServer = nCacheRPCService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                DistributionInfo distributionInfo = cacheServer.GetDistributionInfo(CacheName, _directoryAndPathHandler.GetIndexPath);
                Node[] servers = cacheServer.GetCacheServers(CacheName);

                // False means either the cache is running on a node (flag still true, so the error
                // is printed here) or a node could not be reached (flag cleared, error already
                // printed).
                if (!GetServerConnections(servers, ref isSeviceRunningOnAllNodes))
                {
                    if (isSeviceRunningOnAllNodes)
                        OutputProvider.WriteErrorLine("Error: Specified cache must be stopped on all the servers to import the index.");

                    _precondition = false;
                    return;
                }

                _metaInfoPersistor = new Automation.Misc.MetaInfoPersistor();

                _bucketStateHandler = new BucketStateHandler(_metaInfoPersistor, _directoryAndPathHandler, distributionInfo);
                _dataSpliter = new DataSpliter(OutputProvider, _directoryAndPathHandler, progressReport, (int)distributionInfo.TotalBuckets, this);

                _sender = new DataSender(_cacheServers, _bucketStateHandler, _directoryAndPathHandler, progressReport);

                ArrayList transferableBuckets;

                // When CheckNonTxfrBuckets returns false the index is split again and every bucket
                // in the distribution's hash map is sent; when true, only the buckets from
                // GetNonTxfrdBuckets are sent and no new split is made.
                if (!_bucketStateHandler.CheckNonTxfrBuckets())
                {
                    if (!_dataSpliter.SplitIndexes())
                    {
                        _precondition = false;
                        return;
                    }
                    else
                        transferableBuckets = distributionInfo.DistributionMaps.Hashmap;
                }
                else
                {
                    transferableBuckets = _bucketStateHandler.GetNonTxfrdBuckets();
                }

                progressReport.BucketsToBeTransfer = transferableBuckets.Count;

                // Groups the buckets to send by the server they belong to.
                Hashtable backetDistrubtion = _bucketStateHandler.GetBucketForEachServer(transferableBuckets);
                System.IO.DirectoryInfo[] directories = null;

                // A failure here is printed but not fatal; directories stays null and the count
                // check below is skipped.
                try
                {
                    directories = _directoryAndPathHandler.GetDirectories();
                }
                catch (Exception ex)
                {
                    PrintException(ex);
                }

                // Each bucket has its own directory, so with 1000 total buckets a listing of 999
                // directories is reported as corrupted.
                if (directories != null && directories.Length != distributionInfo.TotalBuckets)
                {
                    OutputProvider.WriteErrorLine("Index available at the " + Path + " is corrupted. Please delete the index and re-run the tool.");
                    _precondition = false;
                    return;
                }

                foreach (var cacheServer in _cacheServers)
                {
                    // The size covers all bucket directories, not only those sent to this server,
                    // so each server must have room for the whole index.
                    long size = _directoryAndPathHandler.CalculateIndexSize(directories);

                    try
                    {
                        long availableDiskSpace = cacheServer.Value.GetDrivesAvailableSpace(_directoryAndPathHandler.GetIndexPath);
                        // Free space equal to the index size also counts as too little.
                        if (availableDiskSpace <= size)
                        {
                            OutputProvider.WriteErrorLine(string.Format("Destination drive [{0}] doesn't have enough space to import the index.", availableDiskSpace));
                            return;
                        }
                    }
                    catch (Exception ec)
                    {
                        PrintException(ec);
                        _precondition = false;
                        return;
                    }
                }
                List<Task> task = new List<Task>();
                progressReport.BucketsTransfered = 0;
                
                foreach (var item in _cacheServers)
                {
                    // One task per server; the node is found by matching its IP string to the
                    // connection key, and FirstOrDefault gives null if no node matches.
                    task.Add(Task.Factory.StartNew(() =>
                    {
                        Node node = servers.Where(x => x.Address.IpAddress.ToString() == item.Key).FirstOrDefault();
                        System.IO.DirectoryInfo[] dirs = _directoryAndPathHandler.FilterDirectoriesBasedUponBackets(backetDistrubtion, directories, node);
                        _sender.StartSenderTask(dirs, node);
                    }));

                }

                // Progress is reported on the calling thread while the senders run, and WaitAll
                // then waits for every task.
                ProcessRecord();
                Task.WaitAll(task.ToArray());
            }
            finally
            {
                if (_precondition)
                {
                    try
                    {
                        if (_bucketStateHandler != null)
                        {
                            // The split copy is deleted only when every bucket transfer checks
                            // out; otherwise it stays on disk and the user is told to rerun.
                            if (_bucketStateHandler.ValidateBucketTxfrStatus())
                            {
                                _dataSpliter.DeleteIndexSplit();
                                OutputProvider.WriteLine("Index import to cache " + CacheName + " successfully.");
                            }
                            else
                                OutputProvider.WriteLine("Index is not completely imported to cache. Please re-run the tool to import remaining index.");
                        }
                        if (cacheServer != null)
                            cacheServer.Dispose();

                        if (nCacheRPCService != null)
                            nCacheRPCService.Dispose();

                        foreach (var item in _cacheServers)
                        {
                            if (item.Value != null)
                            {
                                // Index clients for this index are released before the connection
                                // itself is disposed.
                                item.Value.DisposeIndexClients(_directoryAndPathHandler.IndexName);
                                item.Value.Dispose();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        OutputProvider.WriteLine(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Ctrl+C handler registered in BeginProcessing.
        /// </summary>
        protected void ClosePowershell(object sender, ConsoleCancelEventArgs args)
        {
            StopProcess();
        }

        //Executed for each input record
        protected override void ProcessRecord()
        {
            // Passes the current _precondition value and this cmdlet to the progress report.
            progressReport.ProgressRecordIndexTrasfered(_precondition, this);
        }

        protected override void StopProcessing()
        {
            StopProcess();
        }

        //Executed Before anything else
        protected override void BeginProcessing()
        {
            try
            {
                // Registered before the import starts so Ctrl+C during a transfer reaches
                // StopProcess.
                Console.CancelKeyPress += new ConsoleCancelEventHandler(ClosePowershell);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Import-LuceneIndex";

                // The whole import runs here; LoadAndSendLuceneIndex calls ProcessRecord itself.
                LoadAndSendLuceneIndex();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Can be used only after LoadAndSendLuceneIndex has created _validator.
        /// </summary>
        public bool ValidateParameters()
        {
            return _validator.ValidateIndexerCopyState();
        }

        /// <summary>
        /// Stops at the first node where the cache is running or the connection fails; connections
        /// opened for earlier nodes stay in _cacheServers.
        /// </summary>
        private bool GetServerConnections(Node[] servers, ref bool isServiceRunning)
        {
            foreach (Node node in servers)
            {
                try
                {
                    ICacheServer server = new NCacheRPCService(node.Address.IpAddress.ToString()).GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    string ip = node.Address.IpAddress.ToString();

                    // A running cache on any node blocks the import, and this node's connection is
                    // not added to the map.
                    if (server.IsRunning(CacheName))
                        return false;

                    // If two nodes share an IP string, the first connection is kept.
                    if (!_cacheServers.ContainsKey(ip))
                    {
                        _cacheServers.Add(node.Address.IpAddress.ToString(), server);
                    }
                }
                catch (Exception ex)
                {
                    PrintException(ex);
                    isServiceRunning = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Falls back to the inner exception's message when the outer message is empty.
        /// </summary>
        private void PrintException(Exception ex)
        {
            string errorStack = ex.Message;
            if (String.IsNullOrEmpty(ex.Message) && ex.InnerException != null)
                errorStack = ex.InnerException.Message;

            OutputProvider.WriteErrorLine("Error: " + errorStack);
        }

        /// <summary>
        /// Releases index clients on every open connection, using the splitter's index name; if
        /// that call throws, the connection is disposed in the catch and then disposed again below
        /// it.
        /// </summary>
        internal void StopProcess()
        {
            if (_cacheServers.Count > 0)
            {
                foreach (var cacheServerObj in _cacheServers.Values)
                {
                    if (cacheServerObj != null)
                    {
                        try
                        {
                            cacheServerObj.DisposeIndexClients(_dataSpliter.indexName);
                        }
                        catch (Exception e)
                        {
                            cacheServerObj.Dispose();
                        }
                        cacheServerObj.Dispose();
                    }
                }
            }

            // The output provider is cleared after the connections are released.
            OutputProvider = null;
        }
    }
}
