/*
 * Uploads assembly files to a cache's server or servers. DeployProvider validates the cache name
 * and assembly path, connects, refuses a running cache and loads the cache configuration. It then
 * collects the files: a single file when the path has an extension, or every file with an
 * extension in the directory otherwise. Each file is read into memory whole. For a clustered
 * cache, each file is copied to every configured node of the deployment, reusing the same RPC
 * service object. For any other cache type, it is copied to the connected server only. The first
 * failure ends the command, and the RPC service is disposed in finally.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management.Automation;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsLifecycle.Install, "NCacheModule")]
    public class DeployProviderBase : DeployProviderParameters, IConfiguration
    {
        private readonly NCacheRPCService NCache = new NCacheRPCService("");

        private ICacheServer cacheServer;
        /// <summary>
        /// Loaded once from the first server contacted. Its deployment node list drives the
        /// per-node copy loop for clustered caches.
        /// </summary>
        private CacheServerConfig serverConfig;

        ///<summary>
        /// Validates the parameters passed to the command.
        ///</summary>
        /// <returns>
        /// True on successful validation.
        /// False on unsuccessful validation.
        /// </returns>
        public bool ValidateParameters()
        {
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
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        ///<summary>
        /// Deploy customer specific provider by uploading .dll to a given configured cache.
        ///</summary>
        public void DeployProvider()
        {
            if (!ValidateParameters())
                return;

            List<FileInfo> files = new List<FileInfo>();
            string assemblyName = null;
            byte[] bytes;
            try
            {
                // A Port of -1 means no port was given, so the default for TCP or HTTP is used.
                if (Port == -1)
                {
                    this.NCache.Port = this.NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }
                if ((Server != null) || (Server != string.Empty))
                    this.NCache.ServerName = Server;
                if (Port != -1)
                    this.NCache.Port = Port;

                byte[] userId = null;
                byte[] password = null;

                // Credentials are encrypted only when both are non-empty and are used only to
                // fetch the configuration.
                if (UserId != string.Empty && Password != string.Empty)
                {
                    userId = EncryptionUtil.Encrypt(UserId);
                    password = EncryptionUtil.Encrypt(Password);
                }

                try
                {
                    cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch(TLSException ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                if (cacheServer != null)
                {

                    if (cacheServer.IsRunning(CacheName))
                    {
                        // A running cache stops the command before any file is read or copied.
                        throw new Exception(CacheName + " is Running on " + cacheServer.GetClusterIP() + "\nStop the cache first and try again.");
                    }

                    serverConfig = cacheServer.GetNewConfiguration(CacheName, userId, password);

                    ToolsUtil.VerifyClusterConfigurations(serverConfig, CacheName, null);

                    if (serverConfig == null)
                    {
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    //enumerating the files of the folder/directory
                    if (Path.HasExtension(AssemblyPath))
                    {
                        FileInfo file = new FileInfo(AssemblyPath);
                        files.Add(file);
                    }
                    else
                    {
                        DirectoryInfo providerDir = new DirectoryInfo(AssemblyPath);
                        try
                        {
                            // Every directory entry is listed, but only files with an extension
                            // are kept. A file named "README" would therefore be skipped.
                            FileInfo[] allFile = providerDir.GetFiles("*");
                            foreach (FileInfo file in allFile)
                            {
                                if (System.IO.Path.HasExtension(file.FullName))
                                {
                                    files.Add(file);
                                }
                            }

                            if (files.Count == 0)
                            {
                                OutputProvider.WriteErrorLine("No provider was found to be deployed");
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            OutputProvider.WriteErrorLine("Directory {0}  \n could not be accessed.", providerDir.FullName);
                            return;
                        }
                    }
                    // Files are processed one at a time. Files handled before a failure have
                    // already been copied and stay on the servers.
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            //loading file into bytearray
                            FileStream fSream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
                            bytes = new byte[fSream.Length];
                            fSream.Read(bytes, 0, bytes.Length);
                            fSream.Flush();
                            fSream.Close();

                            //parsing assemblies name from file's path
                            assemblyName = Path.GetFileName(file.FullName);
                            //passing assembly to coorelated method for specific cache topology
                            if (serverConfig.CacheSettings.CacheType == "clustered-cache")
                            {
                                foreach (Address source in serverConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                                {
                                    // Each node is reached by reconnecting the shared RPC service
                                    // to that node's IP. This replaces cacheServer, so after the
                                    // loop it refers to the last node.
                                    this.NCache.ServerName = source.IpAddress.ToString();
                                    try
                                    {
                                        cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                        // The clustered path passes "BackingSource" as an extra
                                        // argument, while the non-clustered path calls the
                                        // overload without it.
                                        cacheServer.CopyAssemblies(CacheName, assemblyName, bytes, "BackingSource");
                                    }
                                    catch (Exception ex)
                                    {
                                        OutputProvider.WriteErrorLine("Failed to Deploy Assembly on server '{0}'. ", this.NCache.ServerName);
                                        OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                                        // A failure on any node ends the whole command. Nodes that
                                        // were already updated keep the copied file.
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                cacheServer.CopyAssemblies(CacheName, assemblyName, bytes);
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = string.Format("Could not deploy assembly " + assemblyName + ". {0}", ex.Message);
                            OutputProvider.WriteErrorLine("Error : {0}", message);
                            return;
                        }
                    }
                }
                OutputProvider.WriteLine("Provider successfully deployed for cache '{0}'.", CacheName);
                return;
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error : {0}", exc.Message);
                return;
            }
            finally
            {
                // Runs on every return path inside the try, including validation-free early exits
                // after connecting.
                this.NCache.Dispose();
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object baseObject = this;
            CommandLineArgumentParser.CommandLineParser(ref baseObject, args);
        }

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Install-NCacheModule";
                DeployProvider();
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
