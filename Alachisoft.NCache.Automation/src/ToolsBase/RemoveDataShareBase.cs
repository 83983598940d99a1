/*
 * Implements the Remove-PortableType PowerShell cmdlet, which removes a cache's data-sharing
 * (portable type) settings. BeginProcessing does all the work through RemoveDataShare. That method
 * validates the cache name and connects to the NCache service on the chosen server. It refuses a
 * running cache, loads the cache's configuration, sets its DataSharing section to null and raises
 * ConfigVersion. It then registers that configuration again on every configured node of a
 * clustered cache, or on the single contacted server otherwise. The shared NCache RPC field has
 * its ServerName and Port changed as nodes are visited, and it is disposed once the work ends.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Remove, "PortableType")]
    public class RemoveDataShareBase : RemoveDataShareParameters, IConfiguration
    {
        /// <summary>
        /// Fails only on a missing cache name. The logo is printed only after that check passes.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Splits a "$"-separated list of key=value pairs into a table; "a=1$b=2" gives a→1 and
        /// b→2. Only the first '=' splits, so "k=x=y" maps k to "x=y".
        /// </summary>
        private Hashtable GetParams(string param)
        {
            Hashtable paramsTable = new Hashtable();
            string[] paraArray = param.Split(new char[] { '$' });

            foreach (string parameter in paraArray)
            {
                string[] keyValue = parameter.Split(new char[] { '=' }, 2);
                // A part with no '=' has no second element and throws IndexOutOfRangeException. A
                // repeated key makes Hashtable.Add throw ArgumentException.
                paramsTable.Add(keyValue[0], keyValue[1]);
            }

            return paramsTable;
        }

        /// <summary>
        /// Copies each table entry into a Parameter with the same name and value. The array follows
        /// Hashtable enumeration order, which is not the insertion order.
        /// </summary>
        private Config.Dom.Parameter[] GetProviderParams(Hashtable pParams)
        {
            Config.Dom.Parameter[] Params = new Config.Dom.Parameter[pParams.Count];
            IDictionaryEnumerator ide = pParams.GetEnumerator();

            int i = 0;
            while (ide.MoveNext())
            {
                Params[i] = new Config.Dom.Parameter();
                Params[i].Name = (string) ide.Key;
                Params[i].ParamValue = (string) ide.Value;
                i++;
            }

            return Params;
        }

        public void RemoveDataShare()
        {
            Config.Dom.Parameter[] parameters = new Config.Dom.Parameter[20];
            string failedServers = string.Empty;
            bool isSuccess = true;
            try
            {
                if (!ValidateParameters())
                    return;

                // A Port of -1 means no port was given, so the service's TCP or HTTP default is
                // chosen from UseTcp.
                if (Port == -1)
                {
                    NCache.Port = NCache.UseTcp ?
                        Alachisoft.NCache.Management.CacheConfigManager.NCacheTcpPort
                        : Alachisoft.NCache.Management.CacheConfigManager.HttpPort;

                }
                // An explicit server and port override the service defaults. Both must be set
                // before GetCacheServer, which connects to them.
                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;

                if (Port != -1)
                    NCache.Port = Port;

                ICacheServer server = null;
                try
                {
                    // Connects with a 30-second timeout. Returning from either catch still runs
                    // the outer finally, which skips the success message and disposes the service.
                    server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30),true);
                }
                catch (Alachisoft.NCache.Common.Exceptions.TLSException e)
                {
                    OutputProvider.WriteErrorLine("Error: " + e.ToString());
                    isSuccess = false;
                    return;

                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    isSuccess = false;
                    return;
                }

                if (server != null)
                {

                    // A running cache aborts the whole command through the outer catch. The
                    // configuration can only be changed while the cache is stopped.
                    if (server.IsRunning(CacheName))
                    {
                        throw new Exception(CacheName + " is Running on " + server.GetClusterIP()  +"\nStop the cache first and try again.");
                    }

                    CacheServerConfig config = server.GetNewConfiguration(CacheName);
                    ToolsUtil.VerifyClusterConfigurations(config, CacheName, null);

                    if (config == null)
                        throw new Exception("Specified cache is not registered on the given server.");

                    if (config.CacheSettings.DataSharing != null)
                    {
                        // Only a DataSharing section that has registered types is cleared. A
                        // section without types makes the method return unchanged, and since
                        // isSuccess is still true the finally block prints the success message.
                        if (config.CacheSettings.DataSharing.Types != null)
                        {
                            config.CacheSettings.DataSharing = null;
                        }
                        else
                            return;
                    }
                    else
                        throw new Exception("No Classes for data sharing were registered.");

                    byte[] encUserId = null;
                    byte[] encPass = null;

                    // Credentials are encrypted only when both are non-empty. Otherwise null is
                    // passed to RegisterCache.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        encUserId = EncryptionUtil.Encrypt(UserId);
                        encPass = EncryptionUtil.Encrypt(Password);
                    }

                    // Incremented once before the loop. Every node is then sent the same config
                    // object with the same version.
                    config.ConfigVersion++;
                    if (config.CacheSettings.CacheType == "clustered-cache")
                    {
                        // Visits every node listed in the cache's deployment, reconnecting by
                        // changing the shared service's ServerName.
                        foreach (Address srv in config.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = srv.IpAddress.ToString();
                            try
                            {
                                server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30),true);
                                // A node found running is handled by the inner catch. It is logged
                                // as a failed server, and the loop goes on to the next node
                                // instead of aborting.
                                if (server.IsRunning(CacheName))
                                {
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }

                                OutputProvider.WriteLine("Removing data sharing classes on server '{0}:{1}'. ", NCache.ServerName,NCache.Port);

                                // Sends the configuration, now without data sharing, to this node.
                                // A failure is recorded and the loop moves on to the next node.
                                server.RegisterCache(CacheName, config, "", true, encUserId, encPass, false, null, "");
                            }
                            catch (Exception ex)
                            {
                                OutputProvider.WriteErrorLine("Failed to remove data sharing classes on server '{0}:{1}'. ", NCache.ServerName, NCache.Port);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                                // Lists each failed node's IP. Any single failure clears
                                // isSuccess, so the final success message is not printed.
                                failedServers += "/n" + srv.IpAddress.ToString();
                                isSuccess = false;
                            }
                            finally
                            {
                                server?.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {

                            // A non-clustered cache is updated only on the server contacted at the
                            // start.
                            OutputProvider.WriteLine("Removing data sharing classes on server '{0}:{1}'. ", server.GetClusterIP(), NCache.Port);
                            server.RegisterCache(CacheName, config, "", true, encUserId, encPass, false, null, "");


                        }
                        catch (Exception ex)
                        {
                            OutputProvider.WriteErrorLine("Failed to remove data sharing classes on server '{0}:{1}'. ", server.GetClusterIP(), NCache.Port);
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            isSuccess = false;
                        }
                        finally
                        {
                            server?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error : {0}", ex.Message);
                isSuccess = false;
            }
            finally
            {
                // The success message is printed only when no step failed and the cmdlet is not
                // running in usage mode.
                if (isSuccess)
                {
                    if (!IsUsage)
                    {
                        OutputProvider.WriteLine("Data sharing classes removed from configuration.");

                    }
                }
                // Disposes the shared RPC service on every path, including early returns.
                NCache.Dispose();
            }
        }

        /// <summary>
        /// The parser gets this object by reference and fills its parameter properties from the raw
        /// argument array.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object mainClass = this;
            CommandLineArgumentParser.CommandLineParser(ref mainClass, args);
        }
        
        /// <summary>
        /// One service instance is used for the first connection and for every per-node connection.
        /// Its ServerName and Port change as nodes are visited.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");

        /// <summary>
        /// The output console must be created before RemoveDataShare runs, because every message
        /// goes through it.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Remove-PortableType";
                RemoveDataShare();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Does nothing, so the cmdlet does no per-record pipeline work.
        /// </summary>
        protected override void ProcessRecord()
        {
            //Ignore
        }
    }
}
