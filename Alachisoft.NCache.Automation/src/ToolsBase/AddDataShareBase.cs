/*
 * Implements the Add-PortableType cmdlet. It checks that a cache name and a .ncconf or .xml
 * configuration path were given, then connects to the NCache service on the chosen server and
 * port. It reads and validates every DataSharing entry in the file, and for each entry it replaces
 * the cache's data sharing settings and re-registers the cache. Clustered caches are re-registered
 * on every configured node and other caches only on the connected server, and a running cache is
 * refused at each step. Failures are written to the output provider and clear a shared success
 * flag, so the closing success message appears only when no failure was caught in the loop.
 * PowerShell enters through BeginProcessing, while InitializeCommandLinePrameters parses arguments
 * into this object and sets the static log provider used by PrintMessage.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Adds data sharing configuration to a cache.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "PortableType")]
    public class AddDataShareBase : Automation.ToolsParametersBase.AddDataShareParameters, IConfiguration
    {
        /// <summary>
        /// RPC client for the NCache service. Its Port and ServerName are set from the parameters
        /// before the first connection, ServerName is overwritten for each node when a clustered
        /// cache is registered, and the client is disposed at the end of AddDataShare.
        /// </summary>
        private Management.ServiceControl.NCacheRPCService NCache = new Management.ServiceControl.NCacheRPCService("");
        /// <summary>
        /// Static logger that routes messages through PrintMessage, so it writes to whichever
        /// logProvider was assigned last.
        /// </summary>
        private static LogErrors logErr = new LogErrors(PrintMessage);

        /// <summary>
        /// Static, so it is shared by every instance, and BeginProcessing and
        /// InitializeCommandLinePrameters each replace it; PrintMessage needs it assigned before it
        /// is called.
        /// </summary>
        private static IOutputConsole logProvider;
        private ToolOperations toolOp = new ToolOperations();

        /// <summary>
        /// validate the parameters based on selected modes.
        /// </summary>
        /// <returns>true when parameters confirm with minimum required parameters of selected modes.</returns>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(this.CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            if (string.IsNullOrEmpty(this.ConfigPath))
            {
                OutputProvider.WriteErrorLine("Error: Config path not specified.");
                return false;
            }

            // The logo is printed only after both required values are present, so a failed
            // validation produces just its single error line.
            Util.ToolsUtil.PrintLogo(OutputProvider, this.printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Writes an error message to the log provider.
        /// </summary>
        /// <param name="msg"></param>
        private static void PrintMessage(string msg)
        {
            logProvider.WriteErrorLine(msg);
        }

        /// <summary>
        /// Reads the data sharing configuration from the given file and registers it
        /// with the cache on every server the cache is configured on.
        /// </summary>
        public void AddDataShare()
        {

            // A missing parameter ends the method before any port, server or connection is
            // touched.
            if (!ValidateParameters())
                return;

            string lFilureCount = string.Empty;
            bool success = true;
            try
            {
                #region validating configuration file
                // An explicit port wins; -1 means none was given, in which case the default TCP or
                // HTTP port from CacheConfigManager is chosen according to NCache.UseTcp.
                if (Port != -1)
                    NCache.Port = Port;
                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                // Without a Server value, NCache.ServerName is left as it was.
                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;

                ICacheServer cmgmt;
                // Only the extension is checked, and the comparison is case-sensitive: 'a.xml'
                // passes, while 'a.XML', 'a.txt' and a path with no extension all throw, and the
                // outer catch prints the message.
                if (System.IO.Path.HasExtension(ConfigPath))
                {
                    string extension = System.IO.Path.GetExtension(ConfigPath);
                    if (!extension.Equals(".ncconf") && !extension.Equals(".xml"))
                    {
                        throw new Exception("Wrong file format. Only .ncconf and .xml is supported.");
                    }
                }
                else
                {
                    throw new Exception("Wrong Path Specified for Configuration file.");
                }
                //connecting to the cache server
                cmgmt = null;
                try
                {
                    // This first connection only proves the service answers within the 30-second
                    // timeout. A TLS failure prints the full exception, any other failure prints a
                    // generic message, and both end the method, with the finally block still
                    // disposing NCache.
                    cmgmt = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Common.Exceptions.TLSException e)
                {
                    this.OutputProvider.WriteErrorLine("Error: " + e.ToString());
                    return;
                }
                catch (Exception)
                {
                    this.OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                // DataSharing is registered as the root type before reading. The result is
                // expected to be an object array whose elements are copied into a typed
                // DataSharing array, so an element of another type makes CopyTo throw.
                Common.Configuration.ConfigurationBuilder conMgr = new NCache.Common.Configuration.ConfigurationBuilder(ConfigPath);
                conMgr.RegisterRootConfigurationObject(typeof(Alachisoft.NCache.Config.Dom.DataSharing));

                conMgr.ReadConfiguration();

                Config.Dom.DataSharing[] configArr = null;
                if (conMgr.Configuration != null)
                {
                    configArr = new Config.Dom.DataSharing[(conMgr.Configuration as object[]).Length];
                    (conMgr.Configuration as object[]).CopyTo(configArr, 0);
                }
                else
                {
                    throw new Exception("Configuration cannot be loaded.");
                }

                // The whole set of entries is validated before the loop, so validation happens
                // before any server configuration is changed.
                Tools.Common.ConfigurationValidator cv = new Tools.Common.ConfigurationValidator();
                object[] configurations = configArr as object[];

                cv.ValidateConfiguration(configurations);
                #endregion validating configuration file

                // Each entry re-reads the configuration and replaces the whole DataSharing
                // setting, so with several entries each later successful registration overwrites
                // the earlier one's setting.
                foreach (Config.Dom.DataSharing mtVal in configArr)
                {
                    try
                    {
                        // A fresh connection is opened per entry because the connection from the
                        // previous entry is disposed at the end of its registration.
                        cmgmt = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                        if (cmgmt != null)
                        {
                            // The throw is caught by this entry's catch below, which reports it,
                            // clears success and moves on to the next entry.
                            if (cmgmt.IsRunning(this.CacheName))
                            {
                                throw new Exception(CacheName + " is Running on " + cmgmt.GetClusterIP() + "\nStop the cache first and try again.");
                            }
                            CacheServerConfig cacheConfig = cmgmt.GetNewConfiguration(this.CacheName);
                            if (cacheConfig == null)
                            {
                                throw new Exception("Specified cache is not registered on the given server.");
                            }
                            // The configuration is fetched a second time just for this check; the
                            // copy that gets edited and registered is cacheConfig.
                            Util.ToolsUtil.VerifyClusterConfigurations(cmgmt.GetNewConfiguration(this.CacheName), this.CacheName, null);

                            //set the configuration which is going to be updated
                            if (cacheConfig.CacheSettings.DataSharing == null)
                                cacheConfig.CacheSettings.DataSharing = new Config.Dom.DataSharing();

                            // The file's entry replaces the existing data sharing settings
                            // wholesale rather than merging with them.
                            cacheConfig.CacheSettings.DataSharing = mtVal;

                            //load security
                            byte[] userId = null, password = null;
                            // Credentials are encrypted only when both are non-empty; otherwise
                            // null arrays are passed to RegisterCache.
                            if (UserId != string.Empty && Password != string.Empty)
                            {
                                userId = Alachisoft.NCache.Common.EncryptionUtil.Encrypt(UserId);
                                password = Alachisoft.NCache.Common.EncryptionUtil.Encrypt(Password);
                            }

                            //Increment config version.
                            cacheConfig.ConfigVersion++;
                            // Only the exact string 'clustered-cache' takes the per-node path, and
                            // any other type registers on the single connected server. Every node
                            // receives the same configuration object, with its version raised once
                            // above.
                            if (cacheConfig.CacheSettings.CacheType == "clustered-cache")
                            {
                                // registering on each configured server
                                foreach (Common.Net.Address server in cacheConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                                {
                                    // This re-points the shared RPC service at each node in turn,
                                    // so after the loop NCache.ServerName holds the last node
                                    // rather than the Server parameter.
                                    NCache.ServerName = server.IpAddress.ToString();
                                    try
                                    {
                                        cmgmt = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                        // A node where the cache is running is skipped: the throw
                                        // lands in the per-node catch, which records the node and
                                        // clears success, and the loop continues with the next
                                        // node.
                                        if (cmgmt.IsRunning(this.CacheName))
                                        {
                                            throw new Exception(CacheName + " is Running on " + NCache.ServerName + "Stop the cache first and try again.");
                                        }
                                        OutputProvider.WriteLine("Adding Data Sharing on cache '{0}' on server '{1}:{2}'.", CacheName, NCache.ServerName, NCache.Port);

                                        // A failed registration on one node is caught per node, so
                                        // the remaining nodes are still attempted.
                                        cmgmt.RegisterCache(CacheName, cacheConfig, "", true, userId, password, false, null, "");
                                    }
                                    catch (Exception e)
                                    {
                                        OutputProvider.WriteErrorLine("Failed to Add Data Sharing on '{0}'. ", NCache.ServerName);
                                        OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                                        lFilureCount = lFilureCount + "/n" + server.IpAddress.ToString();
                                        success = false;
                                    }
                                    finally
                                    {
                                        // Each per-node connection is disposed after its attempt,
                                        // whether or not the attempt succeeded.
                                        cmgmt.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // A non-clustered cache is registered through the connection
                                    // opened at the start of this entry.
                                    OutputProvider.WriteLine("Adding Data Sharing classes on cache '{0}' on server '{1}:{2}'.", CacheName, cmgmt.GetClusterIP(), NCache.Port);
                                    cmgmt.RegisterCache(CacheName, cacheConfig, "", true, userId, password, false, null, "");
                                }
                                catch (Exception e)
                                {

                                    OutputProvider.WriteErrorLine("Failed to Add Data Sharing classes on '{0}'. ", cmgmt.GetClusterIP());
                                    OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);

                                    success = false;
                                }
                                finally
                                {
                                    cmgmt.Dispose();
                                }
                            }
                        }
                    }
                    catch (System.Security.SecurityException e)
                    {
                        // A SecurityException is reported with its full text and any other
                        // exception with only its message. Either way success is cleared and the
                        // loop continues with the next entry.
                        OutputProvider.WriteErrorLine("Failed to add Data Sharing Classes on '{0}' due to {1}", CacheName, e.ToString());
                        success = false;
                    }
                    catch (Exception e)
                    {
                        OutputProvider.WriteErrorLine("Failed to add Data Sharing Classes on  '{0}'", CacheName);
                        OutputProvider.WriteErrorLine(e.Message);
                        success = false;
                    }
                }

                // Because success is cleared only by failures caught inside the loop, an exception
                // that reaches the outer catch skips this line instead.
                if (success)
                {
                    OutputProvider.WriteLine("Data Sharing classes added from configuration.");
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine(e.Message);
            }
            finally
            {
                // Releases the RPC service on every exit from the try, including the early returns
                // after a failed first connection.
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Fetches servers from string and returns an array list of nodes.
        /// </summary>
        /// <param name="servers"></param>
        /// <returns></returns>
        public ArrayList GetServers(string servers, string mirrorNode)
        {
            ArrayList memObjColl = new ArrayList();
            // Entries are split on commas without trimming, so ' b' does not match 'b', and any
            // entry exactly equal to mirrorNode is flagged true. For example, 'a,b' with
            // mirrorNode 'b' yields nodes (a, false) and (b, true).
            string[] memArr = servers.Split(',');
            for (int i = 0; i < memArr.Length; i++)
            {
                if (memArr[i].Equals(mirrorNode))
                {
                    memObjColl.Add(new ServerNode(memArr[i], true));
                    continue;
                }

                memObjColl.Add(new ServerNode(memArr[i], false));
            }
            return memObjColl;
        }

        /// <summary>
        /// Parses command line input to supplied parameters.
        /// </summary>
        /// <param name="args"></param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object obj = this;
            Alachisoft.NCache.Tools.Common.CommandLineArgumentParser.CommandLineParser(ref obj, args);
            // Command-line runs send PrintMessage output to a plain console provider instead of
            // the PowerShell host.
            logProvider = new CommandLineOutputConsole();
        }

        /// <summary>
        /// Initializes the cmdlet and adds the data sharing configuration.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // Both output targets must exist before AddDataShare runs, because it writes
                // through them. All the work happens here, which is why ProcessRecord is empty.
                OutputProvider = new PowerShellOutputConsole(this);
                logProvider = new PowerShellOutputConsole(this);
                // This must be set before AddDataShare, because ValidateParameters prints it with
                // the logo.
                this.TOOLNAME = "Add-PortableType";
                AddDataShare();
            }
            catch (Exception exc)
            {
                // This catches anything that escapes AddDataShare, such as a failure while
                // printing the logo during validation.
                OutputProvider.WriteErrorLine(exc);
            }
        }

        protected override void ProcessRecord()
        {
        }
    }
}
