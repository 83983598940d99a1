/*
 * Runs a cache stress test. StartTesting connects to the named cache, starts ThreadCount tasks
 * that each run RunThread on the same ICache, and waits for all of them before the cache is
 * disposed. Each task loops over its own keys, inserting and reading byte arrays, and reports
 * progress through Write. Every task shares one CancellationTokenSource, which StopTask,
 * StopProcess and StopProcessing cancel. Under PowerShell, BeginProcessing creates the adapter
 * before testing starts, and Write hands lines to it; otherwise lines go straight to
 * OutputProvider.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Test-Stress: threads that add, update and read items of a cache in a loop. In PowerShell the
    /// threads' lines go through a PowerShellAdapter, since only the pipeline thread may write.
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "Stress")]
    public class StresstestBase : ParameterBase, IConfiguration
    {
        /// <summary>
        /// The loop condition checks this source before each iteration, and its WaitHandle ends a
        /// pause early, so one Cancel stops every worker after its current iteration.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// This stays null unless BeginProcessing set it, and Write and StartTesting branch on
        /// that.
        /// </summary>
        private PowerShellAdapter _adapter;

        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies comma separated servers of the cache, each as name or name:port. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies comma separated servers of the cache. The default is the local machine.", null, false)]
        public string Server { get; set; } = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the size in bytes of each item. The default is 1024.")]
        [CLIArgument("ds", "data-size", "Specifies the size in bytes of each item. The default is 1024.", null, false)]
        public int DataSize { get; set; } = 1024;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the reads of each item per iteration. The default is 1.")]
        [CLIArgument("gpi", "gets-per-iteration", "Specifies the reads of each item per iteration. The default is 1.", null, false)]
        public int GetsPerIteration { get; set; } = 1;

        /// <summary>
        /// Keys run from thread:0 to thread:(ItemsCount-1) and are reused in every iteration, so
        /// later iterations overwrite the same items rather than add new ones.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the items each thread adds. The default is 100.")]
        [CLIArgument("ic", "items-count", "Specifies the items each thread adds. The default is 100.", null, false)]
        public int ItemsCount { get; set; } = 100;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Suppresses display of the logo banner.")]
        [CLIArgument("nl", "no-logo", "Suppresses display of the logo banner.", false, false)]
        public SwitchParameter NoLogo { get; set; }

        /// <summary>
        /// A value of 0 or less turns reports off. With 5, a thread reports after iterations 5, 10,
        /// 15 and 20.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies after how many iterations a thread reports. The default is 5.")]
        [CLIArgument("ri", "reporting-interval", "Specifies after how many iterations a thread reports. The default is 5.", null, false)]
        public int ReportingInterval { get; set; } = 5;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the sliding expiration of the items in seconds. The default is 60.")]
        [CLIArgument("se", "sliding-expiration", "Specifies the sliding expiration of the items in seconds. The default is 60.", null, false)]
        public int SlidingExpiration { get; set; } = 60;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the pause between iterations in seconds. The default is 0.")]
        [CLIArgument("tcid", "test-case-iteration-delay", "Specifies the pause between iterations in seconds. The default is 0.", null, false)]
        public int TestCaseIterationDelay { get; set; }

        /// <summary>
        /// A value of 0 or less makes a thread run until it is cancelled.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the iterations of each thread. The default is 20.")]
        [CLIArgument("tci", "test-case-iterations", "Specifies the iterations of each thread. The default is 20.", null, false)]
        public int TestCaseIterations { get; set; } = 20;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of client threads. The default is 1.")]
        [CLIArgument("t", "thread-count", "Specifies the number of client threads. The default is 1.", null, false)]
        public int ThreadCount { get; set; } = 1;

        /// <summary>
        /// The insert loop runs from 0 through this value inclusive, so each item gets
        /// UpdatesPerIteration + 1 inserts: the first adds it and the rest update it.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the updates of each item per iteration. The default is 1.")]
        [CLIArgument("upi", "updates-per-iteration", "Specifies the updates of each item per iteration. The default is 1.", null, false)]
        public int UpdatesPerIteration { get; set; } = 1;

        public void InitializeCommandLinePrameters(string[] args)
        {
            // A ref argument needs a variable, so the instance is passed through this local, which
            // refers to the same object.
            object temp = this;
            CommandLineArgumentParser.CommandLineParser(ref temp, args);
        }

        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            // The logo is printed only after the cache name has passed the check.
            ToolsUtil.PrintLogo(OutputProvider, !NoLogo, TOOLNAME ?? "Test-Stress");
            return true;
        }

        protected void StartTesting()
        {
            if (!ValidateParameters()) return;
            var options = ToolsUtil.AddServersInCacheConnectionOptions(Server, new CacheConnectionOptions
            {
                UserCredentials = UserId == null ? null : new Credentials(UserId, Password)
            }, CacheName, false);
            using ICache cache = CacheManager.GetCache(CacheName, options);
            Write("Started stress test on cache '" + CacheName + "' with " + ThreadCount + " thread(s).");
            // Each lambda gets its own index t, so threads never share keys. Every task uses the
            // one cache instance.
            Task[] workers = Enumerable.Range(0, ThreadCount).Select(t => Task.Run(() => RunThread(cache, t))).ToArray();
            if (_adapter != null)
            {
                // The continuation sets Finished once every worker has ended, so the adapter can
                // tell when no more lines will come.
                Task.WhenAll(workers).ContinueWith(_ => _adapter.Finished = true);
                _adapter.Listen();
            }
            // The method waits here before the using block disposes the cache that the workers
            // still use.
            Task.WaitAll(workers);
            // This line is written on the calling thread after all workers end, so it bypasses
            // Write.
            OutputProvider.WriteLine("Stress test on cache '" + CacheName + "' ended.");
        }

        private void RunThread(ICache cache, int thread)
        {
            // One buffer per thread is reused for every insert. With the default of 1024, each
            // item holds 1024 zero bytes.
            byte[] data = new byte[DataSize];
            long operations = 0;
            for (int iteration = 1; (TestCaseIterations <= 0 || iteration <= TestCaseIterations) && !_cancellation.IsCancellationRequested; iteration++)
            {
                // An error abandons only the rest of the current iteration. Reporting, the pause
                // and the next iteration still follow.
                try
                {
                    for (int i = 0; i < ItemsCount; i++)
                    {
                        string key = thread + ":" + i;
                        // The counter rises once per completed call. With the defaults, one
                        // iteration is 100 × (2 inserts + 1 get) = 300 operations, so the report
                        // after iteration 5 shows 1500.
                        for (int u = 0; u <= UpdatesPerIteration; u++, operations++)
                            cache.Insert(key, new CacheItem(data) { Expiration = new Expiration(ExpirationType.Sliding, TimeSpan.FromSeconds(SlidingExpiration)) });
                        for (int g = 0; g < GetsPerIteration; g++, operations++)
                            cache.Get<byte[]>(key);
                    }
                }
                catch (Exception e)
                {
                    Write("Error: thread " + thread + ": " + e.Message);
                }
                if (ReportingInterval > 0 && iteration % ReportingInterval == 0)
                    Write("Thread " + thread + ": " + iteration + " iterations, " + operations + " operations.");
                if (TestCaseIterationDelay > 0)
                    _cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(TestCaseIterationDelay));
            }
        }

        private void Write(string line)
        {
            if (_adapter != null) _adapter.WriteObject(line);
            else OutputProvider.WriteLine(line);
        }

        public void StopTask() => _cancellation.Cancel();

        public void StopProcess() => _cancellation.Cancel();

        protected override void BeginProcessing()
        {
            try
            {
                // The output provider, the tool name and the adapter are set first, because the
                // logo and every later line depend on them.
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Test-Stress";
                _adapter = new PowerShellAdapter(this);
                StartTesting();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Stopping cancels the shared source, and the workers end after their current iteration.
        /// </summary>
        protected override void StopProcessing() => StopTask();
    }
}
