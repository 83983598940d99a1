/*
 * A PowerShell cmdlet that fills a cache with generated items for testing. BeginProcessing sets up
 * output and assembly resolution and then calls AddTestData, which validates the parameters and
 * hands them to the private overload. That overload connects a client, inserts itemCount items of
 * dataSize bytes each with an absolute expiration, and reports start and end times and the cache
 * count before and after. Errors are written to OutputProvider and not rethrown, at three levels:
 * per item, per run and per command. InitializeCommandLinePrameters fills the same properties from
 * a command-line argument array instead of PowerShell binding.
 */
using System;
using System.Linq;

using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Client;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using CmdletAttribute = System.Management.Automation.CmdletAttribute;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Tools.Common;
using System.Net;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Automation.NetCore.NCacheClient;


namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet("Add", "TestData")]
    public class AddTestDataBase : AddtestDataParameters, IConfiguration
    {
        #region " AddTestData.cs "
        /// <summary>
        /// Checks run in order and stop at the first failure after writing its error. The logo is
        /// printed only when every check passes, so a rejected call prints no logo.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // Only entries that parse as IP addresses are checked here. Host names are passed
            // through unchecked.
            if (!string.IsNullOrEmpty(Server))
            {
                string[] serverArray = Server.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x))
                    .ToArray();
                IPAddress result;
                var ips = serverArray.Where(x => IPAddress.TryParse(x, out result)).ToArray();
                var hostNames = serverArray.Where(x => !IPAddress.TryParse(x, out result)).ToArray();

                // An entry that TryParse accepts can still be rejected by ToolsUtil.IsValidIP, and
                // the first such entry ends validation.
                for (int i = 0; i < ips.Length; i++)
                {
                    if (!ToolsUtil.IsValidIP(ips[i]))
                    {
                        OutputProvider.WriteErrorLine("Error: Invalid Server IP or Hostname {0}.", ips[i]);
                        return false;
                    }
                }
            }

            // The value is in seconds (see TimeSpan.FromSeconds below), so the minimum lifetime of
            // an item is 15 seconds.
            if (AbsoluteExpiration < 15.0)
            {
                OutputProvider.WriteErrorLine("Error: Absolute expiration cannot be less than 15.");
                return false;
            }

            ToolsUtil.PrintLogo(this.OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// The values arrive as arguments, so this overload reads none of the cmdlet's properties
        /// except LoadBalancerEnabled and OutputProvider.
        /// </summary>
        private void AddTestData(string cacheId, string server, long itemCount, long dataSize,
            double absoluteExpiration, string userId, string password)
        {
            ICache cache = null;
            try
            {
                // The server list and LoadBalancerEnabled are applied to the connection options
                // through ToolsUtil.AddServersInCacheConnectionOptions while the client is being
                // built.
                cache = NCacheClientBuilder
                    .ForCache(cacheId)
                    .IgnoreClientCache()
                    .WithCredentials(userId, password)
                    .Configure(options => ToolsUtil.AddServersInCacheConnectionOptions(server, options, cacheId, LoadBalancerEnabled))
                    .Build();
                // Read before any insert so the report can compare the count before and after the
                // run.
                long count = cache.Count;
                OutputProvider.WriteLine("Adding " + itemCount.ToString() + " items. Size " + dataSize.ToString() +
                                         " bytes. \nDefault Expiration: 300 seconds, unless otherwise specified.");
                // Local time is used for both timestamps, and they are printed only after the loop
                // finishes.
                DateTime startTime = DateTime.Now;
                // One zero-filled buffer is shared by every item. A negative dataSize throws here,
                // and the outer catch reports it.
                Byte[] data = new Byte[dataSize];
                // Keys are "0" to itemCount-1, so a repeat run overwrites the same keys. Example:
                // after a 1000-item run, a second 1000-item run leaves the count unchanged unless
                // items have expired.
                for (long i = 0; i < itemCount; i++)
                {
                    // A failed insert does not stop the loop. Its error is printed, then the loop
                    // waits one second and moves to the next key, so 10 failures add about 10
                    // seconds to the run.
                    try
                    {
                        CacheItem item = new CacheItem(data);
                        // absoluteExpiration is in seconds, so the default of 300 gives each item
                        // a TimeSpan of 5 minutes.
                        item.Expiration = new Runtime.Caching.Expiration(Runtime.Caching.ExpirationType.Absolute,
                            TimeSpan.FromSeconds(absoluteExpiration));
                        cache.Insert(i.ToString(), item);
                    }
                    catch (Exception e)
                    {
                        OutputProvider.WriteErrorLine("Error: " + e.Message);
                        OutputProvider.WriteErrorLine(e.ToString());
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                DateTime endTime = DateTime.Now;
                // The difference from count can be less than itemCount because of overwritten
                // keys, expired items and failed inserts.
                long newCount = cache.Count;

                OutputProvider.WriteLine("");
                OutputProvider.WriteLine("AddTestData started at:  {0}", startTime.ToString());
                OutputProvider.WriteLine("AddTestData ended at:    {0}", endTime.ToString());
                OutputProvider.WriteLine("");
                OutputProvider.WriteLine("Old cache count :      " + count.ToString());
                OutputProvider.WriteLine("New cache count :      " + newCount.ToString());
            }
            catch (NullReferenceException e)
            {
                // With the load balancer enabled, only a configuration hint is printed and the
                // exception detail is not shown.
                if (LoadBalancerEnabled)
                    OutputProvider.WriteErrorLine("ERROR: Please verify that the 'LoadBalancedEnabled' is configured correctly.");
                else
                {
                    OutputProvider.WriteErrorLine("ERROR: \"" + cacheId + "\" cache: " + e.Message);
                    OutputProvider.WriteErrorLine(e.ToString());
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("ERROR: \"" + cacheId + "\" cache: " + e.Message);
                OutputProvider.WriteErrorLine(e.ToString());
            }
            finally
            {
                // cache stays null if Build throws, hence the null-conditional call.
                cache?.Dispose();
            }

            // Reached after the finally on every path, because both catches handle the error
            // instead of rethrowing it.
            OutputProvider.WriteLine(Environment.NewLine);
        }


        /// <summary>
        /// When validation fails, ValidateParameters has already written its own error, so this
        /// method returns with no further output.
        /// </summary>
        public void AddTestData()
        {
            try
            {
                if (!ValidateParameters()) return;

                AddTestData(this.CacheName, this.Server, this.ItemCount, this.DataSize, this.AbsoluteExpiration, this.UserId, this.Password);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: " + e.Message);
                OutputProvider.WriteErrorLine(e.ToString());
            }
        }
        #endregion

        #region InitializeCommandLinePrameters
        /// <summary>
        /// Method called to intialize the Input Prameters
        /// </summary>
        /// <param name="args">Command Line Parameters</param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser receives this object through a ref object and sets the parameter
            // properties on it.
            object temp = this;
            CommandLineArgumentParser.CommandLineParser(ref temp, args);
        }
        #endregion
        /// <summary>
        /// The work runs once here, and ProcessRecord does nothing.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // The handler is hooked before the client is built, so any assemblies the client
                // loads can be resolved.
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);
                TOOLNAME = "Add-TestData";
                AddTestData();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        protected override void ProcessRecord()
        {
         
        }
    }
}
