/*
 * Removes one named custom dependency provider from a cache's configuration and writes the updated
 * configuration back through the NCache RPC service. BeginProcessing sets up the PowerShell output
 * and calls RemoveCustomDependency, which validates the parameters, connects to the given server
 * and port, and stops if the cache is running on any server it checks. The provider array is
 * turned into a Hashtable keyed by name, the requested name is removed, and the array is rebuilt;
 * if no provider is left, the section is replaced by a disabled one. The configuration version is
 * raised once, then the configuration is registered on every configured node for a clustered
 * cache, or on the connected server otherwise. One NCacheRPCService instance is pointed at each
 * server in turn and disposed at the end.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using ToolsUtil = Alachisoft.NCache.Automation.Util.ToolsUtil;
using Alachisoft.NCache.Common.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Cmdlet that removes one named custom dependency provider from a stopped cache's
    /// configuration and saves it on each configured node.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "CustomDependency")]
    public class RemoveCustomDependencyBase : RemoveCustomDependencyParameters, IConfiguration
    {
        #region /// Constructor And Feilds ///
        /// <summary>
        /// Shared connection factory for the whole run: its ServerName and Port are reassigned
        /// before each GetCacheServer call, and it is disposed in the finally of
        /// RemoveCustomDependency.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");
        #endregion

        /// <summary>
        /// Checks the cache name first, then the provider name, and returns false at the first one
        /// missing; the logo is printed only when both are present.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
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
        /// Reads the configuration from the contacted server, checks that the cache is stopped,
        /// edits the provider list in memory, then saves it node by node. Any exception before the
        /// save loop ends the run in the outer catch, and nothing is written.
        /// </summary>
        public void RemoveCustomDependency()
        {
            Provider[] provid = null;
            string failureInitiators = string.Empty;
            ICacheServer cacheServer;
            bool isSuccess = true;
            try
            {
                // Setting isSuccess to false here keeps the finally block from printing the
                // success message after a validation error.
                if (!ValidateParameters())
                {
                    isSuccess = false;
                    return;
                }
                if (Port == -1)
                {
                    // The default port depends on the transport: the TCP port when UseTcp is set,
                    // otherwise the HTTP port.
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }
                // A null or empty Server keeps the service's default host name.
                if (Server != null && Server != string.Empty)
                {
                    NCache.ServerName = Server;
                }
                if (Port != -1)
                {
                    NCache.Port = Port;
                }
                try
                {
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException tlsExp)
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

                
                // The configuration is read before the null check on cacheServer and before conf
                // itself is checked for null.
                Config.NewDom.CacheServerConfig conf = cacheServer.GetNewConfiguration(CacheName);
                if (cacheServer != null)
                {
                    // When the cache reports STOPPED on this server, every configured node is
                    // contacted so that a copy still running elsewhere aborts the removal before
                    // anything is changed.
                    if(cacheServer.IsClusteredCache(CacheName.ToLower()).cacheStatus == CacheStatusOnServer.STOPPED)
                    {
                        // After this loop, NCache.ServerName holds the last configured node's
                        // address, so later messages that print NCache.ServerName name that node.
                        foreach (Common.Net.Address address in conf.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = address.IpAddress.ToString();
                            cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                            // A running cache on any node throws to the outer catch, which sets
                            // isSuccess to false and reports the message.
                            if (cacheServer.IsRunning(CacheName))
                                throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                        }

                    }
                    else if (cacheServer.IsRunning(CacheName))
                    {
                        isSuccess = false;
                        throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                    }
                    ToolsUtil.VerifyClusterConfigurations(conf, CacheName);
                    if (conf == null)
                    {
                        isSuccess = false;
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    // Provider names are matched exactly as Hashtable keys; a missing provider, or
                    // no custom dependency section at all, aborts without saving.
                    if (conf.CacheSettings.CustomDependency != null)
                    {
                        provid = conf.CacheSettings.CustomDependency.Providers;
                        Hashtable prov = new Hashtable();
                        // A null Providers array is treated as empty, so an existing section with
                        // no providers reports "No provider configured" for any name.
                        prov = ProviderToHashtable(provid??Array.Empty<Provider>());
                        // Hashtable keys compare with their default equality, so the name must
                        // match a configured provider exactly, including case.
                        if (prov.Contains(ProviderName))
                        {
                            prov.Remove(ProviderName);
                        }
                        else
                        {
                            throw new Exception("No provider configured with name :" + ProviderName + " .");
                        }
                        // Removing the last provider replaces the section with a new, disabled one
                        // instead of leaving an empty provider list.
                        if (prov.Count == 0)
                        {
                            // Removing the only provider, for example "P1" from a list holding
                            // just "P1", leaves a fresh section with Enabled set to false.
                            conf.CacheSettings.CustomDependency = new Config.Dom.CustomDependencyProvider();
                            conf.CacheSettings.CustomDependency.Enabled = false;
                        }
                        else
                        {
                            // The rebuilt array follows the Hashtable's enumeration order, so the
                            // remaining providers may come back in a different order than they
                            // were configured.
                            conf.CacheSettings.CustomDependency.Providers = GetSourceProvider(prov);
                        }
                    }
                    else
                    {
                        // A configuration with no custom dependency section is reported the same
                        // way as an unknown provider name.
                        isSuccess = false;
                        throw new Exception("No provider configured with name :" + ProviderName + " .");
                    }
                    byte[] user = null;
                    byte[] password = null;
                    // Credentials are encrypted only when both are non-empty; otherwise
                    // RegisterCache receives nulls.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        user = Common.EncryptionUtil.Encrypt(UserId);
                        password = Common.EncryptionUtil.Encrypt(Password);
                    }

                    // The version is raised once, so all nodes receive the same configuration
                    // version.
                    conf.ConfigVersion = conf.ConfigVersion + 1;

                    // Only the exact string "clustered-cache" takes the per-node path; any other
                    // cache type is saved through the single current connection.
                    if (conf.CacheSettings.CacheType == "clustered-cache")
                    {
                        // Each node is written independently; one node's failure is logged and the
                        // remaining nodes are still updated.
                        foreach (var node in conf.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            // The server name is set before the try, so both the progress message
                            // and the error message name the node being written.
                            NCache.ServerName = node.IpAddress.ToString();
                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                
                                if (cacheServer.IsRunning(CacheName))
                                {
                                    // This exception is caught by the inner catch below, so that
                                    // node is reported as failed and the loop continues with the
                                    // next node.
                                    isSuccess = false;
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }
                                    
                                OutputProvider.WriteLine("Removing custom dependency from server '{0}'.", NCache.ServerName);

                                cacheServer.RegisterCache(CacheName, conf, "", true, user, password, false, null, "", null);
                            }
                            catch (Exception Ex)
                            {
                                isSuccess = false;
                                OutputProvider.WriteErrorLine("Failed to remove custom dependency from server '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", Ex.Message);
                                // Failed node addresses are collected in failureInitiators.
                                failureInitiators = failureInitiators + "/n" + node.IpAddress.ToString();
                                
                            }
                            finally
                            {
                                // The connection is disposed after each node attempt, whether it
                                // succeeded or failed.
                                cacheServer.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // Here cacheServer is the connection from the first contact, or from
                            // the last node checked when the cache was reported STOPPED.
                            OutputProvider.WriteLine("Removing custom dependency from server '{0}'.", NCache.ServerName);

                            // For a local cache this call passes true in the seventh argument,
                            // where the clustered path and the other cmdlets pass false.
                            cacheServer.RegisterCache(CacheName, conf, "", true, user, password, true, null ,"", null);
                        }
                        catch (Exception Ex)
                        {
                            isSuccess = false;
                            OutputProvider.WriteErrorLine("Failed to Remove Custom Dependency on server '{0}'. ", NCache.ServerName);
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
                isSuccess = false;
                // Only the exception message is shown, not its stack.
                OutputProvider.WriteErrorLine("Error : {0}", e.Message);
            }
            finally
            {
                // Success is reported only if no step set isSuccess to false and the run is not a
                // usage request; the service is disposed after the message.
                if (isSuccess && !IsUsage)
                {
                    OutputProvider.WriteLine("Custom dependency successfully removed.");
                }
                NCache.Dispose();
            }
        }


        /// <summary>
        /// Separates name and value of the parameter.
        /// </summary>
        /// <param name="param">Parameter in the form of name=value</param>
        /// <returns>HashTable containg parameter name and value</returns>
        private Hashtable GetParams(string param)
        {
            Hashtable parameters = new Hashtable();
            // Entries are separated by '$' and each one is split at its first '=' only, so
            // "a=1$b=x=y" gives a→"1" and b→"x=y". An entry without '=' throws
            // IndexOutOfRangeException at element[1], and a repeated name throws from
            // Hashtable.Add.
            string[] splitparam = param.Split(
                new char[] { '$' });
            foreach (string str in splitparam)
            {
                string[] element = str.Split(new char[] { '=' }, 2);
                parameters.Add(element[0], element[1]);
            }

            return parameters;
        }
        // gets the Parameters in the form of the 
        // configuration dom for the Providers
        private Parameter[] GetProviderParams(Hashtable pParams)
        {
            // One Parameter is made per table entry, with the key as Name and the value cast to
            // string as ParamValue; a value that is not a string fails the cast.
            Parameter[] param = new Parameter[pParams.Count];
            IDictionaryEnumerator enu = pParams.GetEnumerator();
            int i = 0;
            while (enu.MoveNext())
            {
                param[i] = new Parameter();
                param[i].Name = (string)enu.Key;
                param[i].ParamValue = (string)enu.Value;
                i++;
            }

            return param;
        }
        /// <summary>
        /// Rebuilds the provider array from the table values; the name set on the new Provider is
        /// replaced by the stored object.
        /// </summary>
        private Provider[] GetSourceProvider(Hashtable pParams)
        {
            // The array is sized to the table count, so each slot is filled exactly once by the
            // enumerator.
            Provider[] source = new Provider[pParams.Count];
            IDictionaryEnumerator enu = pParams.GetEnumerator();
            int i = 0;
            while (enu.MoveNext())
            {
                source[i] = new Provider();
                source[i].ProviderName = (string)enu.Key;
                source[i] = (Provider)enu.Value;
                i++;
            }
            return source;
        }

        // returns Hash of Providers
        private Hashtable ProviderToHashtable(Provider[] prov)
        {
            Hashtable provs = new Hashtable();
            for (int i = 0; i < prov.Length; i++)
            {
                // Hashtable.Add throws on a duplicate provider name and on a null name, so a
                // configuration with either fails here before any removal.
                provs.Add(prov[i].ProviderName, prov[i]);
            }
            return provs;
        }

        #region /// IConfiguration Members ///

        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser receives this instance as an object by reference and sets its parameter
            // properties from args.
            object instance = this;
            CommandLineArgumentParser.CommandLineParser(ref instance, args);
        }

        #endregion

        /// <summary>
        /// All work happens here, so the cmdlet acts once per invocation, whatever pipeline input
        /// it gets.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // Assembly resolution is hooked before RemoveCustomDependency runs, so product
                // assemblies it loads can be found through AssemblyResolver.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Automation.Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                // TOOLNAME is set before the run so that ValidateParameters prints this name with
                // the logo.
                TOOLNAME = "Remove-CustomDependency";
                RemoveCustomDependency();
            }
            catch (Exception ex)
            {
                // Exceptions that get past RemoveCustomDependency are written as error output
                // instead of being rethrown to PowerShell.
                OutputProvider.WriteErrorLine(ex);
            }
            
        }
        /// <summary>
        /// Kept empty because BeginProcessing already did the work; running it per pipeline record
        /// would repeat the removal.
        /// </summary>
        protected override void ProcessRecord()
        {

        }
    }
}
