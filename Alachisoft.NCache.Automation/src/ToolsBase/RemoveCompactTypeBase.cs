/*
 * Implements the Remove-CompactType cmdlet. After checking that a cache name and a class name were
 * given, it connects to the NCache service, loads the cache's configuration, removes the named
 * class from the compact serialization class list and re-registers the changed configuration.
 * Clustered caches are re-registered on every configured node and other caches on the connected
 * server, and a running cache is refused. The success flag is cleared on caught errors and when
 * the class or list is missing, and the finally block prints the success line only if the flag is
 * still set and IsUsage is off.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using System.Collections;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Tools.Common;
using System.Collections.Generic;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Removes a compact type from the cache configuration.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "CompactType")]
    public class RemoveCompactTypeBase : Automation.ToolsParametersBase.RemoveCompactTypeParameters, IConfiguration
    {
        /// <summary>
        /// RPC client for the NCache service. Its Port and ServerName come from the parameters,
        /// ServerName is overwritten for each node of a clustered cache, and the client is disposed
        /// in the finally block of RemoveCompactType.
        /// </summary>
        private Management.ServiceControl.NCacheRPCService NCache = new Management.ServiceControl.NCacheRPCService("");
        /// <summary>
        /// RemoveCompactType assigns this connection and reconnects it for each node. GetHandleID
        /// reads through it, so it must already be connected when GetHandleID runs.
        /// </summary>
        private ICacheServer cacheServer;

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

            if (string.IsNullOrEmpty(Class))
            {
                OutputProvider.WriteErrorLine("Error: Class name not specified.");
                return false;
            }

            // The logo is printed only once both names are present, so a failed validation shows
            // just its error line.
            Util.ToolsUtil.PrintLogo(OutputProvider, this.printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Get latest HandledID used in the configured classes of all caches on server.
        /// </summary>
        /// <param name="configuredCaches"></param>
        /// <returns></returns>
        private int GetHandleID(Common.Monitoring.ConfiguredCacheInfo[] configuredCaches)
        {
            CacheServerConfig newConfig = null;
            // The maximum starts at 3000, so the result is never below 3001, and IDs that fail to
            // parse become 0 and never raise it. For example, IDs 3005 and 3002 give a result of
            // 3006, while a single ID of 3000 bumps the maximum to 3001 and returns 3002.
            int maxHandleID = 3000;
            for (int i = 0; i < configuredCaches.Length; i++)
            {
                // IDs are gathered across every configured cache on the connected server, not only
                // the target cache.
                newConfig = cacheServer.GetNewConfiguration(configuredCaches[i].CacheId);
                if (newConfig.CacheSettings.CompactSerialization != null && newConfig.CacheSettings.CompactSerialization.CompactClassList != null)
                {
                    foreach (Config.Dom.CompactClass compactClass in newConfig.CacheSettings.CompactSerialization.CompactClassList)
                    {
                        int num;
                        int.TryParse(compactClass.ID, out num);
                        if (num > maxHandleID)
                        {
                            maxHandleID = num;
                        }
                        else if (num == maxHandleID)
                        {
                            maxHandleID = maxHandleID + 1;
                        }
                    }
                }
            }

            return maxHandleID + 1;
        }

        /// <summary>
        /// Checks that the class is not already in the list.
        /// </summary>
        /// <returns>true if class does not exist.</returns>
        private bool ValidateClass(string className, ArrayList compactClasses)
        {
            // Matching is exact and case-sensitive, and the first match returns false.
            foreach (object o in compactClasses)
            {
                if ((o as Config.Dom.Class).Name.Equals(className))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the class from the compact class list.
        /// </summary>
        /// <returns>true if class was found and removed.</returns>
        private bool RemoveClass(string className, ref List<Config.Dom.CompactClass> compactClasses, ref string id)
        {
            int index = -1;
            bool canRemove = false;
            // The whole list is scanned without stopping, so with duplicate names the last match's
            // index and ID win and only that one entry is removed. Removal waits until after the
            // loop because changing a List<T> while enumerating it throws.
            foreach (Config.Dom.CompactClass c in compactClasses)
            {
                if (className.Equals(c.Name))
                {
                    index = compactClasses.IndexOf(c);
                    id = c.ID;
                    canRemove = true;
                }
            }

            if (index != -1)
            {
                compactClasses.RemoveAt(index);
            }

            // When no class matches, id keeps the value the caller passed in and the list is
            // unchanged.
            return canRemove;
        }

        /// <summary>
        /// Removes compact types from the cache.
        /// </summary>
        public void RemoveCompactType()
        {
            // This empty list is replaced below by the configuration's own class list, so
            // RemoveClass edits that list in place.
            List<Config.Dom.CompactClass> compactToRemove = new List<Config.Dom.CompactClass>();

            string lFilureCount = string.Empty;
            bool success = true;
            try
            {
                if (!ValidateParameters())
                    return;

                #region connecting to the cache server
                // The default port is chosen first and an explicit Port other than -1 then
                // overrides it, giving the same result as checking the explicit port first.
                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                if (Server != null && Server != string.Empty)
                    NCache.ServerName = Server;

                if (Port != -1)
                    NCache.Port = Port;

                try
                {
                    // The connection must answer within 30 seconds. A TLS failure prints the full
                    // exception and any other failure a generic message, and both return with
                    // success cleared, so the finally block prints no success line but still
                    // disposes NCache.
                    cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Common.Exceptions.TLSException e)
                {
                    success = false;
                    this.OutputProvider.WriteErrorLine("Error: " + e.ToString());
                    return;
                }
                catch (Exception)
                {
                    success = false;
                    this.OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                #endregion
                if (cacheServer != null)
                {
                    // The throw reaches the outer catch, which prints the message; nothing is
                    // registered on any node.
                    if (cacheServer.IsRunning(this.CacheName))
                    {
                        success = false;
                        throw new Exception(CacheName + " is Running on " + cacheServer.GetClusterIP() + "\nStop the cache first and try again.");
                    }

                    CacheServerConfig config = cacheServer.GetNewConfiguration(this.CacheName);
                    Util.ToolsUtil.VerifyClusterConfigurations(config, this.CacheName, null);
                    if (config == null)
                    {
                        success = false;
                        throw new Exception("Specified cache is not registered on given server.");
                    }

                    //take out the classes from the configuration
                    if (config.CacheSettings.CompactSerialization != null)
                    {
                        // A compact section with no class list ends the method with success
                        // cleared and no message at all.
                        if (config.CacheSettings.CompactSerialization.CompactClassList != null)
                            compactToRemove = config.CacheSettings.CompactSerialization.CompactClassList;
                        else
                        {
                            success = false;
                            return;
                        }

                        string id = string.Empty;
                        // With an empty list RemoveClass is skipped and control falls through to
                        // the Count == 0 branch, which drops the compact section before
                        // re-registering.
                        if (compactToRemove != null && compactToRemove.Count != 0)
                        {
                            // An unknown class name leaves the configuration untouched.
                            if (!RemoveClass(Class, ref compactToRemove, ref id))
                            {
                                success = false;
                                OutputProvider.WriteLine("No related compact types have been found to be configured on cache '{0}'.", CacheName);
                                return;
                            }
                        }

                        // Removing the last class deletes the compact serialization section
                        // instead of leaving an empty list. For example, a list holding only the
                        // matching class ends with CompactSerialization set to null.
                        if (compactToRemove.Count == 0)
                        {
                            config.CacheSettings.CompactSerialization = null;
                        }
                        else
                        {
                            config.CacheSettings.CompactSerialization.CompactClassList = compactToRemove;
                        }
                    }
                    else
                    {
                        success = false;
                        OutputProvider.WriteLine("No related compact types have been found to be configured on cache '{0}'.", CacheName);
                        return;
                    }

                    //load security
                    byte[] userId = null, password = null;
                    // Credentials are encrypted only when both are non-empty; otherwise null
                    // arrays are passed to RegisterCache.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        userId = Alachisoft.NCache.Common.EncryptionUtil.Encrypt(UserId);
                        password = Alachisoft.NCache.Common.EncryptionUtil.Encrypt(Password);
                    }

                    //Increment config version.
                    config.ConfigVersion++;

                    // Only the exact string 'clustered-cache' takes the per-node path. Every node
                    // receives the same configuration object, with its version raised once above.
                    if (config.CacheSettings.CacheType == "clustered-cache")
                    {
                        // registering on each configured server
                        foreach (Common.Net.Address server in config.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            // This re-points the shared RPC service at each node in turn, so the
                            // messages below show that node's address.
                            NCache.ServerName = server.IpAddress.ToString();
                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                // A node where the cache is running is skipped: the per-node catch
                                // reports it, records the node and clears success, and the loop
                                // moves on to the next node.
                                if (cacheServer.IsRunning(this.CacheName))
                                {
                                    throw new Exception(CacheName + " is Running on " + NCache.ServerName + "\nStop the cache first and try again.");
                                }
                                OutputProvider.WriteLine("Removing compact type on server '{0}:{1}'. ", NCache.ServerName, NCache.Port);
                                // A failed registration on one node does not stop the attempts on
                                // the remaining nodes.
                                cacheServer.RegisterCache(CacheName, config, "", true, userId, password, true, null, "");

                            }
                            catch (Exception e)
                            {
                                success = false;
                                OutputProvider.WriteErrorLine("Failed to remove compact type on server '{0}:{1}'. ", NCache.ServerName, NCache.Port);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
                                lFilureCount = lFilureCount + "/n" + server.IpAddress.ToString();
                            }
                            finally
                            {
                                // Each per-node connection is disposed after its attempt, whether
                                // or not the attempt succeeded.
                                cacheServer.Dispose();
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // A non-clustered cache is registered through the connection opened at
                            // the start of the method.
                            OutputProvider.WriteLine("Removing compact type on server '{0}:{1}'. ", cacheServer.GetClusterIP(), NCache.Port);
                            cacheServer.RegisterCache(CacheName, config, "", true, userId, password, true, null, "");
                        }
                        catch (Exception e)
                        {
                            success = false;
                            OutputProvider.WriteErrorLine("Failed to remove compact type on server '{0}:{1}'. ", cacheServer.GetClusterIP(), NCache.Port);
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", e.Message);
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
                // Any exception reaching here, including the running-cache and unregistered-cache
                // ones thrown above, clears success.
                success = false;
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                // This runs on every exit from the try, including the early returns. The success
                // line needs success still set and IsUsage off, and the RPC service is disposed in
                // every case.
                if (success && !IsUsage)
                {
                    OutputProvider.WriteLine("Successfully removed compact type.");
                }
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Parses command line input to supplied parameters.
        /// </summary>
        /// <param name="args"></param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object obj = this;
            Alachisoft.NCache.Tools.Common.CommandLineArgumentParser.CommandLineParser(ref obj, args);
        }

        /// <summary>
        /// Initializes the cmdlet and removes the compact type.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // OutputProvider must be set before RemoveCompactType, which writes every error
                // and status line through it.
                OutputProvider = new PowerShellOutputConsole(this);
                // This must be set before RemoveCompactType, because ValidateParameters prints it
                // with the logo.
                this.TOOLNAME = "Remove-CompactType";
                RemoveCompactType();
            }
            catch (Exception exc)
            {
                // This catches anything that escapes RemoveCompactType, such as an exception
                // thrown by its finally block.
                OutputProvider.WriteErrorLine(exc);
            }
        }

        protected override void ProcessRecord()
        {

        }
    }
}
