/*
 * Implements the Set-NCacheLogging cmdlet, which turns logging on or off and sets its level,
 * either for a cache's servers or for that cache's clients. BeginProcessing does all the work by
 * calling SetLogging. SetLogging validates the switches, connects to one server, authorizes,
 * fetches the cache's configuration, edits either the server Log section or the client logging
 * section, and hot-applies the result to every node. ValidateParameters must run first because it
 * fills _enable, which ApplyServerLogging and ApplyClientLogging read. The RPC service in NCache
 * is disposed when SetLogging ends, so it serves a single run.
 */
using System;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;

using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Set, "NCacheLogging")]
    public class SetLoggingBase : SetLoggingParameters, IConfiguration
    {
        /// <summary>
        /// Connection obtained in SetLogging; Authorize, GetNewConfiguration and the hot-apply step
        /// all go through it.
        /// </summary>
        private ICacheServer cacheServer;
        /// <summary>
        /// Parsed form of the -Enable string, set by ValidateParameters; null means the enabled
        /// flag is left as it is.
        /// </summary>
        private bool? _enable;

        /// <summary>
        /// A null Type falls back to the enum's default (zero) value, so it selects client logging
        /// only when Client is that value.
        /// </summary>
        private bool IsClient
        {
            get { return Type.GetValueOrDefault() == LoggingType.Client; }
        }

        private NCacheRPCService NCache = new NCacheRPCService("");

        public void InitializeCommandLinePrameters(string[] args)
        {
            Object paramList = this as Object;
            CommandLineArgumentParser.CommandLineParser(ref paramList, args);
        }

        /// <summary>
        /// All work happens here rather than in ProcessRecord, so it runs once per invocation; the
        /// resolver is hooked before anything else loads tool assemblies.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);

                TOOLNAME = "Set-NCacheLogging";
                SetLogging();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }

        protected override void ProcessRecord()
        {
        }

        /// <summary>
        /// Returns false after writing one error for the first check that fails; the logo is
        /// printed only when every check passes.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            if (Enable == null && Level == null)
            {
                OutputProvider.WriteErrorLine("Error: Nothing to set. Specify -Enable and/or -Level.");
                return false;
            }

            // Parsing here means a bad value such as 'maybe' stops the run before any server is
            // contacted.
            if (Enable != null)
            {
                bool enableValue;
                if (!Util.ToolsUtil.TryParseBoolean(Enable, out enableValue))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -Enable. Specify true or false.", Enable);
                    return false;
                }
                _enable = enableValue;
            }

            if (!string.IsNullOrEmpty(Server) && !Util.ToolsUtil.IsValidIP(Server))
            {
                OutputProvider.WriteErrorLine("Error: Invalid Server IP or Hostname {0}.", Server);
                return false;
            }

            Util.ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        public void SetLogging()
        {
            try
            {
                if (!ValidateParameters())
                    return;

                // Both credentials are encrypted together or not at all; if either equals
                // string.Empty, Authorize receives two nulls.
                byte[] encryptedUserId = null;
                byte[] encryptedPassword = null;
                if (this.UserId != string.Empty && this.Password != string.Empty)
                {
                    encryptedUserId = EncryptionUtil.Encrypt(this.UserId);
                    encryptedPassword = EncryptionUtil.Encrypt(this.Password);
                }

                // An explicit -Port wins; otherwise the default TCP or HTTP management port is
                // picked to match the service's transport.
                if (Port != null) NCache.Port = (int)Port;
                if (Port == null)
                {
                    NCache.Port = (NCache.UseTcp) ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }

                NCache.ServerName = string.IsNullOrEmpty(Server) ? Environment.MachineName : Server;
                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                // Authorization is checked only when the server reports security enabled; a
                // refusal throws and ends in the catch below.
                if (cacheServer.IsSecurityEnabled() && !cacheServer.Authorize(encryptedUserId, encryptedPassword))
                    throw new Exception("SecurityException: You do not have permissions to perform this operation on: " + NCache.ServerName);

                CacheServerConfig serverConfig = cacheServer.GetNewConfiguration(CacheName);

                // A null configuration means the cache is not on that server; returning here still
                // runs the finally, so the service is disposed.
                if (serverConfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cache '{0}' not found on the specified server.", CacheName);
                    return;
                }

                Util.ToolsUtil.VerifyClusterConfigurations(serverConfig, CacheName, null);

                // Missing sections are created before editing so the Apply methods can assume
                // non-null objects.
                if (IsClient)
                {
                    if (serverConfig.CacheSettings.ClientSettings == null)
                        serverConfig.CacheSettings.ClientSettings = new ClientSettings();
                    if (serverConfig.CacheSettings.ClientSettings.Logging == null)
                        serverConfig.CacheSettings.ClientSettings.Logging = new ClientLogging();

                    ApplyClientLogging(serverConfig.CacheSettings.ClientSettings.Logging);
                }
                else
                {
                    if (serverConfig.CacheSettings.Log == null)
                        serverConfig.CacheSettings.Log = new Log();

                    ApplyServerLogging(serverConfig.CacheSettings.Log);
                }

                // The edited configuration takes effect only through this call; its boolean result
                // picks the success or the partial-failure message.
                if (Util.ToolsUtil.HotApplyConfigurationOnAllNodes(NCache, cacheServer, serverConfig, CacheName, encryptedUserId, encryptedPassword, OutputProvider))
                {
                    OutputProvider.WriteLine("Logging of {0} '{1}' set successfully: {2}.", IsClient ? "clients of cache" : "cache", CacheName, Describe(serverConfig));
                }
                else
                {
                    OutputProvider.WriteErrorLine("Logging of {0} '{1}' could not be set on all nodes.", IsClient ? "clients of cache" : "cache", CacheName);
                }

                OutputProvider.WriteLine(Environment.NewLine);
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
            finally
            {
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Example: -Enable false disables the log and clears all four trace flags, with a warning
        /// if -Level was also given. -Enable true with no -Level and no flag set turns on errors
        /// only. -Level Detail sets all four flags; any other level keeps errors on and clears
        /// notices, warnings and debug.
        /// </summary>
        private void ApplyServerLogging(Log log)
        {
            if (_enable != null && _enable == false)
            {
                if (Level != null)
                    OutputProvider.WriteWarning("-Level is ignored when -Enable is false.");

                log.Enabled = false;
                log.TraceErrors = false;
                log.TraceNotices = false;
                log.TraceWarnings = false;
                log.TraceDebug = false;
                return;
            }

            if (_enable != null)
                log.Enabled = _enable.Value;

            // This default applies only when nothing is traced yet, so existing flags survive a
            // plain -Enable true.
            if (_enable == true && Level == null && !log.TraceErrors && !log.TraceNotices
                && !log.TraceWarnings && !log.TraceDebug)
            {
                log.TraceErrors = true;
            }

            if (Level != null)
            {
                bool detail = (Level == LogLevelParam.Detail);
                log.TraceErrors = true;
                log.TraceNotices = detail;
                log.TraceWarnings = detail;
                log.TraceDebug = detail;
            }
        }

        /// <summary>
        /// Client logging has a single level string: Detail maps to 'debug' and any other level to
        /// 'error'.
        /// </summary>
        private void ApplyClientLogging(ClientLogging logging)
        {
            if (_enable != null)
                logging.EnableLogs = _enable.Value;

            if (Level != null)
                logging.LogLevel = (Level == LogLevelParam.Detail) ? "debug" : "error";
        }

        /// <summary>
        /// Reads back the values just written; for servers, TraceDebug alone decides whether the
        /// level is reported as Detail or Error.
        /// </summary>
        private string Describe(CacheServerConfig serverConfig)
        {
            if (IsClient)
            {
                var logging = serverConfig.CacheSettings.ClientSettings.Logging;
                return (logging.EnableLogs ? "enabled" : "disabled") + ", level '" + logging.LogLevel + "'";
            }

            var log = serverConfig.CacheSettings.Log;
            if (!log.Enabled)
                return "disabled";

            return (log.Enabled ? "enabled" : "disabled") + ", level '" + (log.TraceDebug ? "Detail" : "Error") + "'";
        }
    }
}
