/*
 * Defines two PowerShell cmdlets. Measure-CachePerformance validates its parameters and builds a
 * CounterGenerator that shares one cancellation source with a Ctrl+C handler. It then connects to
 * a distributed cache and runs ThreadCount PerformanceTask actions in parallel for Duration
 * seconds, printing the generator's report only when nothing cancelled the run. Get-PoolStats
 * reaches the NCache service over RPC with a 30-second timeout and checks permissions, cache state
 * and configuration in that order. It then turns the returned pool statistics into DataTables and
 * renders each one through PowerShell's Format-Table and Out-String.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Client.Core;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Common.Pooling.Stats;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Runs the whole benchmark inside BeginProcessing: ValidateParameters, then the
    /// CounterGenerator, then InitializeCache, then Run, in that order.
    /// </summary>
    [System.Management.Automation.Cmdlet(System.Management.Automation.VerbsDiagnostic.Measure, "CachePerformance")]
    public class GetNCachePerformance : ToolsParametersBase.AddPerformanceParameters, IConfiguration
    {
        /// <summary>
        /// Created in MeasurePerformance before InitializeCache and Run, handed to every
        /// PerformanceTask, and asked for the final report.
        /// </summary>
        public CounterGenerator _counterGenerator;
        /// <summary>
        /// Assigned in InitializeCache and shared by all tasks; both the Ctrl+C handler and
        /// EndProcessing dispose it, using ?. because it may never have been assigned.
        /// </summary>
        public ICache cache;
        /// <summary>
        /// Set only by the Ctrl+C handler, so Run and CreateTasks can tell a user stop from any
        /// other cancellation of the shared token.
        /// </summary>
        private bool cancelledByCtrlC = false;
        /// <summary>
        /// Overwritten in BeginProcessing before ValidateParameters passes it to PrintLogo.
        /// </summary>
        private string TOOLNAME="Measure-CachePerformance Tool";
        /// <summary>
        /// Filled by CreateTasks with one action per thread, then passed as an array to
        /// Parallel.Invoke.
        /// </summary>
        private List<Action> _performanceTasksActions = new();
        /// <summary>
        /// Single source shared by the Ctrl+C handler, the CounterGenerator, each PerformanceTask
        /// and the ParallelOptions, so cancelling it reaches all of them.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource  = new CancellationTokenSource();
        /// <summary>
        /// Exception limit handed to the CounterGenerator constructor together with the shared
        /// cancellation source.
        /// </summary>
        public int max_Exception = 5;
        /// <summary>
        /// Left empty; unlike GetPoolStats, this cmdlet does not run arguments through
        /// CommandLineArgumentParser.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
          
        }

        /// <summary>
        /// The below method is being overridden from the cmdlet base class, 
        /// cmdlet base classes will call their nested methods which will use the objects from the above InitializeMethod.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // Registered before any other work so that assembly resolution requests made by
                // the code below go through AssemblyResolver.GetAssembly.
                System.AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;

                //Initializing the output provider types
                OutputProvider = new PowerShellOutputConsole(this);
                // Must be set before MeasurePerformance, because ValidateParameters prints the
                // logo with this name.
                TOOLNAME = "Measure-CachePerformance Cmdlet";
                // Setting e.Cancel keeps the process from terminating, so Run can still print the
                // user-stop message; the flag is set before Cancel so any code reacting to
                // cancellation already sees it came from Ctrl+C.
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
                    e.Cancel = true;
                    cancelledByCtrlC = true;
                    cancellationTokenSource.Cancel();
                    // The null check covers a Ctrl+C pressed before InitializeCache has assigned
                    // the cache.
                    cache?.Dispose();
                };

                // Connection failures and the store-type exception from InitializeCache end up in
                // the catch below, which prints only the message.
                MeasurePerformance();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex.Message);
            }
        }

        public void MeasurePerformance()
        {
            // ValidateParameters has already written the specific error when it returns false.
            if (!ValidateParameters()) return;

            // Needs the validated Duration, so it is built after validation and before Run, which
            // hands it to every task.
            _counterGenerator= new CounterGenerator(TimeSpan.FromSeconds(Duration),cancellationTokenSource,max_Exception);
            OutputProvider.WriteWarning("The performance metrics provided are indicative and reflect the relative performance " +
                                        "of the NCache server under the specified test conditions. Actual performance may vary due to factors " +
                                        "such as machine hardware, network conditions, and the nature of the data being processed. This cmdlet is intended " +
                                        "to give a general idea of the number of requests the NCache server can handle and should not be used " +
                                        "as the sole measure of performance. For a comprehensive" +
                                        "performance evaluation, consider using additional benchmarking tools and techniques.");
            OutputProvider.WriteLine("\n");
            // InitializeCache must come first because Run's tasks are constructed with the cache
            // field.
            InitializeCache();
            Run();
            
        }

        public void InitializeCache()
        {
            CacheConnectionOptions options = new CacheConnectionOptions();
            // Set so the measured operations are not served from a client cache.
            options.IgnoreClientCache = true;
            // Credentials are used only when UserId is given; a UserId without a Password writes
            // an error and returns before connecting, leaving cache unassigned.
            if (!string.IsNullOrEmpty(UserId))
            {
                if (!string.IsNullOrEmpty(Password))
                {
                    options.UserCredentials = new Credentials(UserId, Password);
                }
                else
                {
                    OutputProvider.WriteErrorLine("Error: Password not specified.");
                    return;
                }
            }

            // Server is the comma-separated list already checked by ValidateParameters.
            options = ToolsUtil.AddServersInCacheConnectionOptions(Server, options, this.CacheName, false);
            
            cache =  (ICache) CacheManager.GetCache(CacheName, options);
            
            // Reads the store type through the IToolCache cast; any value other than
            // "distributed-cache" throws, and BeginProcessing reports the message.
            if((cache as IToolCache).GetStoreType()!="distributed-cache")
            {
                throw new Exception("In-Memory Store Type is not Distributed Cache. This cmdlet tool is only limited to Distributed Cache.");
            }
            OutputProvider.WriteLine("Measuring NCache performance with following parameters: ");
            // The UserId and Password lines are omitted when empty, and the password is always
            // masked; Duration is shown as a TimeSpan, so 90 prints as 00:01:30.
            OutputProvider.WriteLine("\n" + 
                                     (string.IsNullOrEmpty(UserId)? "": "\tUser Id:\t\t" +UserId) +"\n"+
                                     (string.IsNullOrEmpty(Password)? "": "\tPassword:\t\t********\n")+
                                     "\tCache Name:\t\t" + CacheName +"\n" +
                                     "\tServer:\t\t\t" + Server + "\n" +
                                     "\tDuration:\t\t" +TimeSpan.FromSeconds(Duration).ToString()+ "\n"+
                                     "\tRead Write Ratio:\t" +ReadWriteRatio.ToString()+ "\n"+
                                     "\tObject Size:\t\t" +ObjectSize.ToString()+ "\n"+
                                     "\tThreads Count:\t\t"+ThreadCount.ToString());
        }

        /// <summary>
        /// Checks run in order and the first failure writes its error and returns false; the logo
        /// is printed only after every check passes.
        /// </summary>
        public bool ValidateParameters()
        {
            //Validating Cache Name
            if (String.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            
            //Validating Server
            if (String.IsNullOrEmpty(Server))
            {
                OutputProvider.WriteErrorLine("Error: Server not specified.");
                return false;
            }
            
            if (!string.IsNullOrEmpty(Server))
            {
                var serverList = Server.Split(',');
                for (int i = 0; i < serverList.Length; i++)
                {
                    if (!ToolsUtil.IsValidIP(serverList[i]))
                    {
                        OutputProvider.WriteErrorLine("Error: Invalid Server IP or Hostname {0}.", serverList[i]);
                        return false;
                    }
                }
            }
            //Validating ThreadCount
            if (ThreadCount <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Thread count should be a positive integer greater than or equal to 1.");
                return false;
            }
          
            //Validating Duration
            if (Duration <= 0) 
            {
                OutputProvider.WriteErrorLine("Error: Duration should be a positive integer greater than or equal to 1.");
                return false;
            }
            //Validating ObjectSize
            if (ObjectSize <= 0)
            {
                OutputProvider.WriteErrorLine("Error: ObjectSize should be a positive integer greater than or equal to 1.");
                return false;
            }
            //Validating ReadWriteRatio
            if (ReadWriteRatio < 0)
            {
                OutputProvider.WriteErrorLine("Error: ReadWriteRatio should be a non-negative integer.");
                return false;
            }
            //Validating AbsoluteExpiration
            if (AbsoluteExpiration < 15)
            {
                OutputProvider.WriteErrorLine("Error: Absolute expiration cannot be less than 15.");
                return false;
            }
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            
            return true;
        }

        /// <summary>
        /// Builds one PerformanceTask per thread, all sharing the generator, cache and token, and
        /// blocks until every action returns or cancellation stops them.
        /// </summary>
        public void CreateTasks()
        {
            for (int i = 0; i < ThreadCount; i++)
            {
                // Declared inside the loop, so each lambda below captures its own task instance
                // rather than the last one.
                var task = new PerformanceTask(_counterGenerator,cache,ObjectSize,cancellationTokenSource.Token,AbsoluteExpiration);
                _performanceTasksActions.Add(() => task.StartPerformance(ReadWriteRatio, TimeSpan.FromSeconds(Duration)));
                
            }

            // MaxDegreeOfParallelism equal to ThreadCount lets every action run at once; the token
            // lets Parallel.Invoke stop with OperationCanceledException once the source is
            // cancelled.
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = ThreadCount, CancellationToken = cancellationTokenSource.Token };

            try
            {
            // Blocks the pipeline thread until all actions finish; exceptions thrown inside
            // actions come back wrapped in an AggregateException.
            Parallel.Invoke(parallelOptions, _performanceTasksActions.ToArray());
            }
            catch (OperationCanceledException)
            {
                // On Ctrl+C both catch blocks stay silent, because Run prints the user-stop
                // message afterwards.
                if (!cancelledByCtrlC)
                {
                    OutputProvider.WriteErrorLine("Execution stopped due to exceeding the maximum number of exceptions.");
                }
            }
            catch (AggregateException)
            {
                if (!cancelledByCtrlC)
                {
                    OutputProvider.WriteErrorLine("Performance tasks were cancelled due to exceeding the maximum number of exceptions.");
                }
            }

        }

        /// <summary>
        /// After CreateTasks returns, the token decides the outcome: not cancelled prints the
        /// report, cancelled by Ctrl+C prints the user message, and any other cancellation prints
        /// the exception-limit message.
        /// </summary>
        public void Run() 
        {
            OutputProvider.WriteLine("\nTest Start Time: " + DateTime.Now.ToString() + "\n");
            CreateTasks();
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                OutputProvider.WriteLine("Generating performance Report...\n");
                OutputProvider.WriteLine("Report\n");
                // The report is built from the counters that all tasks shared through
                // _counterGenerator.
                string report = _counterGenerator.GenerateReport();
                OutputProvider.WriteLine(report);
                OutputProvider.WriteLine("Test End Time: " + DateTime.Now.ToString()+"\n");
            }
            else if (cancelledByCtrlC)
            {
                OutputProvider.WriteErrorLine("\nExecution was stopped by the user. As a result, performance metrics will not be displayed since the process did not complete as intended.");
            }
            else
            {
                OutputProvider.WriteErrorLine(
                    "\nExecution stopped due to exceeding the maximum number of exceptions." +
                    "As a result, performance metrics will not be displayed since the process did not complete as intended.");
            }
        }

        /// <summary>
        /// The below method is being overridden from the cmdlet base class
        /// </summary>
        protected override void EndProcessing()
        {
            try
            {
                // Disposal errors are swallowed; the cache may already have been disposed by the
                // Ctrl+C handler, or never assigned.
                cache?.Dispose();
            }
            catch
            {
                // ignored
            }
        }

    }
    
    /// <summary>
    /// Does all of its work in BeginProcessing; the other lifecycle overrides are sealed and empty.
    /// </summary>
    [System.Management.Automation.Cmdlet(System.Management.Automation.VerbsCommon.Get, "PoolStats")]
    public class GetPoolStats : ToolsParametersBase.GetPoolStatsParameters, IConfiguration
    {
        /// <summary>
        /// The below method is being overridden from the cmdlet base class, 
        /// cmdlet base classes will call their nested methods which will use the objects from the above InitializeMethod.
        /// </summary>
        protected sealed override void BeginProcessing()
        {
            try
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;

                //Initializing the output provider types
                OutputProvider = new PowerShellOutputConsole(this);
                // Set before InvokeGetPoolStats because ValidateParameters prints the logo with
                // this name.
                TOOLNAME = "Get-PoolStats";

                InvokeGetPoolStats();
            }
            catch (Exception exception)
            {
                // Writes the exception object itself, unlike the inner paths, which write only
                // messages.
                OutputProvider.WriteErrorLine(exception);
            }
        }


        /// <summary>
        /// The below method is being overridden from the cmdlet base class
        /// </summary>
        protected sealed override void EndProcessing()
        {
            //Do Nothing, Not to be used.
        }

        /// <summary>
        /// The below method is being overridden from the cmdlet base class
        /// </summary>
        protected sealed override void ProcessRecord()
        {
            //Do Nothing, Not to be used.
        }

        /// <summary>
        /// The below method is being overridden from the cmdlet base class
        /// </summary>
        protected sealed override void StopProcessing()
        {
            //Do Nothing, Not to be used.
        }

        /// <summary>
        /// Each failure writes one error and returns; returns inside the try still run the finally
        /// block, so the RPC service is disposed on every path.
        /// </summary>
        public void InvokeGetPoolStats()
        {
            if (!ValidateParameters()) return;

            NCacheRPCService ncacheRPCService = null;
            try
            {
                ncacheRPCService = new NCacheRPCService(string.Empty);
                // A Port of -1 and an empty Server leave the values the service was constructed
                // with.
                if (Port != -1)
                {
                    ncacheRPCService.Port = Port;
                }
                if (!string.IsNullOrEmpty(Server))
                {
                    ncacheRPCService.ServerName = Server;
                }

                ICacheServer cacheServer = null;
                try
                {
                    // Waits up to 30 seconds; TLS failures are printed in full with ToString, and
                    // any other failure is replaced by a generic message.
                    cacheServer = ncacheRPCService.GetCacheServer(TimeSpan.FromSeconds(30), true);
                }
                catch (Common.Exceptions.TLSException ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                // Uses the supplied UserId and Password; on refusal nothing else is queried.
                if (!ToolsUtil.VerifySecurity(cacheServer, UserId, Password))
                {
                    OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + ncacheRPCService.ServerName);
                    return;
                }
                
                if (!cacheServer.IsRunning(this.CacheName))
                {
                    // Thrown inside the outer try, so it is reported by the catch below as "Error:
                    // " plus its message.
                    throw new OperationFailedException("No server is available to process the request.");
                }

                var config = cacheServer.GetNewConfiguration(CacheName);

                // A null configuration is treated as the cache not existing on this server.
                if (config == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cache specified does not exist on server '" + this.Server + "'.");
                    return;
                }
          
                ListAllPoolStats(cacheServer);

            }
            catch(Exception e)
            {
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
                return;
            }
            finally
            {
                ncacheRPCService?.Dispose();
            }
        }
        
        /// <summary>
        /// Builds four tables: the string pool as one row, one object-pool row per ObjectPoolType,
        /// one array-pool row per ArrayPoolType, and one transactional-pool row per entry. If
        /// GetPoolStats returns null, only an error is written.
        /// </summary>
        private void ListAllPoolStats(ICacheServer cacheServer)
        {
            var request = new PoolStatsRequest()
            {
                CacheId = CacheName
            };
            var poolStats = cacheServer.GetPoolStats(request);
            if(poolStats!=null)
            {
                OutputProvider.WriteLine("Listing stats for all the pools that exist on cache: " + this.CacheName + "\n");
                
                DataTable stringPoolDataTable = new DataTable("String Pool");
                DataTable arrayPoolDataTable = new DataTable("Array Pool");
                DataTable poolDataTable = new DataTable("Object Pool (Presistent Pool)");
                DataTable transactionalPoolDataTable = new DataTable("Simple Object Pool (Transactional Pool)");

                var stringPool = poolStats.StringPoolStats;
                // Column types come from the runtime type of the values so the rows added below
                // match them.
                stringPoolDataTable.Columns.Add("StringsPooled", stringPool.StringsPooled.GetType());
                stringPoolDataTable.Rows.Add(stringPool.StringsPooled);
                
                // Columns are added on the first entry because their types come from a stat
                // instance; an empty dictionary leaves the table without columns or rows.
                bool firstIteration = false;
                foreach (KeyValuePair<ObjectPoolType, ObjectPoolStats> poolType in poolStats.ObjectPoolStats)
                {
                    var stat = poolType.Value;
                    if (!firstIteration)
                    {
                        firstIteration = true;
                        poolDataTable.Columns.Add("Pool Type", typeof(string));
                        poolDataTable.Columns.Add("Count", stat.Count.GetType());
                        poolDataTable.Columns.Add("Capacity",stat.Capacity.GetType());
                        poolDataTable.Columns.Add("Hits", stat.Hits.GetType());
                        poolDataTable.Columns.Add("Misses", stat.Misses.GetType());
                        poolDataTable.Columns.Add("Total Requests", stat.TotalRequests.GetType());
                        poolDataTable.Columns.Add("Objects Currently Rented", stat.Count.GetType());
                        poolDataTable.Columns.Add("Current Serving Capability", stat.ServingCapabilityBorderline.GetType());
                        poolDataTable.Columns.Add("Serving Capability Borderline", stat.ServingCapabilityBorderline.GetType());
                    }
                    // Values follow the column order above; the rented count and serving
                    // capability come from the helpers at the end of the class.
                    poolDataTable.Rows.Add($"{poolType.Key}", stat.Count, stat.Capacity, stat.Hits, stat.Misses,stat.TotalRequests,GetObjectsRentedCount(stat),GetCurrentServingCapability(stat),stat.ServingCapabilityBorderline);
                }

                
                var arrayPools = poolStats.ArrayPoolStats;
                arrayPoolDataTable.Columns.Add("Pool Type", typeof(string));
                arrayPoolDataTable.Columns.Add("Wrapper Pool", typeof(string));
                arrayPoolDataTable.Columns.Add("Bucket Stats", typeof(string));

                foreach (KeyValuePair<ArrayPoolType, ArrayPoolStats> arrayPoolType in arrayPools)
                {
                    var stats = arrayPoolType.Value;
                    var objectPoolStringBuilder = new StringBuilder();
                    var bucketStringBuilder = new StringBuilder();
                    // Null wrapper stats are written as zeros so every row has the same lines.
                    if (stats.WrapperPoolStats != null)
                    {
                        objectPoolStringBuilder.AppendLine($@"Count : {stats.WrapperPoolStats.Count}");
                        objectPoolStringBuilder.AppendLine($@"Capacity : {stats.WrapperPoolStats.Capacity}");
                        objectPoolStringBuilder.AppendLine($@"Hits : {stats.WrapperPoolStats.Hits}");
                        objectPoolStringBuilder.AppendLine($@"Misses : {stats.WrapperPoolStats.Misses}");
                        objectPoolStringBuilder.AppendLine($@"Total Requests : {stats.WrapperPoolStats.TotalRequests}");
                        objectPoolStringBuilder.AppendLine($@"Objects Currently Rented : {GetObjectsRentedCount(stats.WrapperPoolStats)}");
                        objectPoolStringBuilder.AppendLine($@"Current Serving Capability : {GetCurrentServingCapability(stats.WrapperPoolStats)}");
                        objectPoolStringBuilder.AppendLine($@"Serving Capability Borderline : {stats.WrapperPoolStats.ServingCapabilityBorderline}");
                    }
                    else
                    {
                        objectPoolStringBuilder.AppendLine($@"Count : 0");
                        objectPoolStringBuilder.AppendLine($@"Capacity : 0");
                        objectPoolStringBuilder.AppendLine($@"Hits : 0");
                        objectPoolStringBuilder.AppendLine($@"Misses : 0");
                        objectPoolStringBuilder.AppendLine($@"Total Requests : 0");
                        objectPoolStringBuilder.AppendLine($@"Objects Currently Rented : 0");
                        objectPoolStringBuilder.AppendLine($@"Current Serving Capability : 0.0");
                        objectPoolStringBuilder.AppendLine($@"Serving Capability Borderline : 0.0");
                    }

                    // The ArrayPoolStats value is itself enumerated as bucket key to
                    // ObjectPoolStats pairs, and a null bucket is printed as zeros.
                    foreach (KeyValuePair<int, ObjectPoolStats> bucket in stats)
                    {
                        var bucketStats = bucket.Value;
                        bucketStringBuilder.AppendLine($@"Bucket {bucket.Key},");
                        if (bucketStats != null)
                        {
                            bucketStringBuilder.AppendLine($"\tCount : {bucketStats.Count}");
                            bucketStringBuilder.AppendLine($"\tCapacity : {bucketStats.Capacity}");
                            bucketStringBuilder.AppendLine($"\tObjects Currently Rented : {GetObjectsRentedCount(bucketStats)}");
                            bucketStringBuilder.AppendLine();
                        }
                        else
                        {
                            bucketStringBuilder.AppendLine("\tCount : 0");
                            bucketStringBuilder.AppendLine("\tCapacity : 0");
                            bucketStringBuilder.AppendLine("\tObjects Currently Rented : 0");
                            bucketStringBuilder.AppendLine();
                        }
                    }
                    // Each cell holds a multi-line string; the Wrap parameter in PrintDataTables
                    // keeps those lines readable.
                    arrayPoolDataTable.Rows.Add($"{arrayPoolType.Key}",objectPoolStringBuilder.ToString(),bucketStringBuilder.ToString());
                    
                }
                
                // Same lazy column setup as the object pool, with only Pool Type, Count and
                // Capacity.
                bool isFirstIteration = false;
                foreach (KeyValuePair<ObjectPoolType, ObjectPoolStats> transactionalPoolType in poolStats.SimpleObjectPoolStats)
                {
                    var stat = transactionalPoolType.Value;
                    if (!isFirstIteration)
                    {
                        isFirstIteration = true;
                        transactionalPoolDataTable.Columns.Add("Pool Type", typeof(string));
                        transactionalPoolDataTable.Columns.Add("Count", stat.Count.GetType());
                        transactionalPoolDataTable.Columns.Add("Capacity",stat.Capacity.GetType());
                    }
                    transactionalPoolDataTable.Rows.Add($"{transactionalPoolType.Key}", stat.Count, stat.Capacity);
                }
                
                // All four tables built above are passed for printing.
                PrintDataTables("Center", "Center", stringPoolDataTable);
                // The remaining tables left-align their first column, the pool type, and center
                // the rest.
                PrintDataTables("Left", "Center", poolDataTable);
                PrintDataTables("Left", "Center", arrayPoolDataTable);
                PrintDataTables("Left", "Center", transactionalPoolDataTable);
            }
            else
            {
                OutputProvider.WriteErrorLine("Failed to fetch stats for pools that exist on cache: " + this.CacheName +"\n");
            }
        }

        /// <summary>
        /// The parser takes a ref object, so this is passed through a local and gets its parameter
        /// properties filled from args.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            //Assign CommandLine arguments to the parameters
            object obj = this;
            CommandLineArgumentParser.CommandLineParser(ref obj, args);
        }

        /// <summary>
        /// Only the cache name is required; Server and Port may stay unset, and the logo is printed
        /// when NoLogo is false.
        /// </summary>
        public bool ValidateParameters()
        {
            //Validating Cache Name
            if (String.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, !NoLogo, this.TOOLNAME);
            return true;
        }
        
        /// <summary>
        /// True only for a literal IPv4 or IPv6 address; host names return false.
        /// </summary>
        private bool IsValidAddress(string address)
        {
            return IPAddress.TryParse(address, out _);
        }

        /// <summary>
        /// Example: Capacity 100, Count 80 and Misses 5 give (100 - 80) + 5 = 25.
        /// </summary>
        private long GetObjectsRentedCount(ObjectPoolStats stats)
        {
            return (stats.Capacity - stats.Count) + stats.Misses;
        }

        /// <summary>
        /// Example: 90 hits out of 120 requests give 0.75; with no requests it returns 1 instead of
        /// dividing by zero.
        /// </summary>
        private float GetCurrentServingCapability(ObjectPoolStats stats)
        {
            if (stats.TotalRequests != 0)
                return (float)stats.Hits / stats.TotalRequests;
            return 1;
        }
        private int GetConsoleEnvironmentWidth()
        {
            // Fallback width, used when the console width is not positive or not available.
            const int maxWidth = 238;

                // Console.WindowWidth can throw when there is no console; the fallback is used then.
                try
                {
                    // Console.WindowWidth is read twice, once for the check and once for the
                    // returned value.
                    if (Console.WindowWidth > 0)
                    {
                        return Console.WindowWidth;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            

            return maxWidth;
        }

        /// <summary>
        /// Alignments are normalised first, then each table gets a header and is formatted by a new
        /// PowerShell pipeline, and the captured text is written through OutputProvider.
        /// </summary>
        private void PrintDataTables( string alignFirstColumn,string alignOtherColumns, params DataTable[] tables)
        {

            if (tables == null || tables.Length == 0) return;
            
            //Setting default value for table column alignment.
            if (string.IsNullOrEmpty(alignFirstColumn) ) alignFirstColumn = "Left";
            // Null or empty alignments fall back to Left for the first column and Center for the
            // others.
            if (string.IsNullOrEmpty(alignOtherColumns) ) alignOtherColumns = "Center";

            //Parsing alignment values.
            if (!alignFirstColumn.ToLowerInvariant().Equals("left") && !alignFirstColumn.ToLowerInvariant().Equals("center") && !alignFirstColumn.ToLowerInvariant().Equals("right"))
                alignFirstColumn = "Left";
            // Compared case-insensitively; an unrecognised value falls back to the same default,
            // and a valid value keeps its original casing.
            if (!alignOtherColumns.ToLowerInvariant().Equals("left") && !alignOtherColumns.ToLowerInvariant().Equals("center") && !alignOtherColumns.ToLowerInvariant().Equals("right"))
                alignOtherColumns = "Center";

            foreach (var table in tables)
            {
                var tableStringBuilder = new StringBuilder();

                //table name
                tableStringBuilder.AppendLine(GetHeaderForTableName(table.TableName?.ToUpperInvariant()));

                //columns
                var columnFormat = new System.Management.Automation.PSPrimitiveDictionary[table.Columns.Count];
                // Name and Expression are both the column name, and only column 0 gets
                // alignFirstColumn.
                for (int i = 0; i < columnFormat.Length; i++)
                {
                    var col = table.Columns[i];
                    columnFormat[i] = new System.Management.Automation.PSPrimitiveDictionary
                        {
                            {"Name", col.ColumnName },
                            {"Expression", col.ColumnName},
                            {"Alignment", i==0? alignFirstColumn:alignOtherColumns},
                        };
                }

                // Runs Format-Table with AutoSize and Wrap piped into Out-String, sized to the
                // console width, on a new PowerShell instance per table; each returned object is
                // appended as one line.
                foreach (var output in System.Management.Automation.PowerShell.Create().
                             AddCommand("Format-Table").AddParameter("InputObject", table).AddParameter("Property", columnFormat).AddParameter("AutoSize").AddParameter("Wrap").
                             AddCommand("Out-String").AddParameter("Width", GetConsoleEnvironmentWidth()).
                             Invoke())
                {
                    tableStringBuilder.AppendLine($"{output}");
                }
                
                OutputProvider.WriteLine(tableStringBuilder.ToString());
            }

        }
        
        /// <summary>
        /// Example: for a width of 120, halfConsoleWidth is 60, the name is padded on the left to
        /// 30 characters, and it sits between two lines of 60 dashes; a null or empty name gives an
        /// empty header.
        /// </summary>
        private string GetHeaderForTableName(string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return string.Empty;
            int halfConsoleWidth=GetConsoleEnvironmentWidth()/2;
            tableName = tableName.PadLeft(halfConsoleWidth/2);
            return $"{new string('-',halfConsoleWidth)}\n{tableName}\n{new string('-',halfConsoleWidth)}";
        }
        
    }
}
