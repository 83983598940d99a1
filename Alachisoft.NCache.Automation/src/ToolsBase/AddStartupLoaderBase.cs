/*
 * Adds a startup cache loader to a registered cache's configuration, run either as the
 * Add-StartupLoader PowerShell cmdlet or from parsed command-line arguments. AddStartupLoader
 * validates the parameters and contacts the NCache service. It checks that the cache is stopped
 * and inspects the loader assembly, then writes the CacheLoader settings into the cache
 * configuration. It pushes that configuration to each configured node and, unless NoDeploy is set,
 * deploys the assembly. The shared NCache service object has its ServerName rewritten as the code
 * moves from node to node. The static logProvider behind PrintMessage must be assigned by
 * BeginProcessing or InitializeCommandLinePrameters before any message goes through it.
 */
using System;

using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Config;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using CmdletAttribute = System.Management.Automation.CmdletAttribute;

using Alachisoft.NCache.Common;

using System.IO;
using System.Collections;

using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Tools;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Automation.ToolsOutput;

namespace Alachisoft.NCache.Automation.ToolsBase
{
 [Cmdlet("Add", "StartupLoader")]
  public class AddStartupLoaderBase : AddStartupLoaderParameters, IConfiguration
    {
        /// <summary>
        /// Created with an empty server name; AddStartupLoader sets ServerName and Port before any
        /// connection is opened.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        
        private ToolOperations toolOp = new ToolOperations();
        /// <summary>
        /// Routes error text through PrintMessage, so it depends on the static logProvider being
        /// assigned first.
        /// </summary>
        private LogErrors logErr = new LogErrors(PrintMessage);
        private static ToolsOutput.IOutputConsole logProvider  = null;
        #region " AddStartupLoader.cs "
         /// <summary>
         /// Filled through a ref argument by ToolsUtil.ExtractAssembly and later decides how the
         /// provider's assembly name is stored.
         /// </summary>
         bool _isJava = false;
         string _implementationName;
        /// <summary>
        /// Obtained from the first server contacted and handed to ToolsUtil.ExtractAssembly when
        /// the loader assembly is inspected.
        /// </summary>
        private InstallationTypeProvider provider = null;

