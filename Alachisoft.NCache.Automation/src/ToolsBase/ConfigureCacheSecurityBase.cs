/*
 * Turns cache security on or off and adds or removes authorized users in a cache's server
 * configuration, either as a PowerShell cmdlet or as a command-line tool. ConfigureCacheSecurity
 * first checks the cluster configuration, then runs each requested task in a fixed order: enable,
 * disable, add user, remove user. Each task validates its parameters and checks that the caller
 * administers the target server. A worker method then fetches the cache's configuration from that
 * server, edits its security section, bumps ConfigVersion and registers the edited config again on
 * the configured nodes. All workers share one NCache RPC object whose ServerName is overwritten as
 * they walk the nodes, so each worker resets ServerName and Port before it starts.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Security;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Security.Config;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using User = Alachisoft.NCache.Common.User;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Registered as Add-CacheSecurity, yet one invocation can also disable security or remove
    /// users, depending on which switches are set.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "CacheSecurity")]
    public class ConfigureCacheSecurityBase : ConfigureCacheSecurityParameters, IConfiguration
    {
        /// <summary>
        /// Records which user operation AddOrRemoveUserTask is running, so its later branch picks
        /// add or remove.
        /// </summary>
        private OperationType _opType;
        /// <summary>
        /// Printed with the logo; BeginProcessing replaces it with the cmdlet name.
        /// </summary>
        private string TOOLNAME = "ConfigureCacheSecurity";
        /// <summary>
        /// One RPC client is reused for every server contacted, and its ServerName is rewritten for
        /// each node, so a method must set ServerName and Port before its first GetCacheServer.
        /// </summary>
        private CacheService NCache = new NCacheRPCService("");

        /// <summary>
        /// Users queued for adding; AddUsers appends every entry but checks only the first for
        /// duplicates.
        /// </summary>
        private List<User> _newUsers = new List<User>();
        /// <summary>
        /// Ids queued for removal; RemoveUsers acts only on the first entry.
        /// </summary>
        private List<string> _usersToRemove = new List<string>();

        /// <summary>
        /// Validates the enable request, then delegates to EnableSecurityOnCache. A failed check
        /// prints an error and returns before any server is contacted, and any exception from the
        /// worker is reduced to its message.
        /// </summary>
        public void EnableSecuritytask()
        {
            try
            {
                if (string.IsNullOrEmpty(Name))
                {
                    OutputProvider.WriteErrorLine("Error: Cache name not specified. ");
                    return;
                }

                if (Server == string.Empty)
                {
                    OutputProvider.WriteErrorLine("Error: Server name not specified. ");
                    return;
                }

                if (string.IsNullOrEmpty(UserId))
                {
                    OutputProvider.WriteErrorLine("Error: User name not specified.");
                    return;
                }

                if (string.IsNullOrEmpty(Password))
                {
                    OutputProvider.WriteErrorLine("Error: Password not specified.");
                    return;
                }

                if (DomainController == string.Empty)
                {
                    OutputProvider.WriteErrorLine("Error: Domain controller not specified. ");
                    return;
                }
                // The caller's credentials must grant node-administrator rights on Server before
                // any configuration is read.
                if (!UserVerfication.VerifyNodeAministrator(Server, UserId, Password))
                {
                    OutputProvider.WriteErrorLine(
                        "Error: You do not have sufficient permissions to perform this operation. ");
                    return;
                }
                // A zero Port falls back to 8250 before the worker connects.
                if (Port == 0)
                    Port = 8250;

                EnableSecurityOnCache();

                OutputProvider.WriteLine("Info: Cache security successfully enabled. ");
            }
            catch (Exception exp)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exp.Message);
            }
        }

        /// <summary>
        /// Fetches the cache config from Server, requires at least one user to be configured
        /// already, marks security enabled with the domain controller settings and pushes the
        /// result to the nodes. Exceptions propagate to EnableSecuritytask, which prints their
        /// message.
        /// </summary>
        private void EnableSecurityOnCache()
        {
            try
            {
                NCache.ServerName = Server;
                NCache.Port = Port;

                ICacheServer server = null;
                try
                {
                    // Waits up to 30 seconds. If the service cannot be reached, an error is
                    // printed and the method returns normally instead of throwing.
                    server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception ex)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                CacheServerConfig serverconfig = server.GetNewConfiguration(Name);

                if (serverconfig == null)
                    throw (new Exception("'Client.ncconf not found or does not contain server information."));
                // Security can only be enabled once a user exists. Within a single invocation
                // ConfigureCacheSecurity runs enable before add, so the user must come from an
                // earlier invocation.
                if (serverconfig.CacheSettings.Security == null)
                {
                    throw (new Exception("Please specify a user(s) before enabling security."));
                }
                if (serverconfig.CacheSettings.Security.Users.Length == 0)
                {
                    throw (new Exception("Please specify a user(s) before enabling security."));
                }
                serverconfig.CacheSettings.Security.Enabled = true;

                if (!string.IsNullOrEmpty(DomainController))
                {
                    serverconfig.CacheSettings.Security.DomainController.DomainControllerName = DomainController;
                    serverconfig.CacheSettings.Security.DomainController.Port = DomainControllerPort;
                }

                // Without a secondary LDAP value, the secondary controller name is blanked, which
                // drops any secondary that was stored before.
                if (!string.IsNullOrEmpty(SecondaryLdap))
                {
                    serverconfig.CacheSettings.Security.SecondaryDomainController.DomainControllerName = SecondaryLdap;
                    serverconfig.CacheSettings.Security.SecondaryDomainController.Port = SecondaryLdapPort;
                }
                else
                {
                    serverconfig.CacheSettings.Security.SecondaryDomainController.DomainControllerName = string.Empty;
                }



                try
                {
                    byte[] encryptedUser = null;
                    byte[] encryptedPassword = null;
                    // The task's checks guarantee that both values are non-empty here, so both are
                    // encrypted and passed with every RegisterCache call below.
                    if (UserId != string.Empty && Password != string.Empty)
                    {
                        encryptedUser = EncryptionUtil.Encrypt(UserId);
                        encryptedPassword = EncryptionUtil.Encrypt(Password);
                    }

                    // Bumped once, before the loop, so every node receives the same version.
                    serverconfig.ConfigVersion++;
                    // For any topology other than local-cache, the config is registered on each
                    // node listed in the deployment. A node that fails is reported and the loop
                    // moves on to the next one.
                    if (serverconfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                    {
                        foreach (Address nodeAddress in serverconfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            // Points the shared RPC object at this node; the same Port is used for
                            // every node.
                            NCache.ServerName = nodeAddress.IpAddress.ToString();
                            try
                            {
                                server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                OutputProvider.WriteLine("Enabling security on '{0}'.", NCache.ServerName);
                                server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                            }
                            catch (Exception ex)
                            {
                                OutputProvider.WriteErrorLine("Failed to enable security on '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            }

                        }
                    }

                    // Registers once more through the server object obtained last: the initial
                    // Server for a local cache, otherwise the last node reached in the loop. For
                    // example, with nodes A and B the config is registered on A, then B, then B
                    // again. A failure here is not caught per node.
                    server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                }
                catch (Runtime.Exceptions.SecurityException)
                {
                    throw (new Exception("Please provide user name and password."));
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so EnableSecuritytask prints the message.
                throw;
            }
        }

        /// <summary>
        /// Runs the same checks as EnableSecuritytask, then DisableSecurityOnCache; the domain
        /// controller is required here even though disabling only clears it.
        /// </summary>
        public void DisableSecurityTask()
        {
            try
            {
                if (string.IsNullOrEmpty(Name))
                {
                    OutputProvider.WriteErrorLine("Error: Cache name not specified. ");
                    return;
                }

                if (Server == string.Empty)
                {
                    OutputProvider.WriteErrorLine("Error: Server name not specified. ");
                    return;
                }

                if (string.IsNullOrEmpty(UserId))
                {
                    OutputProvider.WriteErrorLine("Error: User name not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(Password))
                {
                    OutputProvider.WriteErrorLine("Error: Password not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(DomainController))
                {
                    OutputProvider.WriteErrorLine("Error: Domain controller not specified. ");
                    return;
                }
                if (!UserVerfication.VerifyNodeAministrator(Server, UserId, Password))
                {
                    OutputProvider.WriteErrorLine(
                        "Error: You do not have sufficient permissions to perform this operation. ");
                    return;
                }
                if (Port == 0)
                    Port = 8250;
                DisableSecurityOnCache();
                OutputProvider.WriteLine("Info: Cache security successfully disabled. ");
            }
            catch (Exception exp)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exp.Message);
            }
        }

        /// <summary>
        /// Clears the enabled flag and the primary domain controller name, then registers the
        /// config the same way as the enable path. The user list is left as it is, so security can
        /// be enabled again later without adding users. If the config is missing, has no security
        /// section or is already disabled, nothing is changed or sent.
        /// </summary>
        private void DisableSecurityOnCache()
        {
            try
            {
                NCache.ServerName = Server;
                NCache.Port = Port;

                
                // Unlike the enable path, a connection failure here throws and is reported by
                // DisableSecurityTask.
                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                CacheServerConfig serverconfig = server.GetNewConfiguration(Name);
                if (serverconfig != null && serverconfig.CacheSettings.Security != null && serverconfig.CacheSettings.Security.Enabled)
                {
                    serverconfig.CacheSettings.Security.Enabled = false;
                    serverconfig.CacheSettings.Security.DomainController.DomainControllerName = "";

                    try
                    {
                        byte[] encryptedUser = null;
                        byte[] encryptedPassword = null;
                        if (UserId != "" && Password != "")
                        {
                            encryptedUser = EncryptionUtil.Encrypt(UserId);
                            encryptedPassword = EncryptionUtil.Encrypt(Password);
                        }

                        // As with enabling, the version is bumped once and the same config goes to
                        // every configured node, then again through the last server object
                        // obtained.
                        serverconfig.ConfigVersion++;
                        if (serverconfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                        {
                            foreach (Address nodeAddress in serverconfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                            {
                                NCache.ServerName = nodeAddress.IpAddress.ToString();
                                try
                                {
                                    server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                    OutputProvider.WriteLine("Disabling security on '{0}'.", NCache.ServerName);
                                    server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                                }
                                catch (Exception ex)
                                {

                                    OutputProvider.WriteErrorLine("Failed to Disable Security on '{0}'. ", NCache.ServerName);
                                    OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                                }

                            }
                        }

                        server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                    }
                    catch (Runtime.Exceptions.SecurityException)
                    {
                        throw (new Exception("Please provide user name and password."));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Validates and runs one user operation. The name in NewUser or DeleteUser is queued
        /// before any check, so the count checks test whether a name was given at all. Adding also
        /// verifies the new user's credentials against the domain controllers before any config
        /// changes.
        /// </summary>
        private void AddOrRemoveUserTask(OperationType opType)
        {
            try
            {
                _opType = opType;

                // NewUser and DeleteUser are both queued whatever opType is; only the list that
                // matches opType is used afterwards.
                if (NewUser.Length > 0)
                {
                    _newUsers.Add(new User() { Id = NewUser, DN = NewUserDN });
                }

                if (DeleteUser.Length > 0)
                {
                    _usersToRemove.Add(DeleteUser);
                }

                if (opType == OperationType.AddUser)
                {
                    if (_newUsers.Count < 1)
                    {
                        OutputProvider.WriteErrorLine("Error: New user name not specified. ");
                        return;
                    }
                }
                else
                {
                    if (_usersToRemove.Count < 1)
                    {
                        OutputProvider.WriteErrorLine("Error: User name to remove not specified. ");
                        return;
                    }
                }


                if (string.IsNullOrEmpty(Server))
                {
                    OutputProvider.WriteErrorLine("Error: Server name not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(UserId))
                {
                    OutputProvider.WriteErrorLine("Error: User name not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(Password))
                {
                    OutputProvider.WriteErrorLine("Error: User password not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(DomainController))
                {
                    OutputProvider.WriteErrorLine("Error: Domain controller not specified. ");
                    return;
                }
                if (string.IsNullOrEmpty(Name))
                {
                    OutputProvider.WriteErrorLine("Error: Cache name not specified. ");
                    return;
                }


                if (!UserVerfication.VerifyNodeAministrator(Server, UserId, Password))
                {
                    OutputProvider.WriteErrorLine(
                        "Error: You do not have sufficient permissions to perform this operation. ");
                    return;
                }

                // VerifyUser reports which domain controller accepted the new user's credentials;
                // None stops here, before the config is fetched.
                if (_opType == OperationType.AddUser)
                {
                    switch (
                        UserVerfication.VerifyUser(Server, NewUser, NewUserPassword, NewUserDN, DomainController, DomainControllerPort, SecondaryLdap, SecondaryLdapPort))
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

                    //Add/Remove Operation Info Log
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
            catch (Exception exp)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exp.Message);
            }
        }

        /// <summary>
        /// Rebuilds the user array without the first queued id and registers the result on the
        /// nodes. It prints an error and returns false when the cache or the user does not exist,
        /// or when removing would leave an enabled cache with no users.
        /// </summary>
        private bool RemoveUsers()
        {
            try
            {
                NCache.ServerName = Server;
                NCache.Port = Port;

                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                CacheServerConfig serverconfig = server.GetNewConfiguration(Name);

                if (serverconfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cache does not exist. ");
                    return false;
                }
                // An empty user list means there is nothing to remove.
                if (serverconfig.CacheSettings.Security.Users.Length == 0)
                {
                    OutputProvider.WriteErrorLine("Error: No such user exists.");
                    return false;
                }

                System.Collections.IEnumerator e = serverconfig.CacheSettings.Security.Users.GetEnumerator();

                User[] userarray = null;
                bool flag = true;

                // This first pass only checks that the id exists; flag stays true when no user
                // matches.
                foreach (User u in serverconfig.CacheSettings.Security.Users)
                {
                    if (u.Id != null && u.Id == _usersToRemove[0].ToString())
                    {
                        flag = false;
                        break;
                    }
                }

                if (flag)
                {
                    OutputProvider.WriteErrorLine("Error: No such user exists.");
                    return false;
                }

                // The new array is one slot smaller: removing b from [a, b, c] gives a 2-slot
                // array filled with a and c.
                userarray = new User[serverconfig.CacheSettings.Security.Users.Length - 1];

                int i = 0;

                while (e.MoveNext())
                {
                    User u = (User)e.Current;
                    // Null entries are skipped, and entries with a null Id are copied as empty
                    // users.
                    if (u != null)
                    {
                        if (u.Id == null || _usersToRemove[0].ToString() != u.Id)
                        {
                            userarray[i] = new User();
                            if (u.Id != null)
                            {
                                userarray[i].Id = u.Id;
                                userarray[i].DN = u.DN;
                            }
                            i++;
                        }
                    }
                }

                // With security enabled, removing the only user (a resulting length of 0) is
                // refused, because enabling requires at least one user.
                if (serverconfig.CacheSettings.Security.Enabled && userarray.Length < 1)
                {
                    OutputProvider.WriteErrorLine("Unable to remove last user as security is enabled. Kindly disable security to remove last user." , NCache.ServerName);
                    return false;
                }

                // Changed only in the local copy until the RegisterCache calls below.
                serverconfig.CacheSettings.Security.Users = userarray;

                try
                {
                    byte[] encryptedUser = null;
                    byte[] encryptedPassword = null;
                    if (UserId != "" && Password != "")
                    {
                        encryptedUser = EncryptionUtil.Encrypt(UserId);
                        encryptedPassword = EncryptionUtil.Encrypt(Password);
                    }

                    // Bumped once so all nodes get the same version; failures on individual nodes
                    // are reported and skipped.
                    serverconfig.ConfigVersion++;
                    if (serverconfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                    {
                        foreach (Address nodeAddress in serverconfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = nodeAddress.IpAddress.ToString();
                            try
                            {
                                server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                OutputProvider.WriteLine("Removing user from '{0}'.", NCache.ServerName);
                                server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                            }
                            catch (Exception ex)
                            {
                                OutputProvider.WriteErrorLine("Failed to Remove User from '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            }

                        }
                    }

                    // Returns true once this final registration succeeds, even if some nodes in
                    // the loop failed.
                    server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                    return true;
                }
                catch (Runtime.Exceptions.SecurityException)
                {
                    throw (new Exception("Error: Please provide user name and password for cache nodes."));
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so AddOrRemoveUserTask prints the message.
                throw;
            }
        }

        /// <summary>
        /// Merges the queued users into the cache's user list and registers the result on the
        /// nodes. A missing Security section is created first. It returns false if the cache does
        /// not exist or if the first queued id is already present.
        /// </summary>
        private bool AddUsers()
        {
            try
            {
                NCache.ServerName = Server;
                NCache.Port = Port;

                ICacheServer server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                CacheServerConfig serverconfig = server.GetNewConfiguration(Name);
                if (serverconfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: cache does not exist. ");
                    return false;
                }
                if (serverconfig.CacheSettings.Security == null)
                {
                    serverconfig.CacheSettings.Security = new Alachisoft.NCache.Config.Dom.Security();
                }

                // With no existing users, the array is built straight from the queue, and no
                // duplicate check is made.
                if (serverconfig.CacheSettings.Security.Users == null || serverconfig.CacheSettings.Security.Users.Length == 0)
                {
                    serverconfig.CacheSettings.Security.Users = new User[_newUsers.Count];
                    int i = 0;

                    foreach (User u in _newUsers)
                    {
                        serverconfig.CacheSettings.Security.Users[i] = new User() { Id = u.Id, DN = u.DN };
                        i++;
                    }
                }
                else
                {
                    System.Collections.IEnumerator e = serverconfig.CacheSettings.Security.Users.GetEnumerator();

                    // Existing users followed by the queue: [a, b] plus [c] gives [a, b, c].
                    User[] userarray = new User[serverconfig.CacheSettings.Security.Users.Length + _newUsers.Count];

                    int i = 0;

                    while (e.MoveNext())
                    {
                        userarray[i] = new User();
                        // A null entry is kept as an empty User, so the copied entries stay in the
                        // same positions.
                        if (e.Current != null)
                        {
                            userarray[i].Id = ((User)e.Current).Id;
                            userarray[i].DN = ((User)e.Current).DN;
                        }

                        // Only the first queued id is compared, and a duplicate aborts before
                        // anything is registered.
                        if (userarray[i].Id != null && _newUsers[0].Id.ToString() == userarray[i].Id)
                        {
                            OutputProvider.WriteErrorLine("Error: New user name already exist.");
                            return false;
                        }

                        i++;
                    }

                    foreach (User u in _newUsers)
                    {
                        userarray[i] = new User() { Id = u.Id, DN = u.DN };
                        i++;
                    }

                    serverconfig.CacheSettings.Security.Users = userarray;
                }
                try
                {
                    byte[] encryptedUser = null;
                    byte[] encryptedPassword = null;
                    if (UserId != "" && Password != "")
                    {
                        encryptedUser = EncryptionUtil.Encrypt(UserId);
                        encryptedPassword = EncryptionUtil.Encrypt(Password);
                    }

                    // Same distribution as the other workers: one version bump, each configured
                    // node in turn, then the last server object again.
                    serverconfig.ConfigVersion++;
                    if (serverconfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                    {
                        foreach (Address nodeAddress in serverconfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = nodeAddress.IpAddress.ToString();
                            try
                            {
                                server = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                OutputProvider.WriteLine("Adding user on '{0}'.", NCache.ServerName);
                                server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                            }
                            catch (Exception ex)
                            {
                                OutputProvider.WriteErrorLine("Failed to Add User on '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            }

                        }
                    }

                    server.RegisterCache(Name, serverconfig, "", true, encryptedUser, encryptedPassword, true);
                    return true;
                }
                catch (Runtime.Exceptions.SecurityException)
                {
                    throw (new Exception("Error: Please provide user name and password for cache nodes."));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The parser fills this object's argument-tagged properties from args; passing by ref
        /// needs a variable, hence obj.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            Object obj = this;
            CommandLineArgumentParser.CommandLineParser(ref obj, args);
        }

        /// <summary>
        /// Shared entry point for both hosts. It fetches the config from Server for
        /// VerifyClusterConfigurations, then runs every task whose switch is set, in the order
        /// enable, disable, add, remove. If no switch is set, it reports missing arguments.
        /// </summary>
        public void ConfigureCacheSecurity()
        {
            bool validateParams = true;
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            NCache.ServerName = Server;
            NCache.Port = Port;
            // Uses Server and Port exactly as given; a failure here propagates out before any task
            // runs.
            ToolsUtil.VerifyClusterConfigurations(NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true).GetNewConfiguration(Name), Name, null);
            if (EnableSecurity)
            {
                validateParams = false;
                EnableSecuritytask();
            }

            if (DisableSecurity)
            {
                validateParams = false;
                DisableSecurityTask();
            }

            if (AddUser)
            {
                validateParams = false;
                AddOrRemoveUserTask(OperationType.AddUser);
            }

            if (RemoveUser)
            {
                validateParams = false;
                AddOrRemoveUserTask(OperationType.RemoveUser);
            }

            if (validateParams)
            {
                OutputProvider.WriteErrorLine("Error: Mandatory argument(s) missing or invalid.");
            }
        }

        /// <summary>
        /// All work happens here, once per invocation, so ProcessRecord is empty and pipeline input
        /// triggers no extra runs. Output goes through the PowerShell console wrapper, and any
        /// uncaught exception is written as an error.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-CacheSecurity Cmdlet";
                ConfigureCacheSecurity();
            }
            catch (Exception exp)
            {
                OutputProvider.WriteErrorLine(exp);
            }
        }

        protected override void ProcessRecord()
        {

        }


        /// <summary>
        /// Always returns false; each task method does its own parameter checks instead.
        /// </summary>
        public bool ValidateParameters()
        {
            return false;
        }
    }
}
