/*
 * Implements a PowerShell cmdlet that deletes named reference data types from a cache's full-data
 * client cache configuration and registers the edited configuration again. BeginProcessing does
 * all the work by calling RemoveRefDataset, which validates parameters, contacts the NCache
 * service, and checks that the cache is registered, stopped, on a supported store and has an
 * enabled full-data client cache. GetDataset builds a Hashtable keyed by TypeName through
 * DatasetToHashtable and removes each requested name; GetDatasets turns what is left back into an
 * array. The configuration, with its version raised by one, is then registered on every configured
 * node of a clustered cache, or on the contacted server otherwise.
 */
using System.Management.Automation;
using System;
using System.Collections;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using System.Collections.Generic;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using ToolsUtil = Alachisoft.NCache.Automation.Util.ToolsUtil;
using Alachisoft.NCache.Automation.ToolsParametersBase;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Exposed to PowerShell as Remove-ClientCacheRefDataType; the parameters such as CacheName,
    /// DataTypes, Server and Port come from the inherited parameters class.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "ClientCacheRefDataType")]
    public class RemoveClientCacheRefDataTypeBase : RemoveClientCacheRefDataTypeParameters, IConfiguration
    {
        #region/////////////////// Constructor And Fields ///////////////////
        /// <summary>
        /// One RPC service object is shared by every connection in RemoveRefDataset; its ServerName
        /// and Port are changed in place, so each GetCacheServer call reaches whichever server was
        /// set last.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");
        /// <summary>
        /// Reassigned for each server contacted; each per-node connection is disposed in a finally
        /// block after use.
        /// </summary>
        private ICacheServer cacheServer;
        /// <summary>
        /// Replaced with the cmdlet name in BeginProcessing before ValidateParameters prints it
        /// with the logo.
        /// </summary>
        private string TOOLNAME = "RemoveClientCacheRefDataType Tool";
        private List<StoreType> supportedStoreTypes = new List<StoreType>{StoreType.InProc};
        #endregion

        /// <summary>
        /// Validate the parameters 
        /// </summary>
        public bool ValidateParameters()
        {
            // Stops at the first missing value, so at most one error line is written, and the logo
            // is printed only when both values are present.
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(DataTypes))
            {
                OutputProvider.WriteErrorLine("Error: Data Type name not specified.");
                return false;
            }
                
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// To Update the cache.
        /// To remove the Ref Data set.
        /// </summary>
        public void RemoveRefDataset()
        {
            RefDataset[] dtypes = null;
            string failureInitiators = string.Empty;
            string hosted = string.Empty;
            bool isSuccess = true;
            try
            {
                if (!ValidateParameters())
                    return;

                // A Port of -1 means none was given, so the default NCache TCP port is used; any
                // other value replaces it. Server replaces the host only when it is non-empty.
                if (Port == -1)
                {
                    NCache.Port = CacheConfigManager.NCacheTcpPort;
                }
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
                    // Waits up to 30 seconds; if the service can't be reached the method reports
                    // it and returns before any configuration is read.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    isSuccess = false;
                    return;
                }
                if (cacheServer != null)
                {
                    Config.NewDom.CacheServerConfig conf = cacheServer.GetNewConfiguration(CacheName);
                    ToolsUtil.VerifyClusterConfigurations(conf, CacheName);
                    hosted = cacheServer.GetClusterIP();

                    // Each failed check throws into the outer catch, which reports the message;
                    // hosted is already set here, so the report names the cluster IP.
                    if (cacheServer.IsRunning(CacheName))
                        throw new Exception(CacheName + " is running on " + hosted + "\nStop the Cache first and try again.");
                    if (conf == null)
                        throw new Exception("Specified Cache is not registered on the given server.");
                    if (!ToolsUtil.isSupportedStoreType(conf.Store))
                        throw new Exception(conf.Store+" does not support Client Cache.");
                    // The type check ignores case, so "Full-Data" passes as well as "full-data".
                    if (conf.CacheSettings.ClientCache == null || !conf.CacheSettings.ClientCache.Enabled || 
                        !"full-data".Equals(conf.CacheSettings.ClientCache.Type, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("This cmdlet only works with Caches that have Client Cache (Full-Data) configured.");
                    
                    //Get the default server and contact cache
                    NCache.ServerName = Server;
                    // Reconnects with Server as given; the non-clustered branch below registers
                    // through this connection.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                    if (conf.CacheSettings.ClientCache.RefDatasets != null && conf.CacheSettings.ClientCache.RefDatasets.RefDataset != null)
                    {
                        dtypes = conf.CacheSettings.ClientCache.RefDatasets.RefDataset;
                    }
                    else
                    {
                        throw new Exception("No Reference Data Types added.");
                    }

                    // Example: with configured types A, B and C and DataTypes "A$B", the table
                    // keeps only C and the new array has length 1; "A$D" throws because D is not
                    // configured.
                    Hashtable refDatatable = GetDataset(dtypes);
                    conf.CacheSettings.ClientCache.RefDatasets.RefDataset = GetDatasets(refDatatable);

                    // Removing every configured type leaves an empty array, which is refused
                    // rather than saved.
                    if (conf.CacheSettings.ClientCache.RefDatasets.RefDataset.Length == 0)
                    {
                        throw new Exception("There must be at least one Reference Data Type added.");
                    }

                    byte[] user = null;
                    byte[] password = null;
                    // Credentials are encrypted and passed only when both UserId and Password are
                    // non-empty; otherwise null is passed for both.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        user = Common.EncryptionUtil.Encrypt(UserId);
                        password = Common.EncryptionUtil.Encrypt(Password);
                    }

                    // The version is raised once before the loop, so every node receives the same
                    // configuration object with the same version.
                    conf.ConfigVersion = conf.ConfigVersion + 1;

                    if (conf.CacheSettings.CacheType == "clustered-cache")
                    {
                        // Each node is contacted directly by its IP; a node where the cache is
                        // running throws into the per-node catch instead of being updated.
                        foreach (var node in conf.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = node.IpAddress.ToString();
                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                if (cacheServer.IsRunning(CacheName))
                                    throw new Exception(CacheName + " is running on " + hosted + "\nStop the Cache first and try again.");

                                OutputProvider.WriteLine("Removing Reference Data Types on node '{0}' from Cache '{1}'.",  node.IpAddress, CacheName);
                                cacheServer.RegisterCache(CacheName, conf, "", true, user, password, false, null,"", null);
                            }
                            catch (Exception Ex)
                            {
                                // A failure on one node is reported and recorded, then the loop
                                // goes on to the next node, so some nodes may be updated while
                                // others are not.
                                OutputProvider.WriteErrorLine("Failed to Remove Reference Data Types on '{0}'."
                                                    , hosted);
                                
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", Ex.Message);
                                failureInitiators = failureInitiators + "/n" + node.IpAddress.ToString();
                                isSuccess = false;
                            }
                            finally
                            {
                                // Releases this node's connection whether or not registration
                                // succeeded, before the next node is contacted.
                                cacheServer.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            OutputProvider.WriteLine("Removing Reference Data Types on node '{0}' from Cache '{1}'.", hosted, CacheName);
                            // Registers the edited configuration through the connection made with
                            // Server.
                            cacheServer.RegisterCache(CacheName, conf, "", true, user, password, false, null ,"", null);
                        }
                        catch (Exception Ex)
                        {
                            OutputProvider.WriteErrorLine("Failed to Remove Reference Data Types on '{0}'."
                                                , hosted);
                            

                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", Ex.Message);
                            isSuccess = false;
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
                // Catches the exceptions thrown by the checks above and by GetDataset; hosted is
                // still empty if the failure came before GetClusterIP.
                OutputProvider.WriteErrorLine("Failed to remove  Ref Datasets on node '{0}' \nError: {1} ", hosted, e.Message);
            }
            finally
            {
                NCache.Dispose();
                // The closing message is written unless isSuccess was cleared or IsUsage is set;
                // the shared RPC service is disposed in every case.
                if (isSuccess && !IsUsage)
                {
                        OutputProvider.WriteLine("Reference Data Types successfully removed.\nTo apply changes made to Reference Data Types in the client cache, all client caches must be restarted.");
                }
            }
        }

        /// <summary>
        /// gets hashtable object contain dataset and its priority
        /// </summary>
        /// <param name="ds">list to stored specified databset to remove</param>
        /// <returns>hashtable containg dataset and its priority</returns>
        public Hashtable GetDataset(RefDataset[] ds)
        {
            Hashtable refDataTable = new Hashtable();
            if ((ds != null))
            {
                refDataTable = DatasetToHashtable(ds);
            }

            // Names are separated by '$'; an empty segment such as the one after "A$" is looked up
            // like any other name.
            string[] values = DataTypes.Split(
                new char[] { '$' });
            foreach (string val in values)
            {
                // Each name must match a remaining TypeName exactly; a name given twice, as in
                // "A$A", fails the second time because it was already removed.
                if (refDataTable.Contains(val))
                {
                    refDataTable.Remove(val);
                }
                else
                {
                    throw new Exception("No Reference Data Type found named '" + val + "'.");
                }
            }
            return refDataTable;

        }
        public RefDataset[] GetDatasets(Hashtable hash)
        {
            // The array is sized from the table's count; its order follows Hashtable enumeration,
            // which need not match the original order.
            RefDataset[] newDataset = new RefDataset[hash.Count];
            IDictionaryEnumerator enu = hash.GetEnumerator();
            
            int i = 0;
            while (enu.MoveNext())
            {
                
                newDataset[i] = new RefDataset();    
                newDataset[i].TypeName = (string)enu.Key;
                // The slot ends up holding the RefDataset object stored as the table value, so its
                // full settings are kept.
                newDataset[i] = (RefDataset)enu.Value;
                i++;
            }
            return newDataset;
        }
        /// <summary>
        /// Makes hashtable object out of dataset
        /// </summary>
        /// <param name="ds">list to stored specified databset to remove</param>
        /// <returns>hashtable containg dataset and its priority</returns>
        public Hashtable DatasetToHashtable(RefDataset[] ds)
        {
            Hashtable hash = new Hashtable();
            for (int i = 0; i < ds.Length; i++)
            {
                // Hashtable.Add throws ArgumentException if two configured datasets share a
                // TypeName.
                hash.Add(ds[i].TypeName, ds[i]);
            }
            return hash;
        }

        #region /// IConfiguration Members ///

        public void InitializeCommandLinePrameters(string[] args)
        {
            object instance = this;
            // The parser receives the instance by ref and fills this object's parameter properties
            // from args.
            CommandLineArgumentParser.CommandLineParser(ref instance, args);
        }

        #endregion

        protected override void BeginProcessing()
        {
            try
            {
                // Adds the NCache assembly resolver to the current AppDomain before any work runs,
                // so assemblies that fail to load can be located through it.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Automation.Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Remove-ClientCacheRefDataType Cmdlet";
                RemoveRefDataset();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
            
        }

        /// <summary>
        /// Left empty because the whole removal runs once in BeginProcessing.
        /// </summary>
        protected override void ProcessRecord()
        {
        }
    }
}