        /// <summary>
        /// Static so it can be passed as a LogErrors delegate; it writes to whichever console was
        /// last stored in logProvider.
        /// </summary>
        private static void PrintMessage(string msg)
        {
            logProvider.WriteErrorLine(msg);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so only one error is printed; the
        /// logo is printed only once every check has passed.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(Class))
            {
                OutputProvider.WriteErrorLine("Error: Class name not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(AssemblyPath))
            {
                OutputProvider.WriteErrorLine("Error: Assembly path not specified.");
                return false;
            }

            // Both ends are inclusive: 1 and 3600 pass, while 0 or 3601 fail.
            if (RefreshInterval < 1 || RefreshInterval > 3600)
            {
                OutputProvider.WriteErrorLine("Error: Invalid Refresh Interval sepecified. Refresh Interval must be in the range of [1-3600].");
                return false;
            }

            ToolsUtil.PrintLogo(this.OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// Parses "name=value" pairs separated by '$'; for example "a=1$b=x=y" yields a→"1" and
        /// b→"x=y" because each pair is split on its first '=' only.
        /// </summary>
        private Hashtable GetParams(string param)
        {
            string[] paramStr = param.Split(new char[] { '$' });
            Hashtable hash = new Hashtable();

            foreach (string param1 in paramStr)
            {
                string[] tempParam = param1.Split(new char[] { '=' }, 2);
                // A segment without '=' has no second element and throws here, and a repeated name
                // makes Hashtable.Add throw; either exception ends the whole operation through the
                // outer catch.
                hash.Add(tempParam[0], tempParam[1]);
            }

            return hash;
        }

        /// <summary>
        /// Lowercases every comma-separated tag and rejects the entire list if any single tag has a
        /// disallowed character.
        /// </summary>
        private LoaderTag[] GetTagParams(string param)
        {
            string[] tags = param.Split(new char[] { ',' });

            if (tags == null || tags.Length == 0)
                return null;

            LoaderTag[] loadertags = new LoaderTag[tags.Length];

            for (int i = 0; i < tags.Length; i++)
            {
                if (IsValidTagName(tags[i].ToLower()))
                {
                    loadertags[i] = new LoaderTag();
                    loadertags[i].Name = tags[i].ToLower();
                }
                else
                {
                    throw new Exception("Only unicode strings are allowed as hints");
                }

            }
            return loadertags;
        }

        /// <summary>
        /// Accepts only '-', digits, ':', letters A–Z and a–z, and '_'; for example "region-1"
        /// passes while "a b" fails on the space (code 32).
        /// </summary>
        private bool IsValidTagName(string input)
        {
            try
            {
                int code = 0;
                foreach (char ch in input.ToCharArray())
                {
                    code = ch;
                    if (((code < 48) && (code != 45)) || ((code > 57) && (code < 65) && (code != 58)) || ((code > 90) && (code < 97) && (code != 95)) || (code > 122))
                        return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entries are copied in the Hashtable's enumeration order, which need not match the order
        /// they were typed in.
        /// </summary>
        private Config.Dom.Parameter[] GetProviderParams(Hashtable pParams)
        {
            Config.Dom.Parameter[] providerParams = new Config.Dom.Parameter[pParams.Count];
            IDictionaryEnumerator iter = pParams.GetEnumerator();
            int index = 0;
            while (iter.MoveNext())
            {
                providerParams[index] = new Config.Dom.Parameter();
                providerParams[index].Name = (string)iter.Key;
                providerParams[index].ParamValue = (string)iter.Value;

                // The check covers both names and values, so "x=hint" is refused just as "hint=x"
                // is.
                if (providerParams[index].Name.Equals("distribution-hint") || providerParams[index].Name.Equals("hint") ||
                    providerParams[index].ParamValue.Equals("distribution-hint") || providerParams[index].ParamValue.Equals("hint"))
                {
                    throw new Exception("These are reserved keywords, you can not set them as parameter.");
                }
                index++;
            }

            return providerParams;
        }

        /// <summary>
        /// Every early return inside the try still passes through the finally, which prints the
        /// failure message and disposes the service connection.
        /// </summary>
        public void AddStartupLoader()
        {
            Boolean success = true;
            AssemblyDef providerAssemblyDef = null;
            Alachisoft.NCache.Config.Dom.Parameter[] hints = new Alachisoft.NCache.Config.Dom.Parameter[20];
            string failedNodes = string.Empty;
            // A refused parameter prints its error alone, before the try whose finally reports the outcome.
            if (!ValidateParameters()) return;
            try
            {

                // This check and the one below are complementary: -1 selects the default TCP or
                // HTTP port depending on UseTcp, any other value is used as given.
                if (Port == -1)
                {
                    NCache.Port = NCache.UseTcp ? Management.CacheConfigManager.NCacheTcpPort : Management.CacheConfigManager.HttpPort;
                }

                if (Server != null && Server != string.Empty)
                {
                    NCache.ServerName = Server;
                }

                if (Port != -1)
                {
                    NCache.Port = Port;
                }

                ICacheServer server = null;
                Config.NewDom.CacheServerConfig cacheServer;
                try
                {
                    // The connection attempt waits up to 30 seconds; a TLS failure and any other
                    // failure are reported with different messages.
                    server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    provider = server.GetInstallationTypeProvider();
                }
                catch (Alachisoft.NCache.Common.Exceptions.TLSException tlsException)
                {
                    success = false;
                    OutputProvider.WriteErrorLine("Error: " + tlsException.ToString());
                    return;
                }
                catch (Exception e)
                {
                    success = false;
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                // The configuration is fetched twice: once to verify the cluster settings and once
                // to be edited and registered.
                ToolsUtil.VerifyClusterConfigurations(server.GetNewConfiguration(CacheName), CacheName);
                cacheServer = server.GetNewConfiguration(CacheName);
                if (server != null)
                {
                    // When the reported status is Stopped, every configured node is contacted to
                    // ensure none is still running the cache; otherwise only the connected server
                    // is checked.
                    if (server.IsClusteredCache(CacheName.ToLower()).cacheStatus == Alachisoft.NCache.Common.Enum.CacheStatusOnServer.Stopped)
                    {
                        foreach (Alachisoft.NCache.Common.Net.Address clusterServerAddress in cacheServer.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = clusterServerAddress.IpAddress.ToString();
                            // The server variable is reassigned per node, so the code that follows
                            // works with the last node contacted.
                            server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                            if (server.IsRunning(CacheName))
                            {
                                throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                            }
                        }
                    }
                    else if (server.IsRunning(CacheName))
                    {
                        success = false;
                        throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                    }

                    if (cacheServer == null)
                    {
                        success = false;
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    try
                    {
                        // Inspects the assembly for the given class and reports through _isJava
                        // and providerAssemblyDef whether it is Java or .NET.
                        ToolsUtil.ExtractAssembly(provider, AssemblyPath, false, false, true, false, Class, ref _isJava, ref providerAssemblyDef);
                    }
                    catch (Exception e)
                    {
                        success = false;
                        OutputProvider.WriteErrorLine(e.Message);
                        return;
                    }

                    // Only a loader with the same class name is refused; an existing loader with a
                    // different class keeps its object but has its settings overwritten below.
                    if (cacheServer.CacheSettings.CacheLoader != null && Class.Equals(cacheServer.CacheSettings.CacheLoader.Provider.ClassName))
                    {
                        success = false;
                        throw new Exception("Startup Loader with the same class is already registered.");
                    }

                    // A missing loader needs both the loader and its provider created, since the
                    // assignments below write into Provider.
                    if (cacheServer.CacheSettings.CacheLoader == null)
                    {
                        cacheServer.CacheSettings.CacheLoader = new CacheLoader();
                        cacheServer.CacheSettings.CacheLoader.Provider = new ProviderAssembly();
                    }

                    cacheServer.CacheSettings.CacheLoader.Enabled = true;
                    cacheServer.CacheSettings.CacheLoader.Retries = Retries;
                    cacheServer.CacheSettings.CacheLoader.RetryInterval = RetryInterval;
                    cacheServer.CacheSettings.CacheLoader.RefresherInterval = RefreshInterval;
                    cacheServer.CacheSettings.CacheLoader.RefreshOnEvent = PollForDatasetsToRefresh;

                    cacheServer.CacheSettings.CacheLoader.Provider.ClassName = Class;

                    // Java loaders are identified by the file name only, while .NET loaders store
                    // the assembly's full name taken from the inspected definition.
                    if (_isJava)
                    {
                        cacheServer.CacheSettings.CacheLoader.Provider.AssemblyName = Path.GetFileName(AssemblyPath);
                        cacheServer.CacheSettings.CacheLoader.Provider.FullProviderName = Path.GetFileName(AssemblyPath);
                    }
                    else
                    {
                        cacheServer.CacheSettings.CacheLoader.Provider.AssemblyName = providerAssemblyDef.FullName;
                        cacheServer.CacheSettings.CacheLoader.Provider.FullProviderName = Path.GetFileName(AssemblyPath);
                    }

                    if (Parameters != null && !string.IsNullOrEmpty(Parameters))
                    {
                        cacheServer.CacheSettings.CacheLoader.Parameters = GetProviderParams(GetParams(Parameters));
                    }

                    byte[] encryptedUserId = null;
                    byte[] encryptedPassword = null;
                    // Credentials are encrypted only when both are non-empty; otherwise null is
                    // passed to RegisterCache for both.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        encryptedUserId = EncryptionUtil.Encrypt(UserId);
                        encryptedPassword = EncryptionUtil.Encrypt(Password);
                    }

                    // Incremented once, before the loop, so every node is registered with the same
                    // configuration version.
                    cacheServer.ConfigVersion++;
                    if (cacheServer.CacheSettings.CacheType == "clustered-cache")
                    {
                        // A failure on one node is recorded and the loop moves on, so the
                        // remaining nodes are still updated and the run ends as failed.
                        foreach (Alachisoft.NCache.Common.Net.Address address in cacheServer.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = address.IpAddress.ToString();
                            try
                            {
                                server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                // Rechecked just before writing, so a node that started the cache
                                // after the earlier check is not reconfigured.
                                if (server.IsRunning(CacheName))
                                {
                                    success = false;
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }
                                OutputProvider.WriteLine("Adding Startup Loader to cache '{0}' on server '{1}:{2}'.", CacheName, NCache.ServerName, NCache.Port);

                                server.RegisterCache(CacheName, cacheServer, "", true, encryptedUserId, encryptedPassword, false, null, "");
                            }
                            catch (Exception e)
                            {
                                success = false;
                                OutputProvider.WriteErrorLine("Failed to Add Startup Loader on '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                                failedNodes = failedNodes + "/n" + address.IpAddress.ToString();
                            }
                            finally
                            {
                                // Each node's connection is released before the next node is
                                // contacted.
                                server.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // For a non-clustered cache the single connected server receives the
                            // configuration, and its cluster IP is shown in the messages.
                            OutputProvider.WriteLine("Adding Startup Loader to cache '{0}' on server '{1}:{2}'.", CacheName, server.GetClusterIP(), NCache.Port);

                            server.RegisterCache(CacheName, cacheServer, "", true, encryptedUserId, encryptedPassword, false, null, "");
                        }
                        catch (Exception e)
                        {
                            success = false;
                            OutputProvider.WriteErrorLine("Failed to Add Startup Loader on '{0}'. ", server.GetClusterIP());
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                        }
                        finally
                        {
                            server.Dispose();
                        }
                    }

                    if (!NoDeploy)
                    {
                        // Deployment targets the Server and Port parameters, not the node last
                        // contacted; the callback marks the run as failed whenever an error is
                        // logged.
                        ToolOperations.DeployAssembly(Server, Port, AssemblyPath, CacheName, DependentAssemblyPath, UserId, Password, new LogErrors(msg => { success = false; PrintMessage(msg); }));
                    }
                }
            }
            catch (Exception e)
            {
                success = false;
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                // The success message is suppressed when IsUsage is set, while a failure is always
                // reported.
                if (success && !IsUsage)
                {
                    OutputProvider.WriteLine("\nStartup Loader successfully configured.");
                }

                if (!success)
                {
                    OutputProvider.WriteErrorLine("\nUnable to configure Startup Loader.");
                }

                // Disposed here so the service connection is released on every path, including the
                // early returns.
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Method called to intialize the Input Prameters
        /// </summary>
        /// <param name="args">Command Line Parameters</param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser takes the target by ref as object, so this instance is boxed into a local
            // and its properties are filled from args.
            object temp = this;
            CommandLineArgumentParser.CommandLineParser(ref temp, args);

            // Gives PrintMessage a console to write to when running outside PowerShell.
            logProvider = new CommandLineOutputConsole();
        }
        #endregion
        /// <summary>
        /// The whole operation runs here, once per cmdlet invocation, so ProcessRecord does nothing
        /// for pipeline input.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // Hooks assembly resolution before the loader assembly is inspected, so dependent
                // assemblies can be located.
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                // Both consoles must be set before AddStartupLoader runs: ValidateParameters
                // writes to OutputProvider and PrintMessage writes to logProvider.
                OutputProvider = new PowerShellOutputConsole(this);
                logProvider = new PowerShellOutputConsole(this);
                // Set before AddStartupLoader because ValidateParameters passes it to the logo
                // printer.
                TOOLNAME = "Add-StartupLoader";
                AddStartupLoader();
            }
            catch (Exception ex)
            {
                // Catches anything that escapes AddStartupLoader, such as an exception thrown by
                // the configured output itself, and reports it as an error.
                OutputProvider.WriteErrorLine(ex);
            }

        }

        /// <summary>
        /// Left empty because the work is done in BeginProcessing.
        /// </summary>
        protected override void ProcessRecord()
        {

        }

    }
}
