/*
 * Removes one loader dataset from a cache's configuration. It checks the cache and dataset names,
 * connects to the NCache service on the given or default server and port, and reads the cache's
 * configuration. It stops with an error if the cache is running, is not registered, or has no
 * enabled loader. Otherwise it drops the matching loader tag and re-registers the edited
 * configuration on each configured node of a clustered cache, or on the contacted server for any
 * other cache type. isSuccess gathers failures from every step, so that one finally block can
 * print a single summary and dispose the service proxy.
 */
using System;
using System.Management.Automation;

using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using System.Collections.Generic;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using ToolsUtil = Alachisoft.NCache.Automation.Util.ToolsUtil;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Common.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Cmdlet that removes one named dataset from the cache loader tags of a stopped cache and
    /// saves the change on each configured node.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "LoaderDataset")]
    public class RemoveLoaderDatasetBase : RemoveDatasetParameters, IConfiguration
    {
        #region/////////////////// Constructor And Fields ///////////////////
        /// <summary>
        /// Shared service proxy. Its ServerName is pointed at the requested server first and then
        /// at each cluster node in turn. It is disposed in RemoveDataset's finally block.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");
        ToolOperations toolOp = new ToolOperations();
        /// <summary>
        /// Error callback that writes through the static logProvider, which must be assigned first:
        /// on the command line in InitializeCommandLinePrameters, in PowerShell in BeginProcessing.
        /// </summary>
        LogErrors logErr = new LogErrors(PrintMessage);
        /// <summary>
        /// Static, so the last console assigned by any instance is the one PrintMessage writes to.
        /// </summary>
        private static IOutputConsole logProvider;
        #endregion

        private static void PrintMessage(string msg)
        {
            logProvider.WriteErrorLine(msg);
        }
        /// <summary>
        /// Removes the specified dataset from the cache loader configuration.
        /// </summary>
        public void RemoveDataset()
        {
            bool isSuccess = true;
            Parameter[] param = new Parameter[20];
            string failureInitiators = string.Empty;
            try
            {
                if (!ValidateParameters())
                {
                    isSuccess = false;
                    return;
                }
                // A Port of -1 means none was given, so the default port is used: the TCP port
                // when UseTcp is set, or the HTTP port otherwise. A given port is applied further
                // down, after the server name.
                if (Port == -1)
                {
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }
                // A null or empty Server leaves the proxy's own server name unchanged.
                if (Server != null && Server != string.Empty)
                {
                    NCache.ServerName = Server;
                }
                if (Port != -1)
                {
                    NCache.Port = Port;
                }


                ICacheServer cacheServer = null;
                try
                {
                    // Waits up to 30 seconds. TLS failures print the full exception text, and
                    // other failures print a generic message; both clear isSuccess and return, so
                    // the finally summary still runs.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch(TLSException tlsExp)
                {
                    isSuccess = false;
                    OutputProvider.WriteErrorLine("Error: " + tlsExp.ToString());
                    return;
                }
                catch (Exception)
                {
                    isSuccess = false;
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                // Uses cacheServer before its null check, so a null server would fail here and be
                // reported by the outer catch.
                ToolsUtil.VerifyClusterConfigurations(cacheServer.GetNewConfiguration(CacheName), CacheName);

                if (cacheServer != null)
                {
                    // A thrown exception here is caught by the outer handler, which prints only
                    // its message.
                    if (cacheServer.IsRunning(CacheName))
                        throw new Exception(CacheName + " is Running on " + cacheServer.GetClusterIP() + "\nStop the cache first and try again.");
                    // The configuration is fetched a second time, and this copy is the one that is
                    // edited and pushed to the nodes.
                    Config.NewDom.CacheServerConfig conf = cacheServer.GetNewConfiguration(CacheName);
                    if (conf == null)
                    {
                        isSuccess = false;
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    // A disabled or absent cache loader is an error, not an empty dataset list.
                    if (conf.CacheSettings.CacheLoader == null || !conf.CacheSettings.CacheLoader.Enabled)
                    {
                        isSuccess = false;
                        throw new Exception("CacheLoader is no enabled for given cache.");
                    }

                    LoaderTag dataset = null;
                    // Dataset names are compared without regard to case, and only the first match
                    // is removed.
                    foreach (LoaderTag tag in conf.CacheSettings.CacheLoader.Datasets)
                    {
                        if (String.Compare(tag.Name, Dataset, true) == 0)
                        {
                            dataset = tag;
                            break;
                        }
                    }

                    if (dataset != null)
                    {
                        // FindAll compares references, so only the one matched tag object is
                        // dropped. For example, with datasets [A, b, B] and Dataset "b", the
                        // result is [A, B].
                        conf.CacheSettings.CacheLoader.Datasets = Array.FindAll(conf.CacheSettings.CacheLoader.Datasets, d => d != dataset);
                    }
                    else
                    {
                        throw new Exception("Dataset does not exist on the specified cache.");
                    }

                    byte[] user = null;
                    byte[] password = null;
                    // Credentials are encrypted only when neither value is the empty string;
                    // otherwise null arrays go to RegisterCache.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        user = Common.EncryptionUtil.Encrypt(UserId);
                        password = Common.EncryptionUtil.Encrypt(Password);
                    }

                    // Raised once so that every node gets the same version number.
                    conf.ConfigVersion = conf.ConfigVersion + 1;

                    // Only the exact type string "clustered-cache" takes the per-node path; every
                    // other type is registered on the contacted server alone.
                    if (conf.CacheSettings.CacheType == "clustered-cache")
                    {
                        // Nodes are updated one by one; failures are logged per node and do not
                        // stop the loop.
                        foreach (var node in conf.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            // Retargets the shared proxy; the port chosen earlier is kept for
                            // every node.
                            NCache.ServerName = node.IpAddress.ToString();
                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                // A running node throws into this node's catch, so it is logged
                                // and the remaining nodes are still tried.
                                if (cacheServer.IsRunning(CacheName))
                                {
                                    isSuccess = false;
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }
                                OutputProvider.WriteLine("Removing Dataset from cache '{0}' on server '{1}:{2}'.",
                                                    CacheName, NCache.ServerName, NCache.Port);

                                // The same edited conf object, with its single bumped version, is
                                // sent to each node.
                                cacheServer.RegisterCache(CacheName, conf, "", true, user, password, false, null ,"", null);

                            }
                            catch (Exception Ex)
                            {
                                isSuccess = false;
                                OutputProvider.WriteErrorLine("Failed to Remove Dataset on '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", Ex.Message);
                                failureInitiators = failureInitiators + "/n" + node.IpAddress.ToString();
                                
                            }
                            finally
                            {
                                // Each node's proxy is disposed after its attempt, whether or not
                                // registration succeeded.
                                cacheServer.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // The non-clustered path reuses the proxy from the first connection
                            // and reports that server's cluster IP.
                            OutputProvider.WriteLine("Removing dataset from cache '{0}' on server '{1}:{2}'.",
                                                    CacheName,
                                                    cacheServer.GetClusterIP(),
                                                    NCache.Port);

                            cacheServer.RegisterCache(CacheName, conf, "", true, user, password, false, null, "", null);
                        }
                        catch (Exception Ex)
                        {
                            isSuccess = false;
                            OutputProvider.WriteErrorLine("Failed to Remove Dataset on '{0}'. ", cacheServer.GetClusterIP());
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", Ex.Message);

                        }
                        finally
                        {
                            cacheServer.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown above for running, unregistered or loader-less caches, or an
                // unknown dataset, end up here.
                isSuccess = false;
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                // When IsUsage is set, the success line is suppressed.
                if (isSuccess && !IsUsage)
                {
                        OutputProvider.WriteLine("\nDataset '" + Dataset + "' removed successfully.");
                }
                // A failure adds this summary after the detailed error lines; an early return from
                // validation clears isSuccess and also prints this summary.
                if (!isSuccess ) 
                {
                        OutputProvider.WriteErrorLine("\nUnable to remove dataset '" + Dataset + "'.");   
                }
                // Disposed on every path, including the early returns above.
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Validate the parameters 
        /// </summary>
        public bool ValidateParameters()
        {
            // The names are checked before the logo is printed, so a missing name produces only
            // the error line.
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(Dataset))
            {
                OutputProvider.WriteErrorLine("Error: Dataset is not specified.");
                return false;
            }
            // The logo is printed only after both names pass validation.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        #region /// IConfiguration Members ///

        public void InitializeCommandLinePrameters(string[] args)
        {
            object instance = this;
            // The parser fills this object's parameter properties from args through the boxed
            // reference.
            CommandLineArgumentParser.CommandLineParser(ref instance, args);
            // The command-line path sets up the error console that PrintMessage writes to.
            logProvider = new CommandLineOutputConsole();

        }
        #endregion

        protected override void BeginProcessing()
        {
            try
            {
                // The assembly resolver is hooked before any NCache types are used by
                // RemoveDataset.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Automation.Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                // Both the normal output and PrintMessage's error path write to the PowerShell
                // host.
                logProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Remove-LoaderDataset";
                RemoveDataset();
            }
            catch (Exception ex)
            {
                // Any exception that escapes RemoveDataset is printed rather than rethrown to
                // PowerShell.
                OutputProvider.WriteErrorLine(ex);
            }
        }
    }
}
