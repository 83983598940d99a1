/*
 * Implements the Add-BackingSource PowerShell cmdlet, which adds a read-through or write-through
 * provider to a registered cache's configuration. BeginProcessing hooks assembly resolution and
 * output, then calls AddBackingSource. AddBackingSource validates the parameters, contacts the
 * cache service, refuses to continue while the cache runs, and loads the provider assembly. It
 * then edits the BackingSource section, merges the new provider through GetProvider and
 * GetSourceProvider, and registers the changed configuration on each node or the single server.
 * The shared wasSuccessfull flag decides whether the final success message is printed.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Tools;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Common.Exceptions;

using System.IO;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Common.PostActionManagement;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// The verb and noun combine into the cmdlet name Add-BackingSource. That name is also written
    /// into TOOLNAME in BeginProcessing.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "BackingSource")]

    public class AddBackingSourceBase : ToolsParametersBase.AddBackingSourceParameters, IConfiguration
    {
        /// <summary>
        /// Created with an empty server name. AddBackingSource sets Port and ServerName before the
        /// first connection and changes ServerName again while it walks the cluster nodes.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");
        ToolOperations toolOp = new ToolOperations();
        /// <summary>
        /// Set by the assembly extraction in AddBackingSource through a ref argument. GetProvider
        /// reads it, so GetProvider must run after the extraction.
        /// </summary>
        private string _implementationName;
        private bool _isJava;

        /// <summary>
        /// Taken from the first connected server. It is passed to assembly extraction so the
        /// assembly can be inspected for that installation.
        /// </summary>
        Common.InstallationTypeProvider provider;

        /// <summary>
        /// PrintMessage has an empty body, so anything logged through this instance is discarded.
        /// </summary>
        private LogErrors logErr = new LogErrors(PrintMessage);

        /// <summary>
        /// Validates the parameters which user has passed
        /// </summary>
        /// <returns>true if validation is successfull, otherwise false</returns>
        public new bool ValidateParameters()
        {
            //Check of the cache name. If its null return an error messagge
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            //Check of the path of the assembly. If its null return an error messagge
            if (string.IsNullOrEmpty(AssemblyPath))
            {
                OutputProvider.WriteErrorLine("Error: Assembly path not specified.");
                return false;
            }

            //Check of the class name. If its null return an error messagge
            if (string.IsNullOrEmpty(Class))
            {
                OutputProvider.WriteErrorLine("Error: Class name not specified.");
                return false;
            }

            //Check of the ReadThru&WriteThru. If both are null return an error messagge
            if (!ReadThru && !WriteThru)
            {
                // At least one of the two switches is required. When both are given,
                // AddBackingSource takes only the read-through branch.
                OutputProvider.WriteErrorLine("Error: ReadThru/WriteThru not specified.");
                return false;
            }

            //Check of the Provider Name. If its null return an error messagge
            if (string.IsNullOrEmpty(ProviderName))
            {
                OutputProvider.WriteErrorLine("Error: Provider name not specified.");
                return false;
            }

            // The logo is printed only after every check passes, so a failed validation shows just
            // the error line.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        private static void PrintMessage(string msg)
        {

        }

        public void AddBackingSource()
        {
            AssemblyDef asm = null;

            // This return happens before the try block, so no connection is opened and the finally
            // block's dispose and success message are not reached.
            if (!ValidateParameters()) return;

            Provider[] prov = null;
            // Collects the addresses of cluster nodes on which registration failed.
            string rollBackNodes = string.Empty;
            ICacheServer cacheServer = null;

            // Every failure path clears this flag before returning or throwing. The outer finally
            // prints the success line only if it is still true.
            bool wasSuccessfull = true;;
            
            try
            {
                // A port of -1 means none was given, so the default is used: the TCP port when
                // UseTcp is set, otherwise the HTTP port.
                if (Port != -1)
                    NCache.Port = Port;

                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                // Only a non-empty server argument replaces the server name the service object
                // already holds.
                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;
                Alachisoft.NCache.Config.NewDom.CacheServerConfig cacheConfig;

                try
                {
                    // Waits up to 30 seconds for the service. A TLS failure prints the full
                    // exception, while any other failure prints a generic message, and both return
                    // through the outer finally.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    provider = cacheServer.GetInstallationTypeProvider();
                }
                catch (TLSException ex)
                {
                    wasSuccessfull = false;
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    wasSuccessfull = false;
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }


                    // Reads the cache's stored configuration, which is edited in place below and
                    // registered back as a whole.
                    cacheConfig = cacheServer.GetNewConfiguration(CacheName);

                    if (cacheServer != null)
                    {
                        // The backing source is not changed while the cache is running.
                        var registeredCacheConfig = cacheServer.IsClusteredCache(CacheName.ToLower());

                        // When the server reports the cache as Running, every configured node is
                        // contacted and the operation is aborted if the cache runs on any of them.
                        // Afterwards cacheServer and NCache.ServerName refer to the last node
                        // visited.
                        if (registeredCacheConfig.cacheStatus == Common.Enum.CacheStatusOnServer.Running)
                        {
                            foreach (Alachisoft.NCache.Common.Net.Address node in cacheConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                            {
                                NCache.ServerName = node.IpAddress.ToString();
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                if (cacheServer.IsRunning(CacheName))
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                            }
                        }
                        else
                        {
                            // Otherwise only the server already connected is checked.
                            if (cacheServer.IsRunning(CacheName))
                            {
                                wasSuccessfull = false;
                                throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                            }
                        }

                        if (cacheConfig == null)
                        {
                            wasSuccessfull = false;
                            throw new Exception("Specified cache is not registered on the given server.");
                        }

                        // Runs on the unmodified configuration, before any backing source settings
                        // are changed.
                        ToolsUtil.VerifyClusterConfigurations(cacheConfig, CacheName, null);



                        try
                        {
                            // Loads the provider assembly from AssemblyPath and sets _isJava and
                            // asm, which GetProvider needs. A failure here prints the message and
                            // stops before the configuration is touched.
                            ToolsUtil.ExtractAssembly(provider, AssemblyPath, ReadThru, WriteThru,false,false, Class, ref _isJava, ref asm);
                        }
                        catch (Exception ex)
                        {
                            wasSuccessfull = false;
                            OutputProvider.WriteErrorLine(ex.Message);
                            return;
                        }

                        if (cacheConfig.CacheSettings.BackingSource == null)
                        {
                            cacheConfig.CacheSettings.BackingSource = new Alachisoft.NCache.Config.Dom.BackingSource();
                        }
                        // The read-through branch creates a disabled write-through section if none
                        // exists, so both sections are present after the change.
                        if (ReadThru)
                        {
                            if (cacheConfig.CacheSettings.BackingSource.Readthru == null)
                            {
                                cacheConfig.CacheSettings.BackingSource.Readthru = new Alachisoft.NCache.Config.Dom.Readthru();
                                cacheConfig.CacheSettings.BackingSource.Readthru.Providers = prov;
                            }

                            if (cacheConfig.CacheSettings.BackingSource.Writethru == null)
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru = new Alachisoft.NCache.Config.Dom.Writethru();
                                cacheConfig.CacheSettings.BackingSource.Writethru.Enabled = false;
                            }

                            cacheConfig.CacheSettings.BackingSource.Readthru.Enabled = true;
                            // The existing provider list is read back here, after any section
                            // creation, so GetProvider merges into what is actually configured.
                            prov = cacheConfig.CacheSettings.BackingSource.Readthru.Providers;
                            cacheConfig.CacheSettings.BackingSource.Readthru.Providers = GetSourceProvider(GetProvider(prov, asm));

                        }
                        else if (WriteThru)
                        {
                            // The write-through branch builds a WriteBehind element together with
                            // a new section. An existing section keeps its current write-behind
                            // settings until they are overwritten below.
                            if (cacheConfig.CacheSettings.BackingSource.Writethru == null)
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru = new Alachisoft.NCache.Config.Dom.Writethru();
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new Alachisoft.NCache.Config.Dom.WriteBehind();
                                cacheConfig.CacheSettings.BackingSource.Writethru.Providers = prov;
                            }
                            cacheConfig.CacheSettings.BackingSource.Writethru.Enabled = true;

                            prov = cacheConfig.CacheSettings.BackingSource.Writethru.Providers;

                            // Batch mode uses zero or negative inputs as defaults: OperationDelay
                            // 0 becomes "0" and BatchInterval 0 becomes "5". A positive
                            // BatchInterval of 10 is stored as "10".
                            if (isBatching)
                            {
                                if (cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind == null)
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new Alachisoft.NCache.Config.Dom.WriteBehind();
                                }
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig = new Alachisoft.NCache.Config.Dom.BatchConfig();
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "batch";

                                if (OperationDelay > 0)
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay.ToString();
                                }
                                else
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = "0";
                                }
                                if (BatchInterval > 0)
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval.ToString();
                                }
                                else
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = "5";
                                }
                            }
                            else
                            {
                                if (cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind == null)
                                {
                                    cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new Alachisoft.NCache.Config.Dom.WriteBehind();
                                }
                                // Without batching the mode is set to non-batch, and any earlier
                                // BatchConfig is left as it was.
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "non-batch";
                            }

                            // Each non-positive setting falls back to a fixed text default. For
                            // example, OperationPerSecond 0 gives "1-operation/sec", while 200 is
                            // stored as "200".
                            if (OperationPerSecond > 0)
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = OperationPerSecond.ToString();
                            }
                            else
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = "1-operation/sec";
                            }
                            if (OperationQueueLimit > 0)
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = OperationQueueLimit.ToString();
                            }
                            else
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = "5000-ops";
                            }
                            if (OperationEvictionRatio > 0)
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = OperationEvictionRatio.ToString();
                            }
                            else
                            {
                                cacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = "5%";
                            }
                            // Mirrors the read-through branch: a missing read-through section is
                            // added in the disabled state.
                            if (cacheConfig.CacheSettings.BackingSource.Readthru == null)
                            {
                                cacheConfig.CacheSettings.BackingSource.Readthru = new Alachisoft.NCache.Config.Dom.Readthru();
                                cacheConfig.CacheSettings.BackingSource.Readthru.Enabled = false;
                            }
                            cacheConfig.CacheSettings.BackingSource.Writethru.Providers = GetSourceProvider(GetProvider(prov, asm));
                        }
                        byte[] userID = null; byte[] password = null;

                        // Credentials are encrypted only when both differ from the empty string.
                        // Otherwise both are passed as null.
                        if (UserId!=string.Empty&&Password!=string.Empty)
                        {

                            userID = EncryptionUtil.Encrypt(UserId);
                            password = EncryptionUtil.Encrypt(Password);
                        }                        
                        // The version is raised once before the loop, so every node receives the
                        // same configuration version.
                        cacheConfig.ConfigVersion++;
                        if (cacheConfig.CacheSettings.CacheType == "clustered-cache")
                        {
                            // Each node gets its own connection. A node where the cache runs, or
                            // where registration fails, is reported and recorded, and the loop
                            // continues with the remaining nodes.
                            foreach (Alachisoft.NCache.Common.Net.Address node in cacheConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                            {
                                NCache.ServerName = node.IpAddress.ToString();
                                try
                                {
                                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                    if ( cacheServer.IsRunning(CacheName))
                                        throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                    OutputProvider.WriteLine("Adding backing source on server '{0}'.", NCache.ServerName);
                                    cacheServer.RegisterCache(CacheName, cacheConfig, "", true, userID, password, false,null, "", null);

                                }
                                catch (Exception ex)
                                {
                                    wasSuccessfull = false;
                                    OutputProvider.WriteErrorLine("Failed to Add Backing Source on server '{0}'. ", NCache.ServerName);
                                    OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                                    rollBackNodes = rollBackNodes + "/n" + node.IpAddress;
                                }
                                finally
                                {
                                    // Each per-node connection is disposed as soon as that node is
                                    // done.
                                    if (cacheServer != null)
                                        cacheServer.Dispose();
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                OutputProvider.WriteLine("Adding backing source on server '{0}'.", NCache.ServerName);
                                // Non-clustered caches are registered only on the server currently
                                // connected.
                                cacheServer.RegisterCache(CacheName, cacheConfig, "", true, userID, password,false,null,"", null);
                            }
                            catch (Exception ex)
                            {
                                wasSuccessfull = false;
                                OutputProvider.WriteErrorLine("Failed to Add Backing Source on server '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            }
                            finally
                            {
                                if (cacheServer != null)
                                    cacheServer.Dispose();
                            }
                        }

                        if (!NoDeploy)
                        {
                            // Deployment uses the original Server and Port arguments. Its error
                            // callback clears wasSuccessfull, so a failed deployment suppresses
                            // the success message.
                            ToolOperations.DeployAssembly(Server, Port, AssemblyPath, CacheName, DependentAssemblyPath, UserId, Password, new LogErrors(msg => { wasSuccessfull = false; OutputProvider.WriteErrorLine(msg); }));
                        }

                    }
                    return;
                }
                catch (Exception ex)
                {
                    wasSuccessfull = false;
                    OutputProvider.WriteErrorLine("Error : {0}", ex.Message);
                    return;
                }
                finally
                {
                    // The message appears only when no step cleared the flag, including the early
                    // returns from the catch blocks above.
                    if (wasSuccessfull)
                        OutputProvider.WriteLine("Backing Source configured successfully.");


                    if (cacheServer != null)
                        cacheServer.Dispose();
                    NCache.Dispose();
                }
            
        }

        /// <summary>
        /// Builds the new Provider and returns it merged with the existing providers, keyed by
        /// provider name.
        /// </summary>
        public Hashtable GetProvider(Provider[] prov, AssemblyDef asm)
        {
            Hashtable pHash = new Hashtable();
            Provider pr = new Provider();

            if (_isJava)
            {
                // For a Java provider only the file name of the path is stored. For .NET the full
                // assembly name from the extracted assembly is used.
                pr.AssemblyName = Path.GetFileName(AssemblyPath);
            }
            else
            {
                pr.AssemblyName = asm.FullName;
            }

            pr.ClassName = Class;
            pr.FullProviderName = Path.GetFileName(AssemblyPath);
            pr.ProviderName = ProviderName;

            if (Parameters != null)
            {
                pr.Parameters = ToolsUtil.GetProviderParams(ToolsUtil.GetParams(Parameters));
            }

            // With no existing providers, either null or an empty array, the new provider always
            // becomes the default and the DefaultProvider switch is ignored.
            if (prov == null)
            {
                pr.IsDefaultProvider = true;
            }
            else if (prov != null && prov.Length == 0)
            {
                pr.IsDefaultProvider = true;
            }
            else
            {
                pr.IsDefaultProvider = DefaultProvider;
            }

            //If provider instance is conigured default for a cache then search for an older default
            //read-thru provider and unset it. Because we cannot have more than one default providers.
            if (pr.IsDefaultProvider)
            {
                // Unsetting the old default happens on the same array objects that are placed in
                // the table below. For example, existing A (default) and B plus a new default C
                // yield A unset, B, and C as the default.
                string providerToUnset = GetDefaultReadThruProviderName(prov);
                RemoveDefaultReadThruProvider(providerToUnset, ref prov);
            }

            if (prov != null)
            {
                pHash = ProviderToHashtable(prov);
            }
            // Names are compared with the Hashtable's default string equality, which is
            // case-sensitive. A duplicate name throws with the read-through or write-through
            // wording, chosen by the ReadThru switch.
            if (pHash.Contains(pr.ProviderName))
            {
                if (ReadThru)
                    throw new Exception("Readthru with the same name is already registered.");
                else throw new Exception("Writethru with the same name is already registered.");
            }

            pHash[pr.ProviderName] = pr;

            return pHash;
        }


        /// <summary>
        /// Retruns the provider which has the status of IsDefaultProvider true, otherwise returns null.
        /// </summary>
        /// <param name="prov">Array of available providers.</param>
        /// <returns>Provider name if any provider is marked default provider otherwise null.</returns>
        public string GetDefaultReadThruProviderName(Provider[] prov)
        {
            // Only the first provider marked as default is reported. A null array or one with no
            // default returns null.
            string defaultProviderName = null;

            if (prov != null)
            {
                foreach (Provider rProvider in prov)
                {
                    if (rProvider.IsDefaultProvider)
                    {
                        defaultProviderName = rProvider.ProviderName;
                        break;
                    }
                }
            }
            return defaultProviderName;
        }

        /// <summary>
        /// Removes the property of default provider from a ReadThru provider.
        /// </summary>
        /// <param name="providerToUnset">Default provider that needs to be unset.</param>
        /// <param name="prov">Array of available providers.</param>
        public void RemoveDefaultReadThruProvider(string providerToUnset, ref Provider[] prov)
        {
            // A null name makes this a no-op, which also covers a null array. A non-null name
            // always comes from the same array, so prov is non-null here.
            if (providerToUnset != null)
            {
                foreach (Provider rProvider in prov)
                {
                    // Matching ignores case, so every provider whose name equals the target in any
                    // casing loses its default flag. This works on whichever provider array is
                    // passed, read-through or write-through.
                    if (rProvider.ProviderName.Equals(providerToUnset, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rProvider.IsDefaultProvider = false;
                    }
                }
            }
        }

        public Provider[] GetSourceProvider(Hashtable pParams)
        {
            // The array size equals the entry count, and its order follows Hashtable enumeration
            // rather than the order in which providers were added.
            Provider[] prov = new Provider[pParams.Count];
            IDictionaryEnumerator en = pParams.GetEnumerator();
            int i = 0;

            while (en.MoveNext())
            {
                prov[i] = new Provider();
                prov[i].ProviderName = (string)en.Key;
                // Each slot ends up holding the Provider stored as the entry's value, so the key
                // assignment just above does not survive.
                prov[i] = (Provider)en.Value;
                i++;
            }
            return prov;
        }

        public Hashtable ProviderToHashtable(Provider[] prov)
        {
            Hashtable pHash = new Hashtable();
            for (int i = 0; i < prov.Length; i++)
            {
                // Hashtable.Add throws on a duplicate name or a null name, so an existing
                // configuration with repeated provider names makes GetProvider fail.
                pHash.Add(prov[i].ProviderName, prov[i]);
            }
            return pHash;
        }

        // Function to parse the command arguments
        public void InitializeCommandLinePrameters(string[] args)
        {
            object objCurrent = this;
            // The parser fills this object's parameter properties from the raw arguments. The
            // object is boxed into a local so it can be passed by reference.
            CommandLineArgumentParser.CommandLineParser(ref objCurrent, args);
        }
        protected override void BeginProcessing()
        {
            try
            {
                // Registered before any work, so assembly loads that fail during extraction go
                // through AssemblyResolver.GetAssembly. Each invocation adds another handler.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);

                // Set before AddBackingSource runs, because validation and every step after it
                // write through OutputProvider.
                OutputProvider = new PowerShellOutputConsole(this);

                TOOLNAME = "Add-BackingSource";
                AddBackingSource();           
            }
            catch (Exception ex)
            {
                // Catches anything AddBackingSource lets escape, such as exceptions thrown from
                // the assembly resolver hookup.
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Handles the processing per records passed
        /// </summary>
        protected override void ProcessRecord()
        {
        }
    }
}
