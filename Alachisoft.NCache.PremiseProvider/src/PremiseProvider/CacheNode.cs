/*
 * Manages one remote cache server node for a management front end. Initialize opens an RPC
 * channel, records the node's IP and machine name, and can store credentials; it must run first,
 * because CommunicationServer stays null until then. Most other methods run a single remote call
 * on that channel through TaskHelper.RunTaskAsync with the caller's token, and several also post
 * an AsyncOperation to NodeManager.Instance so the result appears as a notification. Service
 * start, stop and restart go through a service-control object or through SSH systemctl commands,
 * and after a start ServiceActionCompleted replaces the channel. Log download walks the remote log
 * tree recursively into a temp folder and then zips it.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.CacheManagement;
using static Alachisoft.NCache.Security.Encryption.Asymmetric;
using Alachisoft.NCache.ServiceControl;

using System.Collections;
using System.IO.Compression;
using CacheTopology = Alachisoft.NCache.Common.Enum.CacheTopology;
using ServerNode = Alachisoft.NCache.Runtime.CacheManagement.ServerNode;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Holds the channel, address, name and stored credentials of a single node.
    /// CommunicationServer can be swapped by ServiceActionCompleted after a service start, so
    /// members read the property each time rather than keeping their own copy.
    /// </summary>
    public class CacheNode
    {
        #region Private and Internal Fields
        /// <summary>
        /// Passed to ChannelDisconnected on every channel this node creates, both in Initialize and
        /// in ServiceActionCompleted, so the same disconnect handling stays attached after a
        /// reconnect.
        /// </summary>
        private readonly IChannelDisconnected _channelDisconnection;

        /// <summary>
        /// Credentials default to empty strings, not null, and change only when the four-argument
        /// Initialize gets a non-empty user name. GetRunningCahes sends them as plain strings,
        /// while EncryptedUserId and EncryptedPasssword encrypt them on each read.
        /// </summary>
        private string _userId = "";
        private string _password = "";
        #endregion

        #region Constructors
        public CacheNode(IChannelDisconnected channelDisconnection)
        {
            _channelDisconnection = channelDisconnection;
        }
        #endregion

        #region Properties
        /// <summary>
        /// True once Initialize has assigned a channel; the remote side is not probed, so a dropped
        /// channel still reads as connected.
        /// </summary>
        internal bool Connected => CommunicationServer != null;

        /// <summary>
        /// Assigned by Initialize and replaced by ServiceActionCompleted; every remote wrapper
        /// below dereferences it without a null check.
        /// </summary>
        internal ICacheServer CommunicationServer { get; private set; }

        /// <summary>
        /// Holds the address given to Initialize when that was an IP literal, otherwise the server
        /// name reported by the service object; service control and SSH commands target this value.
        /// </summary>
        internal string _serverIP { get; private set; }

        internal string _serverName { get; private set; }

        /// <summary>
        /// Encrypted again on every access; with no credentials stored, the empty string is what
        /// gets encrypted.
        /// </summary>
        internal byte[] EncryptedUserId => EncryptionUtil.Encrypt(_userId);

        internal byte[] EncryptedPasssword => EncryptionUtil.Encrypt(_password);
        #endregion

        #region Public Methods
        public void Initialize(string nodeAddress, TimeSpan? timeSpan = default)
        {
            Alachisoft.NCache.Management.ServiceControl.NCacheRPCService cacheServerService = new NCacheRPCService(nodeAddress, ManagementConfiguration.NCacheTcpPort);
            // If this call throws, nothing below runs, so IP and name keep their earlier values
            // (null on a fresh instance).
            this.CommunicationServer = cacheServerService.GetCacheServer(timeSpan == null ? Helper.DefualtTimeout : timeSpan.Value, true);
            this.CommunicationServer.ChannelDisconnected(this._channelDisconnection);
            // The parsed address is discarded; the call only tests whether the input is written as
            // an IP.
            if (System.Net.IPAddress.TryParse(nodeAddress, out _))
            {
                this._serverIP = (nodeAddress);
                this._serverName = cacheServerService.MachineName;
                return;
            }
            this._serverName = nodeAddress;
            this._serverIP = ((Alachisoft.NCache.ServiceControl.ServiceBase)(cacheServerService)).ServerName;
            return;
        }
        /// <summary>
        /// Opens the connection before storing credentials, so a failed connection leaves the old
        /// ones in place. A null or empty userName keeps the stored pair and ignores password, even
        /// if password is non-empty.
        /// </summary>
        public void Initialize(string nodeAddress, string userName, string password, TimeSpan? timeSpan = default)
        {
            Initialize(nodeAddress, timeSpan);
            if (!string.IsNullOrEmpty(userName))
            {
                _userId = userName;
                _password = password;
            }
        }

        public string IP { get { return _serverIP; } }

        /// <summary>
        /// Interpolation turns a null _serverName into an empty string instead of returning null.
        /// </summary>
        public string Name { get { return $"{_serverName}"; } }

        /// <summary>
        /// Compares user and password separately with ordinal string equality, so the caller can
        /// tell which of the two differs from what Initialize stored.
        /// </summary>
        public (bool isUserSame, bool isPasswordSame) CompareCredentials(string userId, string password)
        {
            return (userId == _userId, password == _password);
        }

        /// <summary>
        /// Returns whatever GetMaxPort reports on the node, with no local adjustment or check that
        /// the port is free.
        /// </summary>
        public Task<int> GetNextClusterAvailablePortAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetMaxPort(), cancellationToken);
        }

        public Task<Hashtable> DetectNICsAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.DetectNICs(), cancellationToken);
        }

        public Task<BindedIpMap> GetBindedIpAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.BindedIp(), cancellationToken);
        }
        /// <summary>
        /// Sends the whole map to the node; nothing is cached locally, so GetBindedIpAsync reads
        /// the node's state again afterwards.
        /// </summary>
        public Task UpdateBindedIpAsync(BindedIpMap bindToIP, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.BindToIP(bindToIP), cancellationToken);
        }
        /// <summary>
        /// Unlike the other authenticated calls, passes the stored credentials as plain strings
        /// rather than encrypted bytes.
        /// </summary>
        public Task<ArrayList> GetRunningCahes(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetRunningCaches(this._userId, this._password), cancellationToken);
        }

        public Task<bool> IsClusterPortAvailableAsync(int clusterPort, CancellationToken cancellationToken)
        {
            // The second argument is always an empty string; only clusterPort varies per call.
            return TaskHelper.RunTaskAsync(() => CommunicationServer.IsPortAvailable(clusterPort, ""), cancellationToken);
        }

        public Task<bool> IsCacheAlreadyExistAsync(string cacheName, CancellationToken cancellationToken)
        {
            // True when the cache is registered on the node, whether or not it is currently
            // running.
            return TaskHelper.RunTaskAsync(() => CommunicationServer.IsCacheRegistered(cacheName), cancellationToken);
        }

        /// <summary>
        /// A null securityModel sends null for both values; the model's fields are expected to be
        /// encrypted already.
        /// </summary>
        public Task<bool> IsNodeAuthorizedAsync(SecurityModel securityModel, CancellationToken cancellationToken = default)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.Authorize(securityModel?.EncryptedUserName, securityModel?.EncryptedPassword), cancellationToken);
        }

        /// <summary>
        /// Empty or null strings become null instead of an encrypted empty string, so "no
        /// credential" and "blank credential" reach the server the same way.
        /// </summary>
        public Task<bool> IsNodeAuthorizedAsync(string userName, string password, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.Authorize(
                    !string.IsNullOrEmpty(userName) ? EncryptionUtil.Encrypt(userName) : null,
                    !string.IsNullOrEmpty(password) ? EncryptionUtil.Encrypt(password) : null),
                cancellationToken);
        }

        /// <summary>
        /// With getLatestInfo false, the default, the server's cached license info is read; with
        /// true, GetServerLicenseInfo is called with false as its argument.
        /// </summary>
        public Task<ServerLicenseInfo> GetServerLicenseInfoAsync(CancellationToken cancellationToken = default, bool getLatestInfo = false)
        {
            if (getLatestInfo)
                return TaskHelper.RunTaskAsync(() => CommunicationServer.GetServerLicenseInfo(false), cancellationToken);
            else
                return TaskHelper.RunTaskAsync(() => CommunicationServer.GetCachedServerLicenseInfo(), cancellationToken);
        }

        /// <summary>
        /// Only TrialKey is taken from licenseInfo; registeredTo, email and expiryDate are empty
        /// and the registration type is fixed.
        /// </summary>
        public Task<string> RegisterServerAsync(ServerLicenseInfo licenseInfo, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.RegisterNCacheEvaluation(licenseInfo.TrialKey, registeredTo: "", email: "", registrationAs: "Cache Server", expiryDate: ""), cancellationToken);
        }

        /// <summary>
        /// The same task is both returned and attached to the notification, so the caller and the
        /// notification list observe one outcome, labelled with this node's IP and name.
        /// </summary>
        public Task<PersistenceConnectionTest> TestPersisenceProviderConnection(CancellationToken cancellationToken, PersistenceProviderTestConnection testConnection, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.TestPersistenceProviderConnection(testConnection, createNewStore, storeName, persistenceProviderType, parameters), cancellationToken);
            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.TESTPERSISTENCESTORECONNECTION,
                Name = LocalizedText.Test_Persistance_store.ToString(),
                Parameters = new[] { GetNodeIpAndName() }
            };
            NodeManager.Instance.AddNotification(asyncOperation);

            return task;
        }

        public Task<TLSInfo> GetTLSConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetTLSConfig(encryptedUserName: securityModel?.EncryptedUserName, encryptedPassword: securityModel?.EncryptedPassword), cancellationToken);
        }

        /// <summary>
        /// Only the certificate password is encrypted here; the user credentials come from
        /// securityModel, which carries them already encrypted.
        /// </summary>
        public Task ApplyTLSConfigurationAsync(bool enabled, bool useMutualTls, string leafCertificatePath, string leafCertificatePassword, SecurityModel securityModel, string protocolVersion, CancellationToken cancellationToken)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.ApplyTLSConfiguration(enabled, useMutualTls, leafCertificatePath, EncryptionUtil.Encrypt(leafCertificatePassword), encryptedUserName: securityModel?.EncryptedUserName, encryptedPassword: securityModel?.EncryptedPassword, protocolVersion), cancellationToken);

            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.APPLYTLSCONFIGURATION,
                Name = LocalizedText.Apply_tls_configuration.FormatText(),
                Parameters = new[] { GetNodeIpAndName() }
            };
            NodeManager.Instance.AddNotification(asyncOperation);

            return task;
        }

        /// <summary>
        /// Makes two remote calls: IsRunning first, then InvokeDataset only if the cache runs. Key
        /// is true when the dataset was invoked, and Value is then the server's reply; otherwise
        /// Key is false and Value names the cache and this node's IP.
        /// </summary>
        public Task<KeyValuePair<bool, string>> InvokeRefresherDataset(CancellationToken cancellationToken, string cacheName, string dataset, RefreshPreference refreshPreference, SecurityModel securityModel)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                if (CommunicationServer.IsRunning(cacheName))
                    return new KeyValuePair<bool, string>(true, CommunicationServer.InvokeDataset(dataset, refreshPreference, cacheName, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword));
                return new KeyValuePair<bool, string>(false, $"'{cacheName}' is not running on [{_serverIP}].");
            }, cancellationToken);
        }

        /// <summary>
        /// The notification parameters are the store name and this node's name, unlike the
        /// test-connection variant, which uses the IP-and-name string.
        /// </summary>
        public Task<PersistenceConnectionTest> CreatePersisenceProvider(CancellationToken cancellationToken, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.CreatePersistenceProvider(createNewStore, storeName, persistenceProviderType, parameters), cancellationToken);
            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVESERVERNODE,
                Name = LocalizedText.Create_Persistance_store.FormatText(),
                Parameters = new[] { storeName, this.Name }
            };
            NodeManager.Instance.AddNotification(asyncOperation);

            return task;
        }

        public Task TestNodeConnectionWithPersisenceProvider(CancellationToken cancellationToken, string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.TestNodeConnectionWithPersisenceProvider(storeName, persistenceProviderType, connectionString, cacheName), cancellationToken);
        }

        /// <summary>
        /// Same remote call as GetCacheAsync; that method passes the name through the cacheId named
        /// argument.
        /// </summary>
        public Task<CacheServerConfig> GetConfigurationAsync(string cacheName, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetNewConfiguration(cacheName), cancellationToken);
        }

        public Task<string> GetConfigurationIdAsync(string cacheName, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetConfigurationId(cacheName), cancellationToken);
        }

        /// <summary>
        /// With no argument only Local topology caches are requested; the server returns them keyed
        /// by name.
        /// </summary>
        public Task<Dictionary<string, CacheServerConfig>> GetCachesAsync(CacheTopology cacheTopology = CacheTopology.Local, CancellationToken cancellationToken = default)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetConfigurationOfAllCaches(cacheTopology), cancellationToken);
        }

        public Task<CacheServerConfig> GetCacheAsync(string cacheId, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetNewConfiguration(cacheId: cacheId), cancellationToken);
        }

        public Task<ConfiguredCacheInfo[]> GetAllConfiguredCachesAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetAllConfiguredCaches(), cancellationToken);
        }

        public Task<List<ClientCacheNode>> GetConnectedClientCachesAsync(string cacheName, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetConnectedClientCaches(cacheName), cancellationToken);
        }

        public Task ReloadSvcConfigAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.ReloadSrvcConfig(), cancellationToken);
        }

        public Task<SecurityConfig> GetSecurityMap(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetSecurityMap(), cancellationToken);
        }

        /// <summary>
        /// Sends this node's own IP along with the encrypted credentials, so the OS account is
        /// checked on this node.
        /// </summary>
        public Task<bool> VerifyOSUser(string userName, string password, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.VerifyOSUser(this._serverIP, EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password)), cancellationToken);
        }

        /// <summary>
        /// The fifth UpdateSecurity argument is always false; disableAutoStart defaults to false
        /// and only the caller can set it.
        /// </summary>
        public Task UpdateNodeSecurity(SecurityConfig securityConfig, string userName, string password, bool wrtieToService, CancellationToken cancellationToken, bool disableAutoStart = false)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.UpdateSecurity(securityConfig, EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password), wrtieToService, false, disableAutoStart), cancellationToken);
        }

        /// <summary>
        /// Each of the three telemetry methods encrypts the credentials per call instead of using
        /// the stored ones.
        /// </summary>
        public Task SaveOpenTelemetryConfiguration(OpenTelemetryConfig openTelemeteryConfig, string userName, string password, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.SaveOpenTelemetryConfiguration(openTelemeteryConfig, EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password)), cancellationToken);
        }
        public Task ExecuteOpenTelemetryCollector(string userName, string password, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.ExecuteOpenTelemetryCollector(EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password)), cancellationToken);
        }

        public Task<OpenTelemetryConfig> GetOpenTelemetryConfiguration(string userName, string password, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetOpenTelemetryConfiguration(EncryptionUtil.Encrypt(userName), EncryptionUtil.Encrypt(password)), cancellationToken);
        }

        public Task SavePerfmonLogFilePath(string path, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.SavePerfmonLogFilePath(path), cancellationToken);
        }

        /// <summary>
        /// The token is given to Task.Run as well as to the work, so a token already cancelled
        /// before scheduling makes the returned task cancelled without running DownloadLogFiles.
        /// </summary>
        public async Task<string> DownloadLogFilesAsync(string nodeIP, CancellationToken cancellationToken)
        {
            return await Task.Run(() => DownloadLogFiles(nodeIP, cancellationToken), cancellationToken);
        }

        public string DownloadLogFiles(string nodeIP, CancellationToken cancellationToken)
        {
            DateTime currentDateTime = DateTime.Now;
            string baseFolderName = $"{nodeIP}-{currentDateTime.ToString("dd-MM-yyyy-HH-mm-ss")}";
            // Paths are joined with '/', which file APIs accept on both Windows and Unix.
            string separator = Path.AltDirectorySeparatorChar.ToString();
            string baseDirectory = $"{Path.GetTempPath()}{separator}NCache-LogFolder{separator}{nodeIP}";
            string destinationDirectory = $"{baseDirectory}{separator}{baseFolderName}";
            // Creates missing parent folders and does not fail if the folder already exists.
            Directory.CreateDirectory(destinationDirectory);

            // Cancellation or a remote read failure is thrown from here, before zipping, so the
            // staging folder is left in place and no zip is made.
            SaveLogFiles(destinationDirectory, cancellationToken);

            try
            {
                // includeBaseDirectory is true, so the archive's root entry is the timestamped
                // folder; NoCompression keeps entries stored as they are.
                ZipFile.CreateFromDirectory(destinationDirectory, $"{baseDirectory}{separator}{baseFolderName}.zip", CompressionLevel.NoCompression, true);
                Directory.Delete(destinationDirectory, true);
            }
            catch (Exception ex)
            {
                // Only the message of the original error is kept; it is not attached as an inner
                // exception.
                throw new Exception($"Error creating zip file: {ex.Message}");
            }
            return $"{baseFolderName}.zip";
        }

        /// <summary>
        /// Recursive copy that starts with an empty sourcePath. Each remote path is cut to the part
        /// after "log-files" and appended to destinationPath, which stays the top-level folder on
        /// every call because the relative part already carries the subfolders. Example: a remote
        /// "C:\x\log-files\sub\a.log" becomes "/sub/a.log" and is written to destination +
        /// "/sub/a.log".
        /// </summary>
        private void SaveLogFiles(string destinationPath, CancellationToken cancellationToken, string sourcePath = "")
        {
            IsCancellationRequested(cancellationToken);
            var fileNames = this.CommunicationServer.GetFullFileNamesFromPath(sourcePath);
            foreach (var fileName in fileNames)
            {
                string targetFile = GetPathInsideDestination(destinationPath, ExtractPathAfterLogFiles(fileName));
                // A remote path that would land outside the staging folder is skipped, after a
                // cancellation check.
                if (targetFile == null)
                {
                    IsCancellationRequested(cancellationToken);
                    continue;
                }
                // OpenWrite does not truncate, but the staging folder is new for each download, so
                // no file there already exists.
                using (FileStream fs = File.OpenWrite(targetFile))
                {
                    // The whole remote file is read into one byte array before writing, so memory
                    // use grows with the largest log file.
                    var fileContent = this.CommunicationServer.ReadFileContentToByteArray(fileName);
                    fs.Write(fileContent, 0, fileContent.Length);
                }
                IsCancellationRequested(cancellationToken);
            }
            // Files come before subfolders, and each subfolder is created before the recursive
            // call that writes into it, so OpenWrite always finds its parent folder.
            var directories = this.CommunicationServer.GetDirectoryNamesFromPath(sourcePath);
            foreach (var directory in directories)
            {
                string targetDirectory = GetPathInsideDestination(destinationPath, ExtractPathAfterLogFiles(directory));
                if (targetDirectory == null)
                {
                    continue;
                }
                Directory.CreateDirectory(targetDirectory);
                SaveLogFiles(destinationPath, cancellationToken, directory);
            }
        }

        /// <summary>
        /// Appends relativePath, normalizes the result and accepts it only if it is the root or
        /// lies beneath it. With root "/tmp/a", "/sub/x.log" gives "/tmp/a/sub/x.log" and is
        /// accepted; "/../b" resolves to "/tmp/b" and gives null; "x" without a leading separator
        /// gives "/tmp/ax", which also fails the prefix test.
        /// </summary>
        private static string GetPathInsideDestination(string destinationPath, string relativePath)
        {
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
            string fullPath = Path.GetFullPath(destinationPath + relativePath);
            // Comparison is ordinal and case-sensitive, and the separator is appended to root so
            // that "/tmp/ab" does not pass as being under "/tmp/a".
            if (string.Equals(fullPath, root, StringComparison.Ordinal) || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return fullPath;
            }
            return null;
        }

        /// <summary>
        /// Called between files, so cancellation takes effect at the next file boundary, never
        /// partway through writing a file.
        /// </summary>
        private void IsCancellationRequested(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        /// <summary>
        /// Converts backslashes to '/', finds the first "log-files" without regard to case and
        /// returns what follows, keeping the leading separator. "D:\Svc\Log-Files\c1\a.log" gives
        /// "/c1/a.log". A path without the marker gives an empty string, which maps to the
        /// destination root. Path.Combine with one argument returns that argument unchanged.
        /// </summary>
        private string ExtractPathAfterLogFiles(string fullPath)
        {
            fullPath = fullPath.Replace("\\", Path.AltDirectorySeparatorChar.ToString());
            string startSubstring = "log-files";
            int startIndex = fullPath.IndexOf(Path.Combine(startSubstring), StringComparison.OrdinalIgnoreCase);
            if (startIndex != -1)
            {
                return fullPath.Substring(startIndex + Path.Combine(startSubstring).Length);
            }
            return string.Empty;
        }

        /// <summary>
        /// Starts the execution service on this node through a service-control object. When
        /// waitForStartAction is true, a continuation reconnects after the start task ends, whether
        /// it succeeded or failed. The returned task is the start itself, not that continuation, so
        /// awaiting it does not wait for the reconnect.
        /// </summary>
        public Task StartExecutionService(CancellationToken cancellationToken, TimeSpan? serviceStartTimeout = default, bool waitForStartAction = true)
        {
            using (var cacheServerService = new CacheService("NCExecutionSvc", this._serverIP, ManagementConfiguration.NCacheTcpPort))
            {
                var timeout = serviceStartTimeout.HasValue ? serviceStartTimeout.Value : Helper.DefualtTimeout;
                var startTask = TaskHelper.RunTaskAsync(() => cacheServerService.Start(timeout), cancellationToken);

                if (waitForStartAction)
                {
                    startTask.ContinueWith((c) => ServiceActionCompleted());
                }

                return startTask;
            }
        }

        /// <summary>
        /// Runs "systemctl start" for the execution service over SSH with the given sudoer account.
        /// The continuation runs however the command ended, and the returned task is that
        /// continuation, so it finishes only after the reconnect attempts.
        /// </summary>
        public Task StartLinuxNCExecutionService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncexecution", "start");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken).ContinueWith((c) => {
                // it will wait to make sure setup connection reopened successfully, otherwise setup connection popup will hang
                for (int i = 0; i < 3; i++)
                {
                    // Retries immediately with no delay; after three failures the last exception
                    // is swallowed and the task still completes normally.
                    try
                    {
                        ServiceActionCompleted();
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
            });
        }

        /// <summary>
        /// Blocks the calling thread until the stop finishes; a failure surfaces from Wait as an
        /// AggregateException, and the returned task is already complete. No reconnect follows a
        /// stop.
        /// </summary>
        public Task StopExecutionService(CancellationToken cancellationToken, TimeSpan? serviceStopTimeout = default)
        {
            using (var cacheServerService = new CacheService("NCExecutionSvc", this._serverIP, ManagementConfiguration.NCacheTcpPort))
            {
                var timeout = serviceStopTimeout.HasValue ? serviceStopTimeout.Value : Helper.ServiceStopDefualtTimeout;
                var task = TaskHelper.RunTaskAsync(() => cacheServerService.Stop(timeout), cancellationToken);
                task.Wait();
                return task;
            }
        }

        /// <summary>
        /// Fire-and-return: no reconnect follows, since the stopped service has nothing to
        /// reconnect to.
        /// </summary>
        public Task StopLinuxNCExecutionService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncexecution", "stop");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken);
        }

        /// <summary>
        /// StopExecutionService blocks and throws on failure before the continuation is attached,
        /// so a failed stop leaves this method without starting anything. The continuation does not
        /// wait on the start task, so the returned task completes once the start has been issued.
        /// </summary>
        public Task RestartExecutionService(CancellationToken cancellationToken)
        {
            var taskArray = new[]{
                StopExecutionService(cancellationToken).ContinueWith(t =>
            {
                StartExecutionService(cancellationToken);
            })  };
            return Task.WhenAll(taskArray);
        }

        /// <summary>
        /// A single "systemctl restart" replaces the stop-then-start pair, followed by the same
        /// three reconnect attempts as the Linux start.
        /// </summary>
        public Task RestartLinuxNCExecutionService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncexecution", "restart");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken).ContinueWith((c) => {
                // it will wait to make sure setup connection reopened successfully, otherwise setup connection popup will hang
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ServiceActionCompleted();
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
            });
        }

        /// <summary>
        /// Same flow as StartExecutionService, but for the main RPC service that
        /// CommunicationServer talks to, so the reconnect afterwards matters for every later remote
        /// call.
        /// </summary>
        public Task StartService(CancellationToken cancellationToken, TimeSpan? serviceStartTimeout = default, bool waitForStartAction = true)
        {
            using (var cacheServerService = new NCacheRPCService(this._serverIP, ManagementConfiguration.NCacheTcpPort))
            {
                var timeout = serviceStartTimeout.HasValue ? serviceStartTimeout.Value : Helper.DefualtTimeout;
                var startTask = TaskHelper.RunTaskAsync(() => cacheServerService.Start(timeout), cancellationToken);

                if (waitForStartAction)
                {
                    startTask.ContinueWith((c) => ServiceActionCompleted());
                }

                return startTask;
            }
        }

        public Task StartLinuxNCacheService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncached", "start");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken).ContinueWith((c) => {
                // it will wait to make sure setup connection reopened successfully, otherwise setup connection popup will hang
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ServiceActionCompleted();
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
            });
        }

        /// <summary>
        /// Blocks until the stop completes, as StopExecutionService does; callers get an already
        /// finished task or an exception from Wait.
        /// </summary>
        public Task StopService(CancellationToken cancellationToken, TimeSpan? serviceStopTimeout = default)
        {
            using (var cacheServerService = new NCacheRPCService(this._serverIP, ManagementConfiguration.NCacheTcpPort))
            {
                var timeout = serviceStopTimeout.HasValue ? serviceStopTimeout.Value : Helper.ServiceStopDefualtTimeout;
                var task = TaskHelper.RunTaskAsync(() =>
                {
                    cacheServerService.Stop(timeout);
                }, cancellationToken);
                task.Wait();
                return task;
            }
        }

        public Task StopLinuxNCacheService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncached", "stop");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken);
        }

        /// <summary>
        /// Same ordering as RestartExecutionService: a blocking stop, then a start that is launched
        /// but not waited on.
        /// </summary>
        public Task RestartService(CancellationToken cancellationToken)
        {
            var taskArray = new[]{
                StopService(cancellationToken).ContinueWith(t =>
            {
                StartService(cancellationToken);
            })  };
            return Task.WhenAll(taskArray);
        }

        public Task RestartLinuxNCacheService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var cmd = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncached", "restart");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverIP, sshPort, sudoerUsername, password, cmd);
            }, cancellationToken).ContinueWith((c) => {
                // it will wait to make sure setup connection reopened successfully, otherwise setup connection popup will hang
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ServiceActionCompleted();
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
            });
        }
        public Task<InstallationTypeProvider> GetInstallProvider(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetInstallationTypeProvider(), cancellationToken);
        }

        /// <summary>
        /// Asks the node first; if that throws, detects the OS from the IP; an undetected result
        /// becomes Windows_Enterprise. If the fallback throws as well, the outer catch leaves os at
        /// Other, so Other is returned only in that double-failure case.
        /// </summary>
        public OSInfo GetHostInfo()
        {
            OSInfo os = OSInfo.Other;
            try
            {
                try
                {
                    os = CommunicationServer.GetOSPlatform();
                }
                catch
                {
                    os = OSDetector.DetectOS(IP);
                }

                //if not detected server, set windows enterprise as by-default
                if (os == OSInfo.Other)
                { os = OSInfo.Windows_Enterprise; }
            }
            catch { }

            return os;
        }

        /// <summary>
        /// Any failure, including a missing channel, yields an empty string rather than an
        /// exception.
        /// </summary>
        public string GetHostName()
        {
            string hostName = "";
            try
            {
                hostName = CommunicationServer.GetHostName();
            }
            catch { }
            return hostName;
        }

        /// <summary>
        /// used to get the status of a remote machine.
        /// </summary>
        public NodeStatus GetStatus(string cacheName, CancellationToken cancellationToken)
        {
            NodeStatus nodeStatus = new NodeStatus();
            ServerNode serverNode = new ServerNode();
            serverNode.ServerIP = this._serverIP;
            // Any exception, including one from a missing channel, counts as not running, so
            // NodeNotConnected here means the named cache is not running on this node as far as
            // the call could tell.
            bool isRunning = false;
            try
            {
                isRunning = CommunicationServer.IsRunning(cacheName);
            }
            catch (Exception)
            {
            }
            nodeStatus.ConnectivityStatus = isRunning ? ConnectivityStatus.NodeConnected : ConnectivityStatus.NodeNotConnected;
            return nodeStatus;

        }

        /// <summary>
        /// Opens a new channel through a fresh RPC service object, replaces CommunicationServer and
        /// attaches the disconnect callback again. Failures are rethrown so the Linux retry loops
        /// can count them. The return value is always null; every shown caller uses it only for its
        /// side effect.
        /// </summary>
        private Action ServiceActionCompleted()
        {
            // The sequences is very important. We want to finally connect the node even if the service went down.
            try
            {
                using (var cacheServerService = new NCacheRPCService(this._serverIP, ManagementConfiguration.NCacheTcpPort))
                {
                    // Connect the Node
                    CommunicationServer = cacheServerService.GetCacheServer(Helper.DefualtTimeout, true);
                    this.CommunicationServer.ChannelDisconnected(this._channelDisconnection);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        public string GetNodeIpAndName()
        {
            if (string.IsNullOrEmpty(_serverName))
            {
                return _serverIP;
            }
            return $"{_serverIP} ({_serverName})";
        }

        /// <summary>
        /// Asks the node to validate the index directory and posts the same task as a notification
        /// labelled with this node.
        /// </summary>
        public Task<bool> ValidateLucenePath(CancellationToken cancellationToken, string indexPath, bool isLocalExisting = false)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.ValidateDirectory(indexPath, isLocalExisting), cancellationToken);
            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.VALIDATEINDEXPATH,
                Name = LocalizedText.Validate_Index_Path.ToString(),
                Parameters = new[] { GetNodeIpAndName() }
            };
            NodeManager.Instance.AddNotification(asyncOperation);

            return task;
        }

        /// <summary>
        /// Blocks on task.Result, so a remote failure throws an AggregateException before any
        /// notification is added. The returned text is both the result and the notification
        /// parameter; it counts as an error unless it contains "SUCCESS", matched case-sensitively.
        /// extension only switches the notification's type and name.
        /// </summary>
        public string RegisterNodeLicense(CancellationToken cancellationToken, string environment, int clients, UserInfo userInfo, bool extension, string registerAs, string licenseDuration = "standard", bool recurring = false)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.ActivateNCache(userInfo.LicenseKey, userInfo.AuthCode, false, false, environment, clients, registrationAs: registerAs, licenseDuration: licenseDuration, recurring: recurring), cancellationToken);

            string result = task.Result.ToString();

            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.ACTIVATNCACHE,
                Name = LocalizedText.Register_NCache.FormatText(),
                Parameters = new[] { result }

            };
            if (extension)
            {
                asyncOperation.Type = OperationType.EXTENEDEVAL;
                asyncOperation.Name = LocalizedText.Register_NCacheExt.FormatText();
            }
            if (!result.Contains("SUCCESS"))
            {
                asyncOperation.IsError = true;
            }
            NodeManager.Instance.AddNotification(asyncOperation);

            return result;
        }

        /// <summary>
        /// Blocks like RegisterNodeLicense; the reply counts as success if it contains either
        /// "successfully" or "SUCCESS", and any other text marks the notification as an error.
        /// </summary>
        public string EvaluateNodeLicense(CancellationToken cancellationToken, UserInfo userInfo, string registerAs)
        {
            var task = TaskHelper.RunTaskAsync(() => CommunicationServer.RegisterNCacheEvaluation(userInfo.LicenseKey, registeredTo: "", email: "", registrationAs: registerAs, expiryDate: ""), cancellationToken);

            string result = task.Result.ToString();

            var asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REGISTEREVAL,
                Name = LocalizedText.Register_NCacheEval.FormatText(),
                Parameters = new[] { result }

            };

            if ((!result.Contains("successfully")) && !(result.Contains("SUCCESS")))
            {
                asyncOperation.IsError = true;
            }

            NodeManager.Instance.AddNotification(asyncOperation);

            return result;
        }

        /// <summary>
        /// Acts on the node that NodeManager returns for NodeIP, not necessarily this instance. The
        /// domain controllers and ports come from securityModel, while Enabled and the
        /// administrator users and groups are carried over from oldSecurityMap. A non-numeric port
        /// makes int.Parse throw, which lands in the catch. Errors become a failure notification
        /// and a message; nothing is thrown to the caller.
        /// </summary>
        public string ApplySecurityOnNode(CancellationToken cancellationToken, SecurityModel securityModel, SecurityConfig oldSecurityMap, string NodeIP)
        {
            try
            {
                var cacheNode = NodeManager.Instance.CreateOrGet(NodeIP, null, 60);
                var dcone = new DomainController { DomainControllerName = securityModel.DomainController, Port = int.Parse(securityModel.Port) };
                var dctwo = new DomainController { DomainControllerName = securityModel.SecondaryDomainController, Port = int.Parse(securityModel.SecondaryPort) };
                var securityconfig = new SecurityConfig { DomainController = dcone, SecondaryDomainController = dctwo, Enabled = oldSecurityMap.Enabled };
                securityconfig.Administrator.Users = oldSecurityMap.Administrator.Users;
                securityconfig.Administrator.Groups = oldSecurityMap.Administrator.Groups;
                var task = cacheNode.UpdateNodeSecurity(securityconfig, securityModel.UserName, securityModel.Password, false, cancellationToken);
                // Waits so the success notification is added only after the update has finished; a
                // failure here goes to the catch below.
                task.Wait();
                var asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.UPDATESECURITYCONFIG,
                    Name = LocalizedText.Update_Security_Config.FormatText(),
                    Parameters = new[] { NodeIP }
                };
                NodeManager.Instance.AddNotification(asyncOperation);
                return $"Successfully applied security settings on server '{NodeIP}'";
            }
            catch (Exception ex)
            {
                // Wait wraps remote errors in AggregateException, so one level of InnerException
                // is unwrapped to get the message shown to the user.
                var error = ex.InnerException ?? ex;
                var asyncOperation = new AsyncOperation()
                {
                    Task = Task.FromException(error),
                    IsError = true,
                    Type = OperationType.UPDATESECURITYCONFIG,
                    Name = LocalizedText.Update_Security_Config.FormatText(),
                    Parameters = new[] { NodeIP }
                };
                NodeManager.Instance.AddNotification(asyncOperation);
                return $"Failed to apply security setting on server '{NodeIP}' due to error: " + error.Message;
            }
        }

        /// <summary>
        /// Encryption.GenerateKey runs first, so the PublicKey sent with the request and the
        /// DecryptKey applied to the reply belong to the same generated key. An empty result is
        /// turned into an exception. On any failure, the innermost exception goes to a notification
        /// and the original exception is rethrown unchanged.
        /// </summary>
        public string GetKEKFromServer(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            try
            {
                Encryption.GenerateKey();
                string key = TaskHelper.RunTaskAsync(() => Encryption.DecryptKey(CommunicationServer.GetKEK(encryptedUserName: securityModel?.EncryptedUserName, encryptedPassword: securityModel?.EncryptedPassword, publicKey: Encryption.PublicKey)), cancellationToken).Result;
                if (string.IsNullOrEmpty(key))
                {
                    throw new Exception("Error occurred unable to get KEK from the server.");
                }
                return key;
            }
            catch (Exception ex)
            {
                var asyncOperation = new AsyncOperation()
                {
                    Task = Task.FromException(Helper.GetInnerMostExceptionIfThere(ex)),
                    IsError = true,
                    Type = OperationType.GETKEK,
                    Name = LocalizedText.Get_KEK.FormatText(),
                    Parameters = new[] { GetNodeIpAndName() }
                };
                NodeManager.Instance.AddNotification(asyncOperation);

                throw;
            }
        }

        /// <summary>
        /// Same flow as GetKEKFromServer but for the CEK; the notification name is read with a
        /// null-conditional, so a missing localized text gives a null name instead of an exception.
        /// </summary>
        public string GetCEKFromServer(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            try
            {
                Encryption.GenerateKey();
                string key = TaskHelper.RunTaskAsync(() => Encryption.DecryptKey(CommunicationServer.GetCEK(encryptedUserName: securityModel?.EncryptedUserName, encryptedPassword: securityModel?.EncryptedPassword, publicKey: Encryption.PublicKey)), cancellationToken).Result;
                if (string.IsNullOrEmpty(key))
                {
                    throw new Exception("Error occurred unable to get CEK from the server.");
                }
                return key;
            }
            catch (Exception ex)
            {
                var asyncOperation = new AsyncOperation()
                {
                    Task = Task.FromException(Helper.GetInnerMostExceptionIfThere(ex)),
                    IsError = true,
                    Type = OperationType.GETCEK,
                    Name = LocalizedText.Get_CEK?.FormatText(),
                    Parameters = new[] { GetNodeIpAndName() }
                };
                NodeManager.Instance.AddNotification(asyncOperation);

                throw;
            }
        }
        /// <summary>
        /// Posts an error notification with an empty message and the fixed name "DECRYPT"; Type is
        /// not set, so it keeps its default value, and no node label is attached.
        /// </summary>
        public void AddDecryptionFailureNotofication()
        {
            var asyncOperation = new AsyncOperation()
            {
                Task = Task.FromException(new Exception("")),
                IsError = true,
                Name = "DECRYPT",
            };
            NodeManager.Instance.AddNotification(asyncOperation);
        }
        #endregion
    }
}
