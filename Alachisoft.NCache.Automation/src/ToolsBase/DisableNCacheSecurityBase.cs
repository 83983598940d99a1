/*
 * Disables NCache security on each server in a comma-separated Server list. For each server,
 * DisableNCacheSecurity connects, checks the supplied admin credentials and loads the security
 * map. It derives a distinguished name from the first configured admin user, or the first group if
 * there are no users. The fields _dn, _adminName and _adminPassword are set during that pass and
 * read by DisableSecurityTask. That method confirms the caller is an administrator, clears the
 * domain controller names and admin lists, and writes the map back. A connection, credential or
 * security-file failure returns from the whole command, while a failure inside DisableSecurityTask
 * only skips that server.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using System.Management.Automation;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Class to disable security for NCache server or cache.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Disable, "NCacheSecurity")]
    public class DisableNCacheSecurityBase : ToggleSecurityParametersBase, IConfiguration
    {
        private readonly NCacheRPCService NCache = new NCacheRPCService("");

        private ICacheServer cacheServer;
        private readonly object _syncSecurityMap = new object();
        /// <summary>
        /// Set for each server from the first admin user or group in its security map, or to empty
        /// when there are none. It is passed to UserVerfication.IsAdmin.
        /// </summary>
        private string _dn;
        private string _adminName = string.Empty;
        private string _adminPassword = string.Empty;

        string[] servers;
        ///<summary>
        /// Validates the parameters passed to the command.
        ///</summary>
        /// <returns>
        /// True on successful validation.
        /// False on unsuccessful validation.
        /// </returns>
        public bool ValidateParameters()
        {
            // Only an exact empty string is rejected. The value is then split on commas into
            // servers without trimming.
            if (Server == string.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Server not specified.");
                return false;
            }

            servers = this.Server.Split(new char[] { ',' });
            return true;
        }

        /// <summary>
        /// Copies the user name and plain password out of the PSCredential into fields. It runs
        /// once per server, even though the values never change.
        /// </summary>
        private bool VerifyAdminCredentials()
        {
            if (this.MachineAdminCredentials == null)
            {
                OutputProvider.WriteErrorLine("Error: Admin credentials not specified.");
                return false;
            }

            this._adminName = this.MachineAdminCredentials.UserName;
            this._adminPassword = this.MachineAdminCredentials.GetNetworkCredential().Password;

            if (string.IsNullOrEmpty(this._adminName))
            {
                OutputProvider.WriteErrorLine("Error: Admin name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(this._adminPassword))
            {
                OutputProvider.WriteErrorLine("Error: Admin password not specified.");
                return false;
            }

            return true;
        }
     
        /// <summary>
        /// Returns true only when security was enabled and UpdateSecurity completed without an
        /// exception. Every other outcome writes an error and returns false.
        /// </summary>
        private bool DisableSecurityTask()
        {
            try
            {
                SecurityConfig securityMap = cacheServer.GetSecurityMap();

                if (securityMap.Enabled)
                {
                    // The flag is cleared on the local copy before the admin check. If the check
                    // fails, the map is never sent, so the server is unchanged.
                    securityMap.Enabled = false;
                    try
                    {
                        if (!UserVerfication.IsAdmin(this._dn, this.NCache.ServerName, this._adminName, this._adminPassword))
                        {
                            OutputProvider.WriteErrorLine("Error: You do not have sufficient permissions to perform this operation.");
                            return false;
                        }
                    }
                    catch (ManagementException ex)
                    {
                        // Known failures are recognized by message text. Any other
                        // ManagementException is rethrown and then caught by the outer catch,
                        // which also returns false.
                        if (ex.Message.Contains("Authentication failed"))
                        {
                            OutputProvider.WriteErrorLine($"Error: Authentication failed for user '{this._adminName}' on server '{this.Server}'. The credentials provided for -MachineAdminCredential are incorrect.");
                        }
                        else if (ex.Message.Contains("does not have local administrator privileges"))
                        {
                            OutputProvider.WriteErrorLine($"Error: The user '{this._adminName}' does not have local administrator privileges on server '{this.Server}'. Provide credentials for a user who is a local administrator on that machine.");
                        }
                        else
                        {
                            throw;
                        }
                        return false;
                    }
                    // The disabled map is saved with no domain controller names and no admin users
                    // or groups.
                    securityMap.DomainController.DomainControllerName = string.Empty;
                    if (securityMap.SecondaryDomainController != null)
                    {
                        securityMap.SecondaryDomainController.DomainControllerName = string.Empty;
                    }
                    if (securityMap.Administrator != null)
                    {
                        securityMap.Administrator.Users = null;
                        securityMap.Administrator.Groups = null;
                    }
                    // The admin name and password are encrypted before being sent with the updated
                    // map.
                    cacheServer.UpdateSecurity(securityMap, EncryptionUtil.Encrypt(this._adminName), EncryptionUtil.Encrypt(this._adminPassword), false, true, false);

                    return true;
                }
                else
                {
                    OutputProvider.WriteErrorLine("Error: Security is already disabled on the specified server.");
                    return false;
                }
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
                return false;
            }
        }

        ///<summary>
        /// Disables NCache security.
        ///</summary>
        public void DisableNCacheSecurity()
        {
            if (!ValidateParameters()) return;
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            foreach (string server in servers)
            {
                this.NCache.ServerName = server;
                // The same Port is used for every server in the list.
                this.NCache.Port = this.Port;

                cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                if (cacheServer == null)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                if (!VerifyAdminCredentials())
                {
                    return;
                }

                SecurityConfig securityConfig = cacheServer.GetSecurityMap();
                if (securityConfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: Unable to load security.ncconf on server '" + server + "'. Check that the file exists, is readable and contains valid XML.");
                    return;
                }
                // Users take precedence over groups, and only the first entry of each is used to
                // derive the DN.
                if (securityConfig.Administrator?.Users != null && securityConfig.Administrator.Users.Length > 0)
                {
                    this._dn = ToolsUtil.GetDNOfUser(securityConfig.Administrator.Users[0]);
                }
                else if (securityConfig.Administrator?.Groups != null && securityConfig.Administrator.Groups.Length > 0)
                {
                    this._dn = ToolsUtil.GetDNOfGroup(securityConfig.Administrator.Groups[0]);
                }
                else
                {
                    this._dn = string.Empty;
                }

                // A false result has already written its own error, so the loop continues to the
                // next server.
                if (DisableSecurityTask())
                {
                    OutputProvider.WriteLine("Info: NCache security successfully disabled on " + server + ".");
                }
            }
            return;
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
                TOOLNAME = "Disable-NCacheSecurity";
                DisableNCacheSecurity();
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
