/*
 * Turns off encryption in a cache's configuration on each server listed in Server as a
 * comma-separated string. BeginProcessing calls Run, which first calls ValidateParameters. When
 * Server is empty, validation asks the service for its cluster IP and uses that as the server
 * list; it also resolves the port. Run turns each entry into a ServerNode via GetServers. For each
 * node, it loads the configuration, refuses a running cache, removes the encryption section, bumps
 * ConfigVersion and re-registers the configuration. Any exception stops the remaining servers and
 * prints one error.
 */
using System;
using System.Management.Automation;
using System.Collections;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;


namespace Alachisoft.NCache.Automation.ToolsBase
{
    // ReSharper disable once UnusedMember.Global
    [Cmdlet(VerbsLifecycle.Disable, "NCEncryption")]
    public class DisableEncryption : DisableEncryptionParam
    {
        private ICacheServer cacheServer;
        private readonly NCacheRPCService NCache = new NCacheRPCService("");
        String[] servers;
        /// <summary>
        /// The initial value is replaced by "Disable-NCEncryption Cmdlet" in BeginProcessing before
        /// validation prints the logo.
        /// </summary>
        private string TOOLNAME = "NCEncryption Tool";

        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(Server))
            {
                ICacheServer server = null;
                try
                {
                    // A temporary connection to the service at NCache's current server name
                    // supplies the cluster IP, and it is disposed in the finally block.
                    server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    Server = server.GetClusterIP();
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("\nError: Unable to get Server IP.");
                    return false;
                }
                finally
                {
                    server?.Dispose();
                }
            }
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            NCache.Port = Port;
            // A Port of -1 means no port was given, so the TCP or HTTP default replaces it.
            if (Port == -1)
            {
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Disables encryption.
        /// </summary>
        public void Run()
        {
            try
            {
                if (!ValidateParameters()) return;

                // Each comma-separated entry becomes one node. For example, "a,b" runs the loop
                // twice, reconnecting NCache to each name.
                foreach (ServerNode node in GetServers(Server))
                {
                    NCache.ServerName = node.IP;
                    cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                    if (cacheServer == null)
                    {
                        OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    }
                    if (cacheServer != null)
                    {
                        CacheServerConfig serverConfig = cacheServer.GetNewConfiguration(CacheName);
                        if (serverConfig == null)
                        {
                            throw new Exception("Specified Cache is not registered on the given server.");
                        }

                        // A cache running on any node throws here, ending the loop. Nodes
                        // processed earlier keep their updated configuration.
                        if (cacheServer.IsRunning(CacheName))
                        {
                            throw new Exception(CacheName + " is running on " + Server + "\nStop the Cache first and try again.");
                        }


                        // Only an enabled encryption section is removed. A disabled one is left in
                        // place.
                        if (serverConfig.CacheSettings.Encryption != null)
                        {
                            if (serverConfig.CacheSettings.Encryption.Enabled)
                            {
                                serverConfig.CacheSettings.Encryption.Enabled = false;
                                serverConfig.CacheSettings.Encryption = null;
                            }
                        }
                        // The version is incremented even when nothing changed, so every node
                        // re-registers a configuration with a higher version.
                        serverConfig.ConfigVersion = serverConfig.ConfigVersion + 1;
                        // The user credentials are encrypted afresh for each node's registration
                        // call.
                        cacheServer.RegisterCache(CacheName, serverConfig, "", true, EncryptionUtil.Encrypt(UserId), EncryptionUtil.Encrypt(Password), false, null, "", null);
                        OutputProvider.WriteLine("Encryption has been successfully disabled for the cache server {0}.", NCache.ServerName);
                    }
                }
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
        }

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Disable-NCEncryption Cmdlet";
                Run();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// Splits on commas without trimming. "a, b" yields " b" as the second name, and an empty
        /// string yields one node with an empty name.
        /// </summary>
        public ArrayList GetServers(string servers)
        {
            ArrayList serverList = new ArrayList();
            string[] splits = servers.Split(',');
            for (int i = 0; i < splits.Length; i++)
            {
                serverList.Add(new ServerNode(splits[i], false));
            }

            return serverList;
        }
    }
}
