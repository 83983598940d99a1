/*
 * Implements a PowerShell cmdlet that adds reference data types to the full-data client cache
 * settings of a stopped cache. BeginProcessing wires up assembly resolution and PowerShell output,
 * then calls AddRefDataset. AddRefDataset validates the parameters and connects to the cache
 * service. It requires the cache to be stopped, registered, of a supported store and configured
 * with an enabled full-data client cache. It then merges the new type names with those already
 * configured and re-registers the changed configuration on every configured node, or on the
 * contacted server for a non-clustered cache. Each new name is checked against the file at
 * AssemblyPath through GetDataset, CheckDotnetClass and CheckJsonClass, and any failure clears
 * isSuccessful so the closing success message is suppressed.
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
using System.Management.Automation;
using Newtonsoft.Json;
using System.Collections.Generic;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Summary description for AddClientCacheRefDataTypeBase.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "ClientCacheRefDataType")]
    public class AddClientCacheRefDataTypeBase : AddClientCacheRefDataTypeParameters, IConfiguration
    {
        /// <summary>
        /// The name of Tool
        /// </summary>
        private string TOOLNAME = "AddClientCacheRefDataType Tool";
        /// <summary>
        /// RPC client whose ServerName and Port are set from the parameters before GetCacheServer
        /// is called; the clustered loop reassigns ServerName for each node, and AddRefDataset
        /// disposes it in its finally block.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService(string.Empty);
        /// <summary>
        /// Current server connection; the clustered loop replaces it with one connection per node,
        /// and each is disposed right after its registration attempt.
        /// </summary>
        private Management.ICacheServer cacheServer = null;

        List<Alachisoft.NCache.Common.Enum.StoreType> supportedStoreTypes = new List<Alachisoft.NCache.Common.Enum.StoreType> { Alachisoft.NCache.Common.Enum.StoreType.LocalCache };

        /// <summary>
        /// Validates that all the resources are specified.
        /// </summary>
        /// <returns></returns>
        public bool ValidateParameters()
        {
            // Checks run in order and the first missing value ends validation with a single error;
            // the logo is printed only after all three pass.
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("\nError: Cache name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(DataTypes))
            {
                OutputProvider.WriteErrorLine("\nError: Data Type name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(AssemblyPath))
            {
                OutputProvider.WriteErrorLine("\nError: Assembly path not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        public void AddRefDataset()
        {
            RefDataset[] refDataSet = null;
            string exception = string.Empty;

            string ip = string.Empty;
            bool isSuccessful = true;

            try
            {
                if (!ValidateParameters())
                {
                    return;
                }
                // A Port of -1 means no port was given, so the default TCP port is used; any other
                // value overrides it. A null or empty Server keeps the client's constructed server
                // name.
                if (Port == -1)
                {
                    NCache.Port = CacheConfigManager.NCacheTcpPort;
                }
                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;

                if (Port != -1)
                {
                    NCache.Port = Port;
                }


                try
                {
                    // Connection waits up to 30 seconds; any failure is reported with a generic
                    // message and the method returns, with the outer finally still disposing
                    // NCache.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    isSuccessful = false;
                    return;
                }
                if (cacheServer != null)
                {
                    // The configuration is read here for verification and read again below; the
                    // second copy, dom, is the one that is changed and registered.
                    ToolsUtil.VerifyClusterConfigurations(cacheServer.GetNewConfiguration(CacheName), CacheName, null);
                    ip = cacheServer.GetClusterIP();

                    // Types can only be added while the cache is stopped; this exception reaches
                    // the outer catch, which prints the node IP and the message.
                    if (cacheServer.IsRunning(CacheName))
                        throw new Exception(CacheName + " is running on " + ip + "\nStop the Cache first and try again.");

                    var dom = cacheServer.GetNewConfiguration(CacheName);

                    if (dom == null) throw new Exception("Specified Cache is not registered on the given server.");

                    if (!ToolsUtil.isSupportedStoreType(dom.Store))
                        throw new Exception(dom.Store + " does not support Client Cache.");

                    var clientCache = dom.CacheSettings.ClientCache;

                    // Both checks raise the same message; the type comparison ignores case, so
                    // "Full-Data" passes as well as "full-data".
                    if (clientCache == null || !clientCache.Enabled || string.IsNullOrEmpty(clientCache.Name))
                        throw new Exception("This cmdlet only works with Caches that have Client Cache (Full-Data) configured.");
                    if (!"full-data".Equals(clientCache.Type, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("This cmdlet only works with Caches that have Client Cache (Full-Data) configured.");

                    // Guarantees the container exists. When it holds no list yet, it is enabled
                    // and given refDataSet, which is still null here, so GetDataset starts from an
                    // empty table.
                    if (clientCache.RefDatasets == null) clientCache.RefDatasets = new RefDatasets();
                    if (clientCache.RefDatasets.RefDataset == null)
                    {
                        clientCache.RefDatasets.Enabled = true;
                        clientCache.RefDatasets.RefDataset = refDataSet;
                    }
                    refDataSet = clientCache.RefDatasets.RefDataset;
                    // Example: existing types [A] with DataTypes "B$C" give a table {A, B, C} and
                    // a three-element array; element order follows Hashtable enumeration, not
                    // input order.
                    clientCache.RefDatasets.RefDataset = GetDatasets(GetDataset(refDataSet));

                    byte[] UId = null;
                    byte[] PWD = null;

                    // Credentials are encrypted only when both are non-empty; otherwise null is
                    // passed to RegisterCache.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        UId = Common.EncryptionUtil.Encrypt(UserId);
                        PWD = Common.EncryptionUtil.Encrypt(Password);
                    }

                    // The version is raised once, before any registration, so every node receives
                    // the same configuration version.
                    dom.ConfigVersion += 1;
                    // For a cluster, the configuration is registered on each configured node in
                    // turn. A failure on one node is logged and the loop moves on, so nodes
                    // registered earlier keep the change.
                    if (dom.CacheSettings.CacheType == "clustered-cache")
                    {
                        foreach (Address serverAddress in dom.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = serverAddress.IpAddress.ToString();

                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                // Repeats the running check on this node, since the earlier check
                                // covered only the contacted server; a throw here is caught by the
                                // per-node catch.
                                if (cacheServer.IsRunning(CacheName))
                                    throw new Exception(CacheName + " is running on " + ip + "\nStop the Cache first and try again.");


                                OutputProvider.WriteLine("Adding Reference Data Types on node '{0}' to Cache '{1}'.", serverAddress.IpAddress, CacheName);
                                cacheServer.RegisterCache(CacheName, dom, "", true, UId, PWD, false, null, "", null);
                            }
                            catch (Exception e)
                            {
                                OutputProvider.WriteErrorLine("Failed to Add Reference Data Types on '{0}'.", ip);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                                exception = exception + "/n" + serverAddress.IpAddress.ToString();
                                isSuccessful = false;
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
                            OutputProvider.WriteLine("Adding Reference Data Types on node '{0}' to Cache '{1}'.", ip, CacheName);
                            // Non-clustered caches are registered through the connection that was
                            // already opened.
                            cacheServer.RegisterCache(CacheName, dom, "", true, UId, PWD, false, null, "", null);
                        }
                        catch (Exception e)
                        {
                            OutputProvider.WriteErrorLine("Failed to Add Reference Data Types on '{0}'.", ip);
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                            isSuccessful = false;
                        }
                        finally
                        {
                            cacheServer.Dispose();
                        }
                    }
                }
                // Returning from inside try still runs the finally block below.
                return;
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Failed to Add Reference Data Types on node '{0}'.", ip);
                OutputProvider.WriteErrorLine("Error : {0}", e.Message);
                isSuccessful = false;
            }
            finally
            {
                // Success is reported only when no step cleared isSuccessful and IsUsage is false.
                NCache.Dispose();

                if (isSuccessful == true && IsUsage == false)
                {
                    OutputProvider.WriteLine("Reference Data Types successfully added.\nTo apply changes made to Reference Data Types in the client cache, all client caches must be restarted.");
                }
            }
        }

        /// <summary>
        /// Loads the file at AssemblyPath once per type name checked. A load error is printed and
        /// rethrown, and the named type must be a class.
        /// </summary>
        public void CheckDotnetClass(string dataset)
        {
            AssemblyDef asmDef;
            try
            {
                asmDef = AssemblyDef.LoadFrom(AssemblyPath);
            }
            catch (Exception e)
            {
                string expMessage = string.Format("Could not load assembly \"" + AssemblyPath + "\". {0}", e.Message);
                OutputProvider.WriteErrorLine("Error : {0}", expMessage);
                throw e;
            }
            if (asmDef == null)
            {
                throw new Exception("Could not load specified assembly.");
            }

            if (!asmDef.GetType(dataset).IsClass)
            {
                throw new Exception("'" + dataset + "' not found in DLL file.");
            }
        }

        /// <summary>
        /// Reads the whole file, deserializes it into a JsonObject and requires the name to be
        /// among those returned by GetJsonTypes; every exception propagates to GetDataset's caller.
        /// </summary>
        public void CheckJsonClass(string dataset)
        {
            try
            {
                using (StreamReader sr = new StreamReader(File.OpenRead(AssemblyPath)))
                {
                    JsonObject jsonObject = JsonConvert.DeserializeObject<JsonObject>(sr.ReadToEnd());

                    if (!GetJsonTypes(jsonObject).Contains(dataset))
                    {
                        throw new Exception("'" + dataset + "' not found in Json file.");
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Splits DataTypes on '$' and keys entries by type name. A name already configured, or
        /// repeated within DataTypes (for example "A$A"), throws. The extension match is exact, so
        /// ".DLL" falls through to the unsupported-type error.
        /// </summary>
        public System.Collections.Hashtable GetDataset(RefDataset[] ds)
        {
            System.Collections.Hashtable datasets = new System.Collections.Hashtable();
            string[] dataset = DataTypes.Split('$');
            if (ds != null)
            {
                datasets = DatasetToHashtable(ds);
            }

            string extension = Path.GetExtension(AssemblyPath);

            foreach (string data in dataset)
            {
                RefDataset refdataset = new RefDataset();
                refdataset.TypeName = data;

                if (datasets.Contains(refdataset.TypeName))
                {
                    throw new Exception("'" + refdataset.TypeName + "' is already added as Reference Data Type.");
                }

                if (extension == ".dll")
                {
                    CheckDotnetClass(data);
                }
                else if (extension == ".json")
                {
                    CheckJsonClass(data);
                }
                else
                {
                    throw new Exception("Specified file type is not supported.");
                }

                // An entry is added only after its file check passes; any throw aborts the whole
                // batch before the configuration is registered anywhere.
                datasets[refdataset.TypeName] = refdataset;
            }

            return datasets;
        }

        /// <summary>
        /// Copies the table's RefDataset values into an array sized to its Count, in enumeration
        /// order.
        /// </summary>
        public RefDataset[] GetDatasets(System.Collections.Hashtable hash)
        {
            RefDataset[] datasets = new RefDataset[hash.Count];
            System.Collections.IDictionaryEnumerator dtlist = hash.GetEnumerator();
            int count = 0;

            while (dtlist.MoveNext())
            {
                datasets[count] = new RefDataset();
                datasets[count].TypeName = (string)dtlist.Key;
                datasets[count] = (RefDataset)dtlist.Value;
                count++;
            }
            return datasets;
        }

        /// <summary>
        /// Uses Add, so a duplicate TypeName already in the configuration throws ArgumentException
        /// and a null TypeName throws ArgumentNullException.
        /// </summary>
        public System.Collections.Hashtable DatasetToHashtable(RefDataset[] ds)
        {
            System.Collections.Hashtable dataset = new System.Collections.Hashtable();
            for (int i = 0; i < ds.Length; i++)
            {
                dataset.Add(ds[i].TypeName, ds[i]);
            }
            return dataset;
        }

        /// <summary>
        /// The parser takes the object by ref, so this instance is passed through an object local
        /// and its parameter properties are filled from args.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object param = this;
            Tools.Common.CommandLineArgumentParser.CommandLineParser(ref param, args);
        }

        #region [Overrides]

        /// <summary>
        /// The resolver is registered before any work so that referenced assemblies can be loaded.
        /// TOOLNAME is set before AddRefDataset so the logo printed during validation shows the
        /// cmdlet name.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);

                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-ClientCacheRefDataType Cmdlet";
                AddRefDataset();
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
