/*
 * Implements a PowerShell cmdlet that registers a named custom dependency provider in a stopped
 * cache's configuration. BeginProcessing sets up assembly resolution and output, then calls
 * AddCustomDependency. That method validates parameters, connects to the cache service and checks
 * that the cache is not running, checking every configured node when the cluster status says
 * running. ToolsUtil.ExtractAssembly then extracts Class from the file at AssemblyPath.
 * GetProvider builds a Provider from the parameters and merges it with existing providers by name,
 * and GetSourceProvider turns the result back into an array. The configuration is re-registered on
 * each configured node or on the contacted server, and unless NoDeploy is set, the assembly is
 * deployed afterwards; every failure clears isSuccessful, which the finally block reads to decide
 * on the success message.
 */
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common.Enum;
using System;
using System.IO;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Common;
using System.Management.Automation;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Summary description for AddCustomDependency.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "CustomDependency")]
    public class AddCustomDependencyBase : AddCustomDependencyParameters, IConfiguration
    {
        
        /// <summary>
        /// RPC client configured from Server and Port; the node loops reassign its ServerName, and
        /// it is disposed in AddCustomDependency's finally block.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService(string.Empty);
        private ToolOperations toolOp = new ToolOperations();
        private LogErrors logErr = new LogErrors(PrintMessage);
        /// <summary>
        /// Set by ExtractAssembly through a ref argument; GetProvider uses it to choose between the
        /// file name and the assembly's full name for AssemblyName.
        /// </summary>
        private bool isJavaProvider = false;

        /// <summary>
        /// Installation type provider read from the server on connection and passed to
        /// ExtractAssembly.
        /// </summary>
        private Alachisoft.NCache.Common.InstallationTypeProvider provider;


        /// <summary>
        /// The parser takes the object by ref, so this instance is passed through an object local
        /// and its properties are filled from args.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object param = this;
            Tools.Common.CommandLineArgumentParser.CommandLineParser(ref param, args);
        }

        /// <summary>
        /// Validates that all the resources are specified.
        /// </summary>
        /// <returns></returns>
        public bool ValidateParameters()
        {

            // Checks run in order and stop at the first missing value; the logo is printed only
            // once all four are present.
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(AssemblyPath))
            {
                OutputProvider.WriteErrorLine("Error: Assembly path not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(Class))
            {
                OutputProvider.WriteErrorLine("Error: Class name not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(ProviderName))
            {
                OutputProvider.WriteErrorLine("Error: Provider name not specified.");
                return false;
            }
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;

        }

        /// <summary>
        /// Callback given to logErr; it discards every message.
        /// </summary>
        static void PrintMessage(string msg) { }

        public void AddCustomDependency()
        {
            if (!ValidateParameters())
            {
                return;
            }
            AssemblyDef asm = null;
            Provider[] oldProvs = null;

            string exception = string.Empty;
            ICacheServer cacheServer = null;

            bool isSuccessful = true;

            try
            {

                // An explicit port wins. With -1, the default port is the TCP or HTTP port
                // depending on UseTcp, and a null or empty Server keeps the client's constructed
                // server name.
                if (Port != -1)
                    NCache.Port = Port;

                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;

                Config.NewDom.CacheServerConfig config;

                try
                {
                    // Waits up to 30 seconds. A TLS failure prints the full exception text, while
                    // any other failure prints a generic message; both return, and the finally
                    // block still runs.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    provider = cacheServer.GetInstallationTypeProvider();

                }
                catch (Common.Exceptions.TLSException TLS)
                {
                    isSuccessful = false;
                    OutputProvider.WriteErrorLine("Error: "+ TLS.ToString());
                    return;

                }
                catch (Exception)
                {
                    isSuccessful = false;
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                // The configuration is read before the null check below, because the clustered
                // running check walks its deployment node list.
                config = cacheServer.GetNewConfiguration(CacheName);


                if (cacheServer != null)
                {
                    // When the status for the lower-cased name is Running, every configured node
                    // is contacted and any node running the cache throws, which ends the command
                    // through the outer catch.
                    if (cacheServer.IsClusteredCache(CacheName.ToLower()).cacheStatus == Common.Enum.CacheStatusOnServer.Running)
                    {
                        foreach (Address serverAdd in config.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = serverAdd.IpAddress.ToString();
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                if (cacheServer.IsRunning(CacheName))
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                            }
                        }
                    }
                    else if (cacheServer.IsRunning(CacheName))
                    {
                        isSuccessful = false;
                        throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                    }

                    // An unregistered cache stops the command here, before extraction or any
                    // registration.
                    if (config == null)
                    {
                        isSuccessful = false;
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    ToolsUtil.VerifyClusterConfigurations(config, CacheName, null);

                    bool retvalue = false;
                    try
                    {
                        // Loads Class from AssemblyPath and fills asm and isJavaProvider through
                        // ref arguments; an exception prints its message and ends the command.
                        retvalue = ToolsUtil.ExtractAssembly(provider, AssemblyPath, false, false, false, true, Class, ref isJavaProvider, ref asm);
                    }
                    catch (Exception ex)
                    {
                        isSuccessful = false;
                        OutputProvider.WriteErrorLine(ex.Message);
                        return;
                    }

                    // When extraction returns false, nothing is registered or deployed.
                    if (!retvalue)
                    {
                        isSuccessful = false;
                        OutputProvider.WriteErrorLine("Error: Specified class could not be extracted from the assembly.");
                        return;
                    }
                    // A missing CustomDependency section is created with a null provider list
                    // because oldProvs is still null at this point. The section is enabled whether
                    // it was new or already present.
                    if (retvalue)
                    {
                        //if a provider already exist, cache it in oldProvs variable
                        if (config.CacheSettings.CustomDependency == null)
                        {
                            config.CacheSettings.CustomDependency = new CustomDependencyProvider();
                            config.CacheSettings.CustomDependency.Providers = oldProvs;
                        }

                        config.CacheSettings.CustomDependency.Enabled = true;

                        oldProvs = config.CacheSettings.CustomDependency.Providers;

                        // Example: an existing provider "p1" with ProviderName "p2" gives a table
                        // {p1, p2} and a two-element array; a second "p2" would throw instead.
                        config.CacheSettings.CustomDependency.Providers = GetSourceProvider(GetProvider(oldProvs, asm, isJavaProvider));
                    }

                    byte[] UId = null;
                    byte[] PWD = null;

                    // Credentials are encrypted only when both are non-empty; otherwise null is
                    // passed to RegisterCache.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        UId = Common.EncryptionUtil.Encrypt(UserId);
                        PWD = Common.EncryptionUtil.Encrypt(Password);
                    }


                    // The version is raised once so every node registers the same configuration
                    // version.
                    config.ConfigVersion += 1;
                    // Each configured node is registered in turn. A failure on one node is logged
                    // and the loop continues, so nodes registered earlier keep the new provider.
                    if (config.CacheSettings.CacheType == "clustered-cache")
                    {
                        foreach (Address serverAdd in config.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = serverAdd.IpAddress.ToString();

                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                // Rechecks on each node just before registering; a throw here is
                                // handled by the per-node catch.
                                if (cacheServer.IsRunning(CacheName))
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");

                                OutputProvider.WriteLine("Adding custom dependency on server '{0}'.", NCache.ServerName);
                                cacheServer.RegisterCache(CacheName, config, "", true, UId, PWD, false, null, "", null);
                            }
                            catch (Exception e)
                            {
                                isSuccessful = false;
                                OutputProvider.WriteErrorLine("Failed to Add Custom Dependency on server '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                                exception = exception + "/n" + serverAdd.IpAddress.ToString();
                            }
                            finally
                            {
                                cacheServer.Dispose();
                            }
                        }

                    }
                    else
                    {

                        try
                        {
                            OutputProvider.WriteLine("Adding custom dependency on server '{0}'.", NCache.ServerName);
                            // Non-clustered caches are registered through the already-open
                            // connection.
                            cacheServer.RegisterCache(CacheName, config, "", true, UId, PWD, false, null, "", null);
                        }
                        catch (Exception e)
                        {
                            isSuccessful = false;
                            OutputProvider.WriteErrorLine("Failed to Add Custom Dependency on server '{0}'. ", NCache.ServerName);
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                        }
                        finally
                        {
                            cacheServer.Dispose();
                        }

                    }
                    // Deployment runs even after a registration failure and targets the Server and
                    // Port parameters; each logged error clears isSuccessful and is printed.
                    if (!NoDeploy)
                        ToolOperations.DeployAssembly(Server, Port, AssemblyPath, CacheName, DependentAssemblyPath, UserId, Password, new LogErrors(msg => { isSuccessful = false; OutputProvider.WriteErrorLine(msg); }));

                }
                // Returning from inside try still runs the finally block.
                return;
            }
            catch (Exception e)
            {
                isSuccessful = false;
                OutputProvider.WriteErrorLine("Error : {0}", e.Message);
            }
            finally
            {
                // The success message is shown only if no step cleared isSuccessful.
                if (isSuccessful == true)
                {
                    OutputProvider.WriteLine("Custom Dependency configured successfully.");
                }
                NCache.Dispose();
            }
        }
        /// <summary>
        /// Example: "k1=v1$k2=a=b" gives {k1: v1, k2: a=b}, because each segment splits at most
        /// once. A segment without '=' throws IndexOutOfRangeException, and a repeated key throws
        /// ArgumentException.
        /// </summary>
        public System.Collections.Hashtable GetParams(string param)
        {
            System.Collections.Hashtable ht = new System.Collections.Hashtable();
            foreach (string parameter in param.Split('$'))
            {
                //Split this parameter on "="
                string[] splitParameters = parameter.Split(new Char[] { '=' }, 2);
                ht.Add(splitParameters[0], splitParameters[1]);
            }
            return ht;
        }

        /// <summary>
        /// Converts each key and value into a Parameter; array order follows Hashtable enumeration.
        /// </summary>
        public Parameter[] GetProviderParams(System.Collections.Hashtable pParams)
        {
            Parameter[] parameterList = new Parameter[pParams.Count];
            System.Collections.IDictionaryEnumerator providerList = pParams.GetEnumerator();
            int count = 0;

            while (providerList.MoveNext())
            {
                parameterList[count] = new Parameter();
                parameterList[count].Name = (string)providerList.Key;
                parameterList[count].ParamValue = (string)providerList.Value;
                count++;
            }
            return parameterList;
        }


        /// <summary>
        /// Gets the providers to be set in Custom Dependency.
        /// <returns>Returns the provider list</returns>
        /// </summary>
        public Provider[] GetSourceProvider(System.Collections.Hashtable pParams)
        {
            // The array is sized to the table's Count and filled with its Provider values in
            // enumeration order.
            Provider[] providerList = new Provider[pParams.Count];
            System.Collections.IDictionaryEnumerator dcList = pParams.GetEnumerator();
            int count = 0;

            while (dcList.MoveNext())
            {
                providerList[count] = new Provider();
                providerList[count].ProviderName = (string)dcList.Key;
                providerList[count] = (Provider)dcList.Value;
                count++;
            }
            return providerList;
        }


        /// <summary>
        /// Gets provider that is being registred from Hashtable of old provider
        /// </summary>
        /// <param name="prov"></param>
        /// <param name="asm"></param>
        /// <returns></returns>
        public System.Collections.Hashtable GetProvider(Provider[] prov, AssemblyDef asm, bool isJavaProvider)
        {

            // AssemblyName is the bare file name for a Java provider and asm.FullName otherwise.
            // FullProviderName is always the file name, and Parameters is set only when given. A
            // name clash throws before the new entry is inserted.
            System.Collections.Hashtable providerList = new System.Collections.Hashtable();
            Provider providerNew = new Provider();

            if (isJavaProvider)
            {
                providerNew.AssemblyName = System.IO.Path.GetFileName(AssemblyPath);
            }
            else
            {
                providerNew.AssemblyName = asm.FullName;
            }

            providerNew.ClassName = Class;
            providerNew.FullProviderName = System.IO.Path.GetFileName(AssemblyPath);
            providerNew.ProviderName = ProviderName;

            if (Parameters != null)
            {
                providerNew.Parameters = GetProviderParams(GetParams(Parameters));
            }

            //if provider already exists, put them in hashtable
            if (prov != null)
            {
                providerList = ProviderToHashtable(prov);
            }

            //checking if already a provide with same name exists
            if (providerList.Contains(providerNew.ProviderName))
            {
                throw new Exception("Custom Dependency Provider with the same name is already registered.");
            }

            providerList[providerNew.ProviderName] = providerNew;
            return providerList;
        }

        /// <summary>
        /// Uses Add, so two existing providers with the same ProviderName throw ArgumentException
        /// and a null name throws ArgumentNullException.
        /// </summary>
        public System.Collections.Hashtable ProviderToHashtable(Provider[] prov)
        {
            System.Collections.Hashtable provs = new System.Collections.Hashtable();
            for (int i = 0; i < prov.Length; i++)
            {
                provs.Add(prov[i].ProviderName, prov[i]);
            }
            return provs;
        }


        #region [Overrides]

        /// <summary>
        /// The resolver is registered before any work so that referenced assemblies load. TOOLNAME
        /// is set before AddCustomDependency so the logo printed during validation shows the cmdlet
        /// name.
        /// </summary>
        protected override void BeginProcessing()
        {

            try
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);

                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-CustomDependency";
                AddCustomDependency();
            }
            catch (System.Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }
        /// <summary>
        /// All work happens in BeginProcessing, so pipeline records are not processed.
        /// </summary>
        protected override void ProcessRecord()
        {
            
        }
        
        #endregion

}
}
