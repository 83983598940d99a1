/*
 * Implements a PowerShell cmdlet that pushes one service configuration key/value pair to one or
 * more NCache servers and reports, per server, whether the change takes effect at once or needs a
 * restart. BeginProcessing registers an assembly resolver and the output console, then calls
 * ApplyServiceConfigSetting. That method runs ValidateParameters, which also fills the server list
 * and checks that NCache is installed. It then runs ApplyServiceConfig, which encrypts the
 * optional credentials once and visits each server in turn through a single shared RPC client.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Common;
using System.Xml.XPath;
using Alachisoft.NCache.Config;
using System.Security;

using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Set, "NCServiceConfigSetting")]
    public class AddNCServiceConfigSetting : AddNCServiceConfigSettingParameters, IConfiguration
    {

        #region Data members
        /// <summary>
        /// One RPC client serves every server: ApplyServiceConfig repoints its ServerName before
        /// each connection and disposes it after each one.
        /// </summary>
        private readonly NCacheRPCService _nCache = new NCacheRPCService("");
        /// <summary>
        /// Holds the connection for the server currently being processed and is overwritten on each
        /// loop pass.
        /// </summary>
        private ICacheServer cacheServer;
        /// <summary>
        /// Filled only by ValidateParameters, so ApplyServiceConfig depends on validation having
        /// run first.
        /// </summary>
        private string[] servers;

        #endregion

        #region public methods

        /// <summary>
        /// Any exception from validation or from applying the setting is caught here and printed as
        /// a single error line instead of reaching PowerShell.
        /// </summary>
        public void ApplyServiceConfigSetting()
        {
            try
            {
                // ValidateParameters prints its own error message, so returning quietly here is
                // enough.
                if (!ValidateParameters()) return;

                ApplyServiceConfig();
                return;
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: " + ex.Message);
            }

        }
        #endregion

        #region [internal methods]

        private void ApplyServiceConfig()
        {
            
            byte[] uid = null;
            byte[] password = null;

            // Credentials are encrypted and sent only when both UserId and Password are non-empty;
            // otherwise null arrays go to the server.
            if (this.UserId != string.Empty && this.Password != string.Empty)
            {
                uid = EncryptionUtil.Encrypt(this.UserId);
                password = EncryptionUtil.Encrypt(this.Password);
            }

            // Servers are handled one after another, and a failure on one server is reported
            // without stopping the rest.
            foreach (string server in servers)
            {
                try
                { 
                    _nCache.ServerName = server;
                    cacheServer = this._nCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                    // A server whose connection comes back null is skipped without any message.
                    if (cacheServer != null)
                    {
                        // The server reports whether it could apply the setting live; that boolean
                        // picks which of the two messages below is printed.
                        bool isHotApply = cacheServer.ApplyServiceConfig(this.Key, this.Value, uid, password);
                        if (isHotApply)
                        {
                            OutputProvider.WriteLine("The setting " + this.Key + " is hot-applicable. Changes will take effect immediately.\n");
                        }
                        else
                        {
                            OutputProvider.WriteLine("The setting " + this.Key + " is not hot-applicable. A service and cache process restart is required for the changes to take effect.\n");
                        }
                    }
                }
                catch (Exception ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.Message);
                }
                finally
                {
                    // Runs after every server, whether it succeeded or failed, before the next
                    // pass reuses the same client.
                    _nCache.Dispose();
                }
            }
        }

        #endregion

        #region[IConfiguration]
        public void InitializeCommandLinePrameters(string[] args)
        {
            object objAddNCServiceConfigSetting = this;
            // The parser takes a ref object, so the cmdlet is boxed into a local variable and its
            // properties are filled from args.
            CommandLineArgumentParser.CommandLineParser(ref objAddNCServiceConfigSetting, args);
        }

        /// <summary>
        /// Key is checked before Value, so a call missing both reports only the missing key. The
        /// logo is printed and the install check runs only once both are present.
        /// </summary>
        public bool ValidateParameters()
        {
            // Key and value check
            if (string.IsNullOrEmpty(Key))
            {
                OutputProvider.WriteErrorLine("\nError: Key is not specified.");
                return false;
            }
            else if (string.IsNullOrEmpty(Value))
            {
                OutputProvider.WriteErrorLine("\nError: Value is not specified.");
                return false;
            }

            // Server Check
            if (string.IsNullOrEmpty(Server))
            {
                servers = new string[1];
                servers[0] = Environment.MachineName;
            }
            else
            {
                // The split does not trim, so "a, b" yields the names "a" and " b".
                servers = Server.Split(',');
            }

            bool result = Util.ToolsUtil.IsNcacheInstalled(OutputProvider);
            Util.ToolsUtil.PrintLogo(OutputProvider, this.printLogo, TOOLNAME);
            return result;
        }

        #endregion

        #region Commadlet
        /// <summary>
        /// All the work happens here, once per invocation. The resolver is registered before any
        /// NCache call can need it, and OutputProvider is set before ApplyServiceConfigSetting
        /// because every message goes through it.
        /// </summary>
        protected override void BeginProcessing()
        {
            

            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-NCServiceConfigSetting";
                this.ApplyServiceConfigSetting();
            }
            catch (Exception error)
            {
                OutputProvider.WriteErrorLine(error);
            }
        }

        #endregion

    }
}
