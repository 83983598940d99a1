/*
 * PowerShell cmdlets that manage a cache server node over RPC. One cmdlet configures node
 * security: it enables or disables security, and adds or removes LDAP domain users. The other two
 * start or stop a web management process on one or more servers. Each cmdlet does its work in
 * BeginProcessing, which installs a PowerShell output console, renames the tool, and runs the main
 * routine. The security tasks share one flow: validate parameters, verify the admin's credentials,
 * fetch the node's SecurityConfig with GetSecurityMap, edit it, and send it back with
 * UpdateSecurity. The start/stop cmdlets resolve a server list and port, then call the server for
 * each entry; errors are mostly written to the output provider rather than thrown.
 */
namespace Alachisoft.NCache.Automation.ToolsBase
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management.Automation;
    using System.Data.SqlClient;
    using System.Xml.Serialization;
    using System.Security.Cryptography;
    using Alachisoft.NCache.Runtime.Exceptions;
    using Alachisoft.NCache.Automation.ToolsOutput;
    using Alachisoft.NCache.Management;
    using Alachisoft.NCache.Common;
    using Alachisoft.NCache.Management.ServiceControl;
    using Alachisoft.NCache.Automation.ToolsParametersBase;
    using Alachisoft.NCache.Tools.Common;
    using Alachisoft.NCache.Automation.Util;

    /// <summary>
    /// Tags the user operation AddOrRemoveUserTask is running. The code only compares against
    /// AddUser; any other value takes the removal branch.
    /// </summary>
    enum OperationType
    {
        EnableSecurity,
        DisableSecurity,
        AddUser,
        RemoveUser
    }

    [Cmdlet(VerbsCommon.Add, "NodeSecurity")]
    public class ConfigureNodeSecurityBase : ConfigureNodeSecurityParameters, IConfiguration
    {
        /// <summary>
        /// Passed to PrintLogo. BeginProcessing replaces it with the cmdlet name before the logo is
        /// printed, so this default shows only when ConfigureNodeSecurity runs without
        /// BeginProcessing.
        /// </summary>
        private string TOOLNAME = "ConfigureNodeSecurity Tool";
        /// <summary>
        /// One RPC client shared by every task. Each task sets ServerName and Port just before
        /// GetCacheServer, so the node contacted is whatever NodeName and Port hold at that moment.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService(string.Empty);
        /// <summary>
        /// Filled from NewUser by AddOrRemoveUserTask and read by AddUsers.
        /// </summary>
        List<User> _newUsers = new List<User>();
        /// <summary>
        /// Filled from DeleteUser by AddOrRemoveUserTask and read by RemoveUsers.
        /// </summary>
        List<string> _usersToremove = new List<string>();
        private OperationType _opType;

        /// <summary>
        /// Lock taken while AddUsers and RemoveUsers rebuild the Administrator.Users array of a
        /// fetched config.
        /// </summary>
        object _syncSecurityMap = new object();


        /// <summary>
        /// Makes sure that the machine has NCache installed.
        /// </summary>
        /// <returns> false, if NCache is not installed.</returns>
        public bool ValidateParameters()
        {
            // A false result makes ConfigureNodeSecurity return before printing the logo or
            // running any task.
            return ToolsUtil.IsNcacheInstalled(OutputProvider);
        }

        /// <summary>
        /// Validates the parameters and enables security on the specified node
        /// </summary>
        private void EnableSecuritytask()
        {
            // The checks run in a fixed order and the first failure returns, so only one error is
            // reported per run.
            if (string.IsNullOrEmpty(DomainController))
            {
                OutputProvider.WriteErrorLine("Error: Domain controller not specified.");
                return;
            }

            if (NodeName == string.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Node name not specified.");
                return;
            }
            if (string.IsNullOrEmpty(AdminUserID))
            {
                OutputProvider.WriteErrorLine("Error: Admin not specified.");
                return;
            }
            if (string.IsNullOrEmpty(AdminPassword))
            {
                OutputProvider.WriteErrorLine("Error: Password not specified.");
                return;
            }
            // A failed local admin check does not stop the run here. The flag is passed on, and
            // EnableSecurityOnNode falls back to the node-administrator check when the edited
            // config has security enabled.
            bool invalidLocalAdmin = false;
            if (!UserVerfication.IsAdmin(NodeName, AdminUserID, AdminPassword))
            {
                invalidLocalAdmin = true;
            }
            if (EnableSecurityOnNode(invalidLocalAdmin))
            {
                OutputProvider.WriteLine("Info: Node security successfully enabled.");
            }
        }

        private ICacheServer GetCacheServer()
        {
            // The target is set on the shared client. The call waits up to 30 seconds.
            NCache.ServerName = NodeName;
            NCache.Port = Port;
            try
            {
               return NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);
            }
            catch (Exception)
            {
                // Any connection failure becomes null, so the caller reports "could not be
                // contacted" instead of the exception text.
                return null;
            }
        }

        /// <summary>
        /// Maps the switches onto Enabled. If both are set, DisableSecurity wins because it is
        /// applied second. If neither is set, the stored value is kept.
        /// </summary>
        private void UpdateSecurityConfig(SecurityConfig securityConfig)
        {
            if (EnableSecurity)
            {
                securityConfig.Enabled = true;
            }
            if (DisableSecurity)
            {
                securityConfig.Enabled = false;
            }
        }
        private void UpdateLdapUsers(SecurityConfig securityConfig)
        {
            // The primary controller is replaced only when one was given; otherwise the stored one
            // stays.
            if (!string.IsNullOrEmpty(DomainController))
            {
                securityConfig.DomainController = new DomainController()
                {
                    DomainControllerName = DomainController,
                    Port = DomainControllerPort
                };
            }
            if (!string.IsNullOrEmpty(SecondaryLdap))
            {
                    securityConfig.SecondaryDomainController = new DomainController()
                    {
                        DomainControllerName = SecondaryLdap,
                        Port = SecondaryLdapPort
                    };
                
            }
            else
            {
                    // With no secondary given on this run, any stored secondary controller is
                    // cleared from the config.
                    securityConfig.SecondaryDomainController = null;
            }
        }

        private bool EnableSecurityOnNode(bool invalidLocalAdmin)
        {
            try
            {
                // Goes through GetCacheServer, so an unreachable node yields null here rather than
                // an exception.
                ICacheServer server = GetCacheServer();
                if(server == null)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return false;
                }
                // The user list is captured before the switches and LDAP settings are applied. The
                // permission check below uses Enabled after UpdateSecurityConfig has run. Example:
                // the local admin check failed and only EnableSecurity is set. Enabled becomes
                // true, so the node-administrator check decides.
                SecurityConfig securityConfig = server.GetSecurityMap();
                // The empty default lets a config with no users reach the "no domain users" error
                // below instead of failing on null.
                User[] users = new User[0];

                if (securityConfig.Administrator.Users != null)
                {
                    users = securityConfig.Administrator.Users;
                }
                UpdateSecurityConfig(securityConfig);
                UpdateLdapUsers(securityConfig);

                bool isSecurityEnabled = securityConfig.Enabled;

                if (invalidLocalAdmin)
                {
                    if (isSecurityEnabled)
                    {
                        if (!UserVerfication.VerifyNodeAministrator(NodeName, AdminUserID, AdminPassword))
                        {
                            OutputProvider.WriteErrorLine("Error: You do not have sufficient permissions to perform this operation.");
                            return false;
                        }
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine("Error: You do not have sufficient permissions to perform this operation.");
                        return false;
                    }
                }          

                // Security cannot be enabled until at least one domain user exists. The edited
                // config is sent only after this check, so a refusal leaves the node unchanged.
                if (users == null || users.Length < 1)
                {
                    OutputProvider.WriteErrorLine("Error: Cannot enable security with no domain users added. Please add at least one domain user.");
                    return false;
                }
                else
                {

                    // Uses the one-argument UpdateSecurity overload. The user tasks use the
                    // four-argument form.
                    server.UpdateSecurity(securityConfig);
                }
                return true;
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
                return false;
            }
        }

       

        /// <summary>
        /// Validates the parameters and disables security on the specified node
        /// </summary>
        private void DisableSecurityTask()
        {
            // Unlike enabling, disabling requires VerifyNodeAministrator to pass; there is no
            // local admin check first.
            if (NodeName == string.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Node name not specified.");
                return;
            }
            if (string.IsNullOrEmpty(AdminUserID))
            {
                OutputProvider.WriteErrorLine("Error: User name not specified.");
                return;
            }
            if (string.IsNullOrEmpty(AdminPassword))
            {
                OutputProvider.WriteErrorLine("Error: Password not specified.");
                return;
            }
            if (string.IsNullOrEmpty(DomainController))
            {
                OutputProvider.WriteErrorLine("Error: Domain controller not specified. ");
                return;
            }

            //verify the user is admin of the current machine    
            if (!UserVerfication.VerifyNodeAministrator(NodeName, AdminUserID, AdminPassword))
            {
                OutputProvider.WriteErrorLine("Error: You do not have sufficient permissions to perform this operation.");
                return;
            }

            if (DisableSecurityOnNode())
            {
                OutputProvider.WriteLine("Info: Node security successfully disabled.");
            }
        }

        /// <summary>
        /// Disables security on nodes and notify users if any error occured
        /// </summary>
        /// <returns></returns>
        private bool DisableSecurityOnNode()
        {
            try
            {
                // Connects directly instead of through GetCacheServer, so a connection failure
                // surfaces as the exception message in the catch below.
                NCache.ServerName = NodeName;
                NCache.Port = Port;
                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);
                SecurityConfig securityConfig = server.GetSecurityMap();
                // Only Enabled is changed here; the domain controller settings from this run are
                // not written. ConfigureNodeSecurity runs enable before disable, so with both
                // switches set the node ends disabled.
                UpdateSecurityConfig(securityConfig);
                server.UpdateSecurity(securityConfig);
                return true;
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
                return false;
            }
        }


        private void AddOrRemoveUserTask(OperationType opType)
        {
            _opType = opType;
            // Both NewUser and DeleteUser are read into their lists whatever opType is. Only the
            // list matching opType is checked next.
            if (NewUser.Length > 0)
            { _newUsers.Add(new User(NewUser, NewUserDN)); }
            if (DeleteUser.Length > 0)
            { _usersToremove.Add(DeleteUser); }
			
            // Example: the AddUser switch with NewUser "alice" gives one entry and passes. The
            // RemoveUser switch with an empty DeleteUser reports "User name to remove not
            // specified".
            if (opType == OperationType.AddUser)
            {
                if (_newUsers.Count < 1)
                {
                    OutputProvider.WriteErrorLine("Error: New user name not specified.");
                    return;
                }
            }
            else if (_usersToremove.Count < 1)
            {
                OutputProvider.WriteErrorLine("Error: User name to remove not specified.");
                return;
            }

            if (string.IsNullOrEmpty(AdminUserID))
            {
                OutputProvider.WriteErrorLine("Error: User name not specified.");
                return;
            }
            if (string.IsNullOrEmpty(AdminPassword))
            {
                OutputProvider.WriteErrorLine("Error: User password not specified.");
                return;
            }
            if (string.IsNullOrEmpty(DomainController))
            {
                OutputProvider.WriteErrorLine("Error: Domain controller not specified.");
                return;
            }
            //verify the user who is performing this operation is node administrator
            if (!UserVerfication.VerifyNodeAministrator(NodeName, AdminUserID, AdminPassword))
            {
                OutputProvider.WriteErrorLine("Error: You do not have sufficient permissions to perform this operation.");
                return;
            }

            // The new user's credentials are checked against the primary and secondary
            // controllers. The result says which one accepted them, and None aborts before any
            // server change.
            if (_opType == OperationType.AddUser)
            {
                //Verifying user for new Domain Contoller
                DomainControllerType accountUtilType=UserVerfication.VerifyUser(NodeName, NewUser, NewUserPassword, NewUserDN, DomainController, DomainControllerPort, SecondaryLdap, SecondaryLdapPort);
                switch (accountUtilType)
                {
                    case DomainControllerType.Primary:
                        OutputProvider.WriteLine("Successfully verified using primary controller");
                        break;
                    case DomainControllerType.Secondary:
                        OutputProvider.WriteLine("Successfully verified using secondary controller");
                        break;
                    case DomainControllerType.None:
                        OutputProvider.WriteErrorLine("Error: New user credentials are not valid. ");
                        return;
                }

                if (AddUsers())
                {
                    OutputProvider.WriteLine("Info: User added successfully.");
                }
            }
            else
            {
                if (RemoveUsers())
                {
                    OutputProvider.WriteLine("Info: User removed successfully.");
                }
            }
        }


        /// <summary>
        /// Matches ids case-insensitively through ToLower and returns the first match, or null.
        /// Example: "Alice" finds a stored "alice"; an empty array gives null.
        /// </summary>
        private User GetUser(User[] users, string userId)
        {
            foreach (User user in users)
            {
                if (user.Id.ToLower() == userId.ToLower())
                {
                    return user;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether userToRemove is present in users, matched as in GetUser. The passed
        /// array is not modified.
        /// </summary>
        private bool RemoveUserById(User[] users, string userToRemove)
        {
            bool operationStatus = false;
            User user = GetUser(users, userToRemove);
            List<User> _users = users.ToList<User>();
            if (user != null)
            {
                _users.Remove(user);
                operationStatus = true;
            }
            return operationStatus;
        }


        /// <summary>
        /// Removes users from the node's security configuration
        /// </summary>
        private bool RemoveUsers()
        {
            try
            {
                NCache.ServerName = NodeName;
                NCache.Port = Port;
                bool isSecurityEnabled;
                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);
                // Read before any edit and used below to refuse removing the last user while
                // security is on.
                isSecurityEnabled = server.IsSecurityEnabled();
                SecurityConfig securityConfig = server.GetSecurityMap();
                
                User[] currentUsers = null;
                string encryptedPassword = null;
                lock (_syncSecurityMap)
                {
                    currentUsers = securityConfig.Administrator.Users;
                    List<User> users = new List<User>();
                    if (currentUsers != null)
                    {
                        users = currentUsers.ToList<User>();

                        // An id that is not found aborts the whole operation before
                        // UpdateSecurity, so no partial removal reaches the server.
                        foreach (string user in _usersToremove)
                        {
                            if (!RemoveUserById(currentUsers, user))
                            {
                                OutputProvider.WriteErrorLine("Error: User does not exist.");
                                return false;
                            }
                            else
                            {
                                // Lookups use the original array while removal works on the list
                                // copy, so each id resolves against the config as fetched.
                                users.Remove(GetUser(currentUsers, user));
                            }
                        }

                        // Example: stored users [a, b] with "B" to remove give [a], which is
                        // written back into the config.
                        currentUsers = users.ToArray();
                        securityConfig.Administrator.Users = currentUsers;
                    }
                }

                // Keeps an enabled node from being left with no users. Example: security is on
                // with one user, and removing that user leaves Length 0, so the request is
                // refused.
                if (isSecurityEnabled && currentUsers.Length < 1)
                {
                    OutputProvider.WriteErrorLine("Unable to remove last user as security is enabled. Kindly disable security to remove last user.", NCache.ServerName);
                    return false;
                }

                // The four-argument overload is sent the encrypted values; the last argument is
                // true here, while AddUsers passes WriteToServiceConfig.
                server.UpdateSecurity(securityConfig, EncryptionUtil.Encrypt(encryptedPassword), EncryptionUtil.Encrypt(AdminPassword), true);

                return true;
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds users to the node's security configuration
        /// </summary>
        private bool AddUsers()
        {
            try
            {
                NCache.ServerName = NodeName;
                NCache.Port = Port;

                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);
                server.IsSecurityEnabled();

                SecurityConfig securityConfig = server.GetSecurityMap();
                User[] currentUsers = null;
                string encryptedPassword = null;

                lock (_syncSecurityMap)
                {
                    // The ?? substitutes an empty array, so the first user can be added to a
                    // config that has none.
                    currentUsers = securityConfig.Administrator.Users ?? new User[0];
                    if (currentUsers != null)
                    {
                        foreach (User user in _newUsers)
                        {
                            // A user whose id already exists (case-insensitive) is skipped without
                            // an error, and the stored entry with its DN is kept. Example: stored
                            // "alice" plus a new "ALICE" leaves one entry and still reports
                            // success.
                            if (GetUser(currentUsers, user.Id) == null)
                            {
                                List<User> users = currentUsers.ToList<User>();
                                users.Add(user);
                                currentUsers = users.ToArray();
                            }
                            encryptedPassword = user.Id;
                        }
                        
                        securityConfig.Administrator.Users = currentUsers;
                    }
                }

                // With no password for the new user, the last UpdateSecurity argument is forced to
                // false. This also changes the WriteToServiceConfig property on this instance.
                if (string.IsNullOrEmpty(NewUserPassword))
                {
                    WriteToServiceConfig = false;
                }
                server.UpdateSecurity(securityConfig, EncryptionUtil.Encrypt(encryptedPassword), EncryptionUtil.Encrypt(NewUserPassword), WriteToServiceConfig);
                return true;
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine(("Error :" + e.Message));
                return false;
            }
        }

        /// <summary>
        /// Perform the specific operation for this tool.
        /// </summary>
        public void ConfigureNodeSecurity()
        {
            //first Validate Parameters
            if (!ValidateParameters())
                return;

            // The logo is printed only after the install check passes.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            // Stays true only if none of the four switches is set. Otherwise every set switch runs
            // in turn (enable, disable, add, remove), each reporting its own errors.
            bool errorFlag = true;

            if (EnableSecurity)
            {
                errorFlag = false;
                EnableSecuritytask();
            }

            if (DisableSecurity)
            {
                errorFlag = false;
                DisableSecurityTask();
            }

            if (AddUser)
            {
                errorFlag = false;
                AddOrRemoveUserTask(OperationType.AddUser);
            }

            if (RemoveUser)
            {
                errorFlag = false;
                AddOrRemoveUserTask(OperationType.RemoveUser);
            }
            
            
            if(errorFlag)
            {
                OutputProvider.WriteErrorLine("Error: Mandatory argument(s) missing or invalid.");
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser takes a ref object, and `this` cannot be passed by ref, so it goes
            // through a local that points at this instance. The parser fills its properties.
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        protected override void BeginProcessing()
        {
            try
            {
                // Must be set before ConfigureNodeSecurity, because every message goes through
                // OutputProvider.
                base.OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-NodeSecurity Cmdlet";
                ConfigureNodeSecurity();

            }
            catch (Exception ex)
            {
                // Anything escaping the tasks is written as an error line, not rethrown to
                // PowerShell.
                base.OutputProvider.WriteErrorLine(ex);
                return;
            }
        }

        /// <summary>
        /// Empty: all the work happens once in BeginProcessing, whatever pipeline input arrives.
        /// </summary>
        protected override void ProcessRecord()
        {

        }
    }

    [Cmdlet(VerbsLifecycle.Start, "NCacheWebManagementProcess")]
    public class StartNCacheWebManagementProcessBase : StartNCacheWebManagementProcessParameters, IConfiguration
    {
        #region Private Fields
        private string TOOLNAME = "StartNCacheWebManagementProcess Tool";
        /// <summary>
        /// Created in ApplyParameters and disposed at the end of StartProcess, so each run builds a
        /// new one.
        /// </summary>
        private NCacheRPCService NCache;
        private string[] servers;
        #endregion

        #region Private methods
        private void ApplyParameters()
        {
            this.NCache = new NCacheRPCService(string.Empty);
            // With no Server given, the local machine is the only target. Otherwise the value is
            // split on commas: "a,b" gives ["a", "b"].
            if (string.IsNullOrEmpty(base.Server))
            {
                servers = new string[1];
                servers[0] = Environment.MachineName;
            }
            else servers = base.Server.Split(',');

            NCache.Port = base.Port;
            // -1 stands for "port not given". The default is the TCP or HTTP port, chosen by
            // UseTcp.
            if (NCache.Port == -1)
            {
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }
            ToolsUtil.PrintLogo(base.OutputProvider, base.printLogo, TOOLNAME);
        }

        /// <summary>
        /// Connect to specified cache server and starts the NCacheWebManagementProcess
        /// </summary>
        private void StartProcess()
        {
            string errorMsg = string.Empty;
            ICacheServer server = null;
            try
            {
                // Each server has its own try block, so a failure on one is reported and the loop
                // moves on to the next.
                foreach (string instance in servers)
                {
                    try
                    {
                        NCache.ServerName = instance;
                        server = NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);

                        // The cluster IP returned by the server is used only to name it in the
                        // progress message.
                        errorMsg = server.GetClusterIP();
                        OutputProvider.WriteLine("Starting NCacheWebManagementProcess on server {0}:{1} ...", errorMsg, NCache.Port);

                        // The user id and password are encrypted with EncryptionUtil before they
                        // go over RPC.
                        server.StartNCacheWebManagementProcess(EncryptionUtil.Encrypt(UserId), EncryptionUtil.Encrypt(base.Password));
                        OutputProvider.WriteLine("QuaroTix has been started successfully.\n");
                    }
                    catch (Exception ex)
                    {
                        OutputProvider.WriteErrorLine("Error : {0}", ex.Message);
                    }
                    finally
                    {
                        // Each server connection is disposed after its attempt, whether it
                        // succeeded or not.
                        if (server != null)
                        {
                            server.Dispose();
                        }
                    }
                }
            }
            catch (ManagementException ex) { OutputProvider.WriteErrorLine(ex.ToString()); return; }
            catch (Exception e) { OutputProvider.WriteErrorLine("Error : {0}", e.Message);  OutputProvider.WriteErrorLine(e.ToString()); return; }
            finally
            {
                // The shared client is disposed after all servers are handled, even when the loop
                // exits through an exception.
                if (NCache != null)
                { 
                    NCache.Dispose();
                }
            }
        }

        #endregion

        #region Public methods

        public void StartNCacheWebManagementProcess()
        {
            try
            {
                // ApplyParameters must run first: it creates the client and the server list that
                // StartProcess reads.
                ApplyParameters();
                StartProcess();
            }
            catch
            {
                throw;
            }
        }
        protected override void BeginProcessing()
        {
            try
            {
                // The output console is installed before any parameter handling, because
                // ApplyParameters prints the logo through it.
                base.OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Start-NCacheWebManagementProcess Cmdlet";
                StartNCacheWebManagementProcess();

            }
            catch (Exception ex)
            {
                base.OutputProvider.WriteErrorLine(ex);
                return;
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        public bool ValidateParameters()
        {
            return false;
        }
        #endregion
    }

    [Cmdlet(VerbsLifecycle.Stop, "NCacheWebManagementProcess")]
    public class StopNCacheWebManagementProcessBase : StopNCacheWebManagementProcessParameters, IConfiguration
    {
        #region Private Fields
        private string TOOLNAME = "StopNCacheWebManagementProcess Tool";
        private NCacheRPCService NCache;
        private string[] servers;
        #endregion

        #region Private methods
        private void ApplyParameters()
        {
            // A new client is created for each run, since StopProcess disposes it at the end.
            this.NCache = new NCacheRPCService(string.Empty);
            if (string.IsNullOrEmpty(base.Server))
            {
                servers = new string[1];
                servers[0] = Environment.MachineName;
            }
            else servers = base.Server.Split(',');

            NCache.Port = base.Port;
            // -1 means no port was given, so the default TCP or HTTP port is chosen through
            // UseTcp.
            if (NCache.Port == -1)
            {
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }
            ToolsUtil.PrintLogo(base.OutputProvider, base.printLogo, TOOLNAME);
        }

        /// <summary>
        /// Connect to specified cache server and stops the NCacheWebManagementProcess
        /// </summary>
        private void StopProcess()
        {
            string errorMsg = string.Empty;
            ICacheServer server = null;
            try
            {
                // Same per-server loop as the start cmdlet: errors are reported per server and the
                // loop continues.
                foreach (string instance in servers)
                {
                    try
                    {
                        NCache.ServerName = instance;
                        server = NCache.GetCacheServer(new TimeSpan(0, 0, 30), true);

                        errorMsg = server.GetClusterIP();
                        OutputProvider.WriteLine("Stopping NCacheWebManagementProcess on server {0}:{1} ...", errorMsg, NCache.Port);

                        // The boolean result separates a process that was stopped from one that
                        // was not running.
                        if (server.StopNCacheWebManagementProcess(EncryptionUtil.Encrypt(UserId), EncryptionUtil.Encrypt(base.Password)))
                        {
                            OutputProvider.WriteLine("QuaroTix has been stopped successfully.\n");
                        }
                        else
                        {
                            OutputProvider.WriteErrorLine("QuaroTix is already stopped.\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        OutputProvider.WriteErrorLine("Error : {0}", ex.Message);
                    }
                    finally
                    {
                        // Each server connection is disposed after its attempt.
                        if (server != null)
                        {
                            server.Dispose();
                        }
                    }
                }
            }
            catch (ManagementException ex) { OutputProvider.WriteErrorLine(ex.ToString()); return; }
            catch (Exception e) { OutputProvider.WriteErrorLine("Error : {0}", e.Message); OutputProvider.WriteErrorLine(e.ToString()); return; }
            finally
            {
                // No null check: StopProcess is called only after ApplyParameters has created the
                // client.
                NCache.Dispose();
            }
        }

        private void StopNCacheWebManagementProcess()
        {
            try
            {
                // ApplyParameters must run before StopProcess to build the client, the server list
                // and the port.
                ApplyParameters();
                StopProcess();
            }
            catch
            {
                throw;
            }
        }

        #endregion

        #region Public methods

        protected override void BeginProcessing()
        {
            try
            {
                // The output console is installed before anything is printed. Exceptions escaping
                // the stop routine are written as error lines.
                base.OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Stop-NCacheWebManagementProcess Cmdlet";
                StopNCacheWebManagementProcess();

            }
            catch (Exception ex)
            {
                base.OutputProvider.WriteErrorLine(ex);
                return;
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        public bool ValidateParameters()
        {
            return false;
        }
        #endregion
    }

}
