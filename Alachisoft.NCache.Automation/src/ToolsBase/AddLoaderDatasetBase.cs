/*
 * Adds a named loader dataset to a cache's stored configuration, either as a PowerShell cmdlet
 * through BeginProcessing or from the command line after InitializeCommandLinePrameters has filled
 * the parameters. AddDataSet validates the input, then contacts the management service and reads
 * the cache's configuration. It refuses to go on if the cache is running, has no loader, has its
 * loader disabled, or already has a dataset with the same name. It then appends the new dataset,
 * raises the configuration version and re-registers the configuration on each configured node of a
 * clustered cache, or on the single server otherwise. Every failure path clears the shared
 * isSuccessful flag, which the final block reads to print the overall outcome.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.Dom;


namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Add, "LoaderDataset")]
    public class AddLoaderDatasetBase : AddDatasetParameters, IConfiguration
    {
        /// <summary>
        /// Static, so the last assignment in either entry point is the one PrintMessage writes to.
        /// </summary>
        private static IOutputConsole logProvider;
        /// <summary>
        /// Built with an empty server name; AddDataSet sets ServerName only when Server is given,
        /// and changes it again for each cluster node.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService(string.Empty);
        private ToolOperations toolOp = new ToolOperations();
        /// <summary>
        /// Starts true and is set false by any failure; AddDataSet's finally block reads it to
        /// choose between the success and failure messages.
        /// </summary>
        private bool isSuccessful = true;
        /// <summary>
        /// Routes error text through PrintMessage to logProvider.
        /// </summary>
        private LogErrors logErr = new LogErrors(PrintMessage);

        private static void PrintMessage(string msg)
        {
            logProvider.WriteErrorLine(msg);
        }

        /// <summary>
        /// Validate supplied commands.
        /// </summary>
        /// <returns>True if successful, False otherwise.</returns>
        public bool ValidateParameters()
        {
            // Filled by IsValidScheduleExpression with the reason a schedule expression is
            // rejected.
            string tmpErMsg = string.Empty;

            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                isSuccessful = false;
                return false;
            }

            if (string.IsNullOrEmpty(Dataset))
            {
                OutputProvider.WriteErrorLine("Error: Dataset is not specified.");
                isSuccessful = false;
                return false;
            }

            // A schedule expression is optional; when given, it is checked against ScheduleOption
            // and then replaced by its formatted form, which is what gets stored on the dataset.
            if (!string.IsNullOrEmpty(this.ScheduleExpression))
            {
                if (!Common.ScheduleExpression.IsValidScheduleExpression(this.ScheduleExpression, ScheduleOption, Dataset, out tmpErMsg))
                {
                    OutputProvider.WriteErrorLine(tmpErMsg);
                    isSuccessful = false;
                    return false;
                }
                ScheduleExpression = Common.ScheduleExpression.FormatScheduleExpression(this.ScheduleExpression, Dataset);
            }
            // Printed only after every check passes, so a rejected call shows just the error.
            ToolsUtil.PrintLogo(OutputProvider, this.printLogo, TOOLNAME);
            return true;
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object obj = this;
            // The parser takes the object by reference and sets this instance's parameter
            // properties from args.
            CommandLineArgumentParser.CommandLineParser(ref obj, args);
            logProvider = new CommandLineOutputConsole();
        }

        public void AddDataSet()
        {
            string failedServers = string.Empty;

            try
            {
                //verify validity of arguments provided.
                if (!this.ValidateParameters()) return;

                // A port of -1 means none was supplied, so the default TCP or HTTP port is chosen
                // from the RPC service's UseTcp setting.
                if (this.Port == -1)
                    NCache.Port = this.NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                if (Server != null && Server != string.Empty)
                {
                    NCache.ServerName = Server;
                }
                if (Port != -1)
                    NCache.Port = Port;


                ICacheServer mgmtServer = null;
                Config.NewDom.CacheServerConfig cacheConfiguration = null;
                try
                {
                    // Waits up to 30 seconds for the management service; a TLS failure reports the
                    // full exception, while any other failure gives a generic message, and both
                    // end the call early.
                    mgmtServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException e)
                {
                    isSuccessful = false;
                    OutputProvider.WriteErrorLine("Error: " + e.ToString());
                    return;
                }
                catch (Exception)
                {
                    isSuccessful = false;
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                // The configuration is read from the first server contacted and becomes the basis
                // written to every node.
                cacheConfiguration = mgmtServer.GetNewConfiguration(this.CacheName);
                ToolsUtil.VerifyClusterConfigurations(cacheConfiguration, this.CacheName, null);
                if (mgmtServer != null)
                {
                    if (mgmtServer.IsRunning(this.CacheName))
                    {
                        // Exceptions thrown in this block reach the outer catch, which clears
                        // isSuccessful and prints only the message text.
                        throw new Exception(CacheName + " is Running on " + mgmtServer.GetClusterIP() + "\nStop the cache first and try again.");
                    }
                    if (cacheConfiguration == null)
                    {
                        isSuccessful = false;
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    if (cacheConfiguration.CacheSettings.CacheLoader == null)
                    {
                        isSuccessful = false;
                        throw new Exception("No Cache Loader/Refresher provider has been deployed for the specified cache.");
                    }

                    if (!cacheConfiguration.CacheSettings.CacheLoader.Enabled)
                    {
                        isSuccessful = false;
                        throw new Exception("Cache Loader/Refresher is not enabled for the specified cache.");
                    }

                    if (cacheConfiguration.CacheSettings.CacheLoader.Datasets != null)
                    {
                        foreach (LoaderTag loaderTag in cacheConfiguration.CacheSettings.CacheLoader.Datasets)
                        {
                            // The comparison ignores case, so "Orders" and "orders" count as the
                            // same dataset and the add is refused.
                            if (string.Compare(loaderTag.Name, Dataset, true) == 0)
                            {
                                throw new Exception("Dataset is already configured on cache.");
                            }
                        }

                    }

                    LoaderTag newDataset = new LoaderTag();
                    newDataset.Name = Dataset;
                    newDataset.ScheduleExpression = ScheduleExpression;
                    // NONE is stored as an empty schedule unit; any other option is stored under
                    // its enum name, such as a value named DAILY becoming "DAILY".
                    if (ScheduleOption.Equals(DatasetScheduleOption.NONE))
                    {
                        newDataset.ScheduleUnit = string.Empty;
                    }
                    else
                        newDataset.ScheduleUnit = ScheduleOption.ToString();

                    // A missing dataset list is replaced by an empty array so Append has a
                    // sequence to extend; the result is a new array holding the old datasets plus
                    // the new one.
                    if (cacheConfiguration.CacheSettings.CacheLoader.Datasets == null)
                        cacheConfiguration.CacheSettings.CacheLoader.Datasets = new LoaderTag[0];

                    cacheConfiguration.CacheSettings.CacheLoader.Datasets = cacheConfiguration.CacheSettings.CacheLoader.Datasets.Append(newDataset).ToArray();

                    byte[] _userId = null, _password = null;
                    // Credentials are encrypted and passed only when both user id and password are
                    // non-empty; otherwise RegisterCache receives null for both.
                    if (this.UserId != string.Empty && this.Password != string.Empty)
                    {
                        _userId = EncryptionUtil.Encrypt(this.UserId);
                        _password = EncryptionUtil.Encrypt(this.Password);
                    }

                    // Raised once, before distribution, so every node receives the same version
                    // number.
                    cacheConfiguration.ConfigVersion++;
                    //apply changes to the server.
                    if (cacheConfiguration.CacheSettings.CacheType == "clustered-cache")
                    {
                        // Each node is handled in its own try block, so a failure on one node is
                        // reported and the loop moves on to the rest.
                        foreach (Address address in cacheConfiguration.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            // Later messages read NCache.ServerName, so they name the node
                            // currently being updated; the port stays the one chosen earlier.
                            NCache.ServerName = address.IpAddress.ToString();
                            try
                            {
                                // A fresh connection is opened for each node and replaces the one
                                // held in mgmtServer.
                                mgmtServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                                if (mgmtServer.IsRunning(this.CacheName))
                                {
                                    isSuccessful = false;
                                    // Caught by the catch just below, so a running node is
                                    // reported as failed and skipped rather than ending the whole
                                    // loop.
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }

                                OutputProvider.WriteLine("Adding Dataset to cache '{0}' on server '{1}:{2}'.", CacheName, NCache.ServerName, NCache.Port);
                                mgmtServer.RegisterCache(CacheName, cacheConfiguration, string.Empty, true,
                                    _userId, _password, false, null, string.Empty, null);
                            }
                            catch (Exception exc)
                            {
                                isSuccessful = false;
                                OutputProvider.WriteErrorLine("Failed to Add Dataset on '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", exc.Message);
                                failedServers = failedServers + "/n" + address.IpAddress.ToString();
                            }
                            finally
                            {
                                // Releases this node's connection whether or not registration
                                // succeeded.
                                if (mgmtServer != null)
                                    mgmtServer.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // A non-clustered cache is re-registered only on the server contacted
                            // at the start, reusing that connection.
                            OutputProvider.WriteLine("Adding Dataset to cache '{0}' on server '{1}:{2}'.", CacheName, mgmtServer.GetClusterIP(), NCache.Port);
                            mgmtServer.RegisterCache(CacheName, cacheConfiguration, string.Empty, true,
                                _userId, _password, false, null, string.Empty, null);
                        }
                        catch (Exception exc)
                        {
                            isSuccessful = false;
                            OutputProvider.WriteErrorLine("Failed to Add Dataset on '{0}'. ", mgmtServer.GetClusterIP());
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", exc.Message);
                        }
                        finally
                        {
                            if (mgmtServer != null)
                                mgmtServer.Dispose();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                isSuccessful = false;
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
            finally
            {
                // The success message is left out when IsUsage is set, but failure is always
                // reported.
                if (isSuccessful)
                {
                    if (!IsUsage)
                    {
                        OutputProvider.WriteLine("\n Dataset added successfully.");
                    }
                }
                if (!isSuccessful)
                {
                    OutputProvider.WriteErrorLine("\n Unable to add Dataset.");
                }

                // Disposed on every path, including the early returns after validation or
                // connection failures.
                this.NCache.Dispose();
            }
        }

        protected override void BeginProcessing()
        {
            try
            {
                // The resolver handler is attached before any other work, so it is already in
                // place when the later calls run.
                AppDomain.CurrentDomain.AssemblyResolve += Util.AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                logProvider = new PowerShellOutputConsole(this);
                // PrintLogo in ValidateParameters uses this name, so it must be set before
                // AddDataSet runs.
                TOOLNAME = "Add-LoaderDataset";
                AddDataSet();
            }
            catch (Exception e)
            {
                // Catches anything that escapes AddDataSet, including failures while the output
                // consoles are being set up.
                OutputProvider.WriteErrorLine(e);
            }
        }
    }
}
