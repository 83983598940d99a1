/*
 * Hosts the bridge service. Start reads ports, buffer sizes, a bind address and a license check
 * interval from app settings, falling back to built-in defaults. It then loads service
 * configuration, sets up node security, and starts two socket servers: one for client traffic and
 * one for management. It wires the bridge host's server and factories into static members, runs a
 * license check at once and then on a timer, and hands auto-start of configured bridges to the
 * thread pool. Stop closes both listeners first, then stops and disposes the bridge host, then
 * stops the servers.
 */
using System;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using System.Configuration;
using System.Net;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Security;
using Exception = System.Exception;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// Class to start the Bridge server as windows service
    /// </summary>
    public class NBridgeHost
    {
        private static string _source = "NCache Bridge";
        private static SocketServer _socketServer;
        private static SocketServer _managementSocketServer;

        private string _ip = string.Empty;
        /// <summary>
        /// Default check period is one day: 1 × 24 × 60 × 60 × 1000 = 86,400,000 ms. Start replaces
        /// it when the interval setting holds a value in minutes.
        /// </summary>
        private int _lincenseCheckInterval = 1 * 24 * 60 * 60 * 1000;
        private System.Timers.Timer _licenseCheckTimer;

        private BridgeHost _nbhost;
       
        /// <summary>
        /// Initializes the Bridge server. This method is called by the Service Control Manager 
        /// </summary>
        public void Start()
        {
            try
            {
                // Defaults apply when a setting is empty or cannot be read: client port 9816,
                // management port 9817, and 32,768-byte send and receive buffers.
                int port = 9816;
                int sendBufferSize = 32768;
                int receiveBufferSize = 32768;

                // Bridge management port 
                int bridgeManagementPort = 9817;

                try
                {
                    // AppSettings returns null for a missing key, and reading its Length then
                    // throws. The catch at the end of this block leaves this setting, and every
                    // setting read after it in the block, at its default.
                    string portStr = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.Port"];
                    if (portStr.Length > 0)
                    {
                        port = Convert.ToInt32(portStr);
                    }

                    string sendBffrSize = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.SendBufferSize"];
                    if (sendBffrSize.Length > 0)
                    {
                        sendBufferSize = Convert.ToInt32(sendBffrSize);
                    }

                    string mport = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.ManagementPort"];
                    if (mport.Length > 0)
                    {
                        bridgeManagementPort = Convert.ToInt32(mport);
                    }

                    string recBffrSize = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.ReceiveBufferSize"];
                    if (recBffrSize.Length > 0)
                    {
                        receiveBufferSize = Convert.ToInt32(recBffrSize);
                    }

                    string interval = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.LicenseCheckInterval"];
                    if (interval.Length > 0)
                    {
                        try
                        {
                            // The setting is in minutes, so 30 becomes 30 × 60 × 1000 = 1,800,000
                            // ms. A value that does not parse never reaches the assignment, so the
                            // one-day default remains.
                            _lincenseCheckInterval = Convert.ToInt32(interval);
                            _lincenseCheckInterval = _lincenseCheckInterval * 60 * 1000; // Time in milliseconds
                        }
                        catch (Exception) {/* do nothing use default setting */}
                    }

                }
                catch (Exception) { }
                    

                // Must run before UseCredentialsCache is read below and before AutoStartBridges
                // reads the admin credentials.
                ServiceConfiguration.Load();
                BridgeConfigurationManager.ScanConfiguration();

                _socketServer = new SocketServer(port, sendBufferSize, receiveBufferSize);
                _managementSocketServer = new SocketServer(bridgeManagementPort, sendBufferSize, receiveBufferSize);

                _nbhost = new BridgeHost();

                #region "[ Initializing Kubernetes or container Watchdog ]"				
                try
                {
                    // Any failure here is ignored and startup continues.
                    Kubernetes.KubeApiServer.SetMachineInfo(null);
                }
                catch (Exception)
                { }
                #endregion

                #region "[ Initializing Timer For GC Collect ]"
                try
                {
                    string gCollectInterval = System.Configuration.ConfigurationSettings.AppSettings["GCCollectInterval"];

                    if (gCollectInterval.Length > 0)
                    {
                        Convert.ToInt32(gCollectInterval);
                    }
                }
                catch (Exception) {/* do nothing use default setting */}
                #endregion


                #region "[ Check if Bridge is binding to specified IP ]"
                try
                {
                    // An empty or missing setting leaves _ip empty, which gives a null bind
                    // address below.
                    string bindToIP = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.BindToIP"];
                    if (bindToIP.Length > 0)
                        _ip = Convert.ToString(bindToIP);
                }
                catch (Exception) { }
                #endregion

                // Both servers get a null address when no BindToIP is set. A value that
                // IPAddress.Parse rejects aborts Start with this message, which the outer catch
                // logs and rethrows.
                IPAddress _bindToIP = null;
                try
                {
                    if (_ip.Length > 0)
                        _bindToIP = System.Net.IPAddress.Parse(_ip);
                }
                catch (Exception)
                {
                    throw new Exception("Invalid BindToIP address specified");
                }

                #region "[ Initialize FailSafe Security Provider ]"

                // Wraps the configured security provider with Active Directory as its type. When
                // the credentials cache is enabled, a CredentialCacheSecurityProvider is layered
                // over it before it becomes the node-wide provider.
                FailSafeSecurityProvider ncacheSecurity = new FailSafeSecurityProvider(Alachisoft.NCache.Security.Util.SecurityUtil.GetSecurityProvider(), Common.SecurityType.ActiveDirectory);
                if (ServiceConfiguration.UseCredentialsCache)
                    Alachisoft.NCache.Security.NodeSecurityProvider.NodeSecurity.SetSecurityProvider(new CredentialCacheSecurityProvider(ncacheSecurity));
                else
                    Alachisoft.NCache.Security.NodeSecurityProvider.NodeSecurity.SetSecurityProvider(ncacheSecurity);
                #endregion

                // Both servers share the bind address and buffer sizes but differ in port, logger,
                // command manager and initializer: the client server uses BridgeClient, the
                // management server None.
                _socketServer.Start(_bindToIP ,Common.Logger.LoggerNames.BridgeLogs, "NCache Bridge", CommandManagerType.NCacheClient, ConnectionManagerType.Management, SocketServerInitializer.BridgeClient);
                _managementSocketServer.Start(_bindToIP,Common.Logger.LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management,SocketServerInitializer.None);

                // These static assignments publish the port, the host's server and the factories;
                // the factories are read from the socket servers only after Start has run on them.
                BridgeServer.BridgeServerPort = port;                
                BridgeProvider.Provider = _nbhost.Server;
                _nbhost.Server.BridgeCacheFactory = SocketServer.BridgeCacheFactory;
                _nbhost.Server.MetricsTransporterFactory = _socketServer.MetricsTransporterFactory;

                // System.Timers.Timer raises Elapsed on a thread-pool thread each interval while
                // it is enabled.
                _licenseCheckTimer = new System.Timers.Timer();
                _licenseCheckTimer.Interval = _lincenseCheckInterval;
                _licenseCheckTimer.Elapsed += BridgeLicenseVerifier;

                _licenseCheckTimer.Enabled = true;
                BridgeLicenseVerifier(null, null); //explicitly calling it for the first time when bridge starts...
                // Queued only after the providers and factories above are assigned and the license
                // checked, so the bridges it starts see them. Start returns without waiting for the
                // bridges to come up.
                ThreadPool.QueueUserWorkItem(AutoStartBridges);
            }
            catch (Exception e)
            {

                // Logs the failure with event id 1017, then rethrows so the caller sees Start
                // fail.
                AppUtil.LogEvent(_source, e.ToString(), System.Diagnostics.EventLogEntryType.Error, 1, 1017, true);
                throw;

            }
        }

        /// <summary>
        /// Reads the license mode. Unavailable records a refusal text in
        /// BridgeServer.LicenceRefusal and calls StopAllBridges. Trial or SmallDeployment does the
        /// same once the expiry date, plus any grace period, is reached. Any other mode, or an
        /// unexpired one, clears the refusal. All exceptions are swallowed, so neither a timer tick
        /// nor the first call from Start throws.
        /// </summary>
        private void BridgeLicenseVerifier(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                LicenseManager.LicenseType type = LicenseManager.LicenseMode(null, false);
                if (type == Alachisoft.NCache.Licensing.LicenseManager.LicenseType.Unavailable)
                {
                    AppUtil.LogEvent(_source, "Bridge stopped because of license expiration.", System.Diagnostics.EventLogEntryType.Warning, 2, 1020, true);
                    BridgeServer.LicenceRefusal = "the licence has expired";
                    new BridgeServer().StopAllBridges();
                }
                else if ((type == LicenseManager.LicenseType.Trial) || (type == LicenseManager.LicenseType.SmallDeployment))
                {
                    DateTime expirationDate;
                    // If the activation data cannot be read, the method returns and LicenceRefusal
                    // keeps its previous value.
                    try
                    {
                        LicenseManager licenseManager = new LicenseManager();
                        expirationDate = licenseManager.ActivationData.ExpirationDate;
                        // Non-perpetual licenses get the grace period added: expiry on the 10th
                        // with GracePeriod 5 moves the stop to the 15th, at the same time of day.
                        if (!licenseManager.ActivationData.IsPerpatual)
                            expirationDate = expirationDate.AddDays(licenseManager.ActivationData.GracePeriod);
                    }
                    catch (Exception) { return; }

                    // DateTime.Now is local time, and the comparison is inclusive, so bridges stop
                    // at the exact expiry moment.
                    if (DateTime.Now >= expirationDate)
                    {
                        AppUtil.LogEvent(_source, "Bridge stopped because of license expiration on " + expirationDate.ToString("dd MMMM,yyyy") + ".", System.Diagnostics.EventLogEntryType.Warning, 2, 1020, true);
                        BridgeServer.LicenceRefusal = "the licence expired on " + expirationDate.ToString("dd MMMM,yyyy");
                        new BridgeServer().StopAllBridges();
                    }
                    else BridgeServer.LicenceRefusal = null;
                }
                else BridgeServer.LicenceRefusal = null;

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on the thread-pool thread queued by Start. Each configured bridge flagged
        /// AutoStartBridge is started in turn. A failure on one bridge is ignored and the loop
        /// moves on; a failure while listing bridges ends the method silently.
        /// </summary>
        private void AutoStartBridges(object StateInfo)
        {
            try
            {
                Alachisoft.NCache.Bridging.Configuration.BridgeConfiguration[] bridge = BridgeConfigurationManager.GetConfiguredBridges();
                if (bridge != null && bridge.Length > 0)
                {
                    foreach (Alachisoft.NCache.Bridging.Configuration.BridgeConfiguration _bridge in bridge)
                    {
                        if (_bridge.AutoStartBridge)
                        {
                            try
                            {
                                // The stored admin password is decrypted with Protector, then
                                // encrypted again with EncryptionUtil along with the user name. A
                                // null password is passed to Encrypt as null.
                                new BridgeServer().StartBridge(_bridge.ID, EncryptionUtil.Encrypt(ServiceConfiguration.AdminUserName), EncryptionUtil.Encrypt(ServiceConfiguration.AdminUserPassword != null? Protector.DecryptString(ServiceConfiguration.AdminUserPassword):null));
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Stops the Bridge server. This method is called by the Service Control Manager 
        /// </summary>
        public void Stop()
        {
            try
            {
                // Both servers stop listening before the bridge host is stopped and disposed, and
                // they are fully stopped only afterward. The null checks let Stop run even when
                // Start failed before creating these objects.
                if (_socketServer != null)
                    _socketServer.StopListening();

                if (_managementSocketServer != null)
                    _managementSocketServer.StopListening();

                if (_nbhost != null)
                {
                    _nbhost.StopHosting();
                    _nbhost.Dispose();
                }

                if (_socketServer != null)
                    _socketServer.Stop();

                if (_managementSocketServer != null)
                    _managementSocketServer.Stop();
            }
            catch (Exception e)
            {
                // Logged with the same event id as startup failures, then rethrown to the caller.
                AppUtil.LogEvent(_source, e.ToString(), System.Diagnostics.EventLogEntryType.Error, 1, 1017, true);
                throw e;

            }
        }

    }
}
