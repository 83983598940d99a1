/*
 * Removes a user or group from NCache security, either from a node's administrator list or from
 * the security settings of named caches, acting as the Remove-NCacheUserOrGroup cmdlet.
 * BeginProcessing calls RemoveNCacheUserOrGroup, which validates parameters (filling the servers
 * and caches arrays), then for each server gets a proxy, checks admin credentials, reads the
 * security map and calls RemoveUserGroupTask. That task verifies the caller and dispatches on the
 * access level. At Admin level, RemoveUsersFromNodeSecurity rewrites the administrator list and
 * calls UpdateSecurity. At Cache level, RemoveUsersFromCacheSecurity rewrites the cache's security
 * lists and re-registers the cache on its nodes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Management.Automation;
using System.Security;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Remove,
        "NCacheUserOrGroup")]
    public class RemoveNCacheUserOrGroupBase : UpdateSecurityParametersBase, IConfiguration
    {
        /// <summary>
        /// One RPC service is reused throughout; its ServerName is changed for each server and
        /// cluster node, so cacheServer refers to whichever node was contacted last.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private Management.ICacheServer cacheServer;
        private string[] servers;
        private string[] caches;
        private string _dn;
        /// <summary>
        /// Guards the read-modify-write of the identity arrays in both remove methods.
        /// </summary>
        private object _syncSecurityMap = new object();
        private string _adminName = string.Empty, _adminPassword = string.Empty;
        /// <summary>
        /// Names to remove; RemoveUserGroupTask appends UserOrGroupName each time it runs.
        /// </summary>
        List<string> _identitiesToremove = new List<string>();

        #region IToolsConfiguration Members                
        public bool ValidateParameters()
        {
            if (string.IsNullOrWhiteSpace(UserOrGroupName))
            {
                OutputProvider.WriteErrorLine("Error: User or group name not specified.");
                return false;
            }

            // Only an exact empty string is rejected; any other value is split on commas, so "a,b"
            // gives two servers.
            if (Server == string.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Server not specified.");
                return false;
            }
            else
            {
                servers = Server.Split(',');
            }

            if (!AccessLevel.HasValue)
            {
                OutputProvider.WriteErrorLine("Error: Access Level not specified.");
                return false;
            }
            // Cache names are required and parsed only at Cache level; at Admin level caches stays
            // null.
            if (AccessLevel == Tools.Common.AccessLevelSecurity.Cache)
            {
                if (string.IsNullOrEmpty(CacheName))
                {
                    OutputProvider.WriteErrorLine("Error: Cache Name not specified.");
                    return false;
                }
                else
                    caches = CacheName.Split(',');
            }
            return true;
        }

        /// <summary>
        /// Verifies Admin credentials if specified; else reports an error
        /// </summary>
        private bool VerifyAdminCredentials()
        {
            // Fills _adminName and _adminPassword, which later steps use for node verification and
            // encryption; both must be non-empty.
            if (NodeAdminCredentials == null)
            {
                OutputProvider.WriteErrorLine("Error: Admin credentials not specified.");
                return false;
            }
            else
            {
                _adminName = NodeAdminCredentials.UserName;
                _adminPassword = NodeAdminCredentials.GetNetworkCredential().Password;

                if (string.IsNullOrEmpty(_adminName))
                {
                    OutputProvider.WriteErrorLine("Error: Admin name not specified.");
                    return false;
                }
                if (string.IsNullOrEmpty(_adminPassword))
                {
                    OutputProvider.WriteErrorLine("Error: Admin password not specified.");
                    return false;
                }
                return true;
            }
        }

        private void RemoveUserGroupTask()
        {

            // NCache.ServerName is the server set by the calling loop; wrong node admin
            // credentials stop the task before the security map is read.
            if (!UserVerfication.VerifyNodeAministrator(NCache.ServerName, _adminName, _adminPassword))
            {
                OutputProvider.WriteErrorLine("Error: The credentials provided for -NodeAdminCredentials are incorrect.");
                return;
            }

            try
            {
                _identitiesToremove.Add(UserOrGroupName);
                Alachisoft.NCache.Common.SecurityConfig serverConfiguration = cacheServer.GetSecurityMap();
                if (serverConfiguration == null)
                    throw new Exception("Security.ncconf not found.");

                // An empty administrator list only prints an error and still falls through to the
                // access-level dispatch; otherwise the credentials are checked against the
                // security config through the primary and secondary domain controllers.
                if ((serverConfiguration.Administrator.Users == null || serverConfiguration.Administrator.Users.Length == 0) &&
                    (serverConfiguration.Administrator.Groups == null || serverConfiguration.Administrator.Groups.Length == 0))
                {
                    OutputProvider.WriteErrorLine("Error: There are no users or groups in the security administrators list to remove.");
                }
                else
                    UserVerfication.VerifyUserInConfig(serverConfiguration, _adminName, _adminPassword, serverConfiguration.DomainController.DomainControllerName,
                       serverConfiguration.DomainController.Port, serverConfiguration.SecondaryDomainController.DomainControllerName,
                       serverConfiguration.SecondaryDomainController.Port);

                if (AccessLevel == Tools.Common.AccessLevelSecurity.Admin)
                    RemoveUsersFromNodeSecurity(serverConfiguration);
                else if (AccessLevel == Tools.Common.AccessLevelSecurity.Cache)
                {
                    // Each cache's configuration is read through the current proxy; the first
                    // missing cache ends the whole task, leaving the caches before it already
                    // updated.
                    foreach (string cache in caches)
                    {
                        Alachisoft.NCache.Config.NewDom.CacheServerConfig serverConfig1 = cacheServer.GetNewConfiguration(cache);
                        if (serverConfig1 == null)
                        {
                            OutputProvider.WriteErrorLine("Error: store does not exist. ");
                            return;
                        }
                        ToolsUtil.VerifyClusterConfigurations(serverConfig1, cache, null);
                        RemoveUsersFromCacheSecurity(serverConfig1, cache, serverConfiguration);
                    }
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: " + e.Message);
            }

        }

        /// <summary>
        /// Matches Id case-insensitively by lowering both sides, so "Admin" matches "admin";
        /// returns the first match, or default(T) when the array has none.
        /// </summary>
        private T GetIdentity<T>(T[] identities, string Id) where T : IAdmin
        {
            foreach (T identity in identities)
            {
                if (identity.Id.ToLower() == Id.ToLower())
                    return identity;
            }
            return default(T);
        }

        private void RemoveUsersFromCacheSecurity(Alachisoft.NCache.Config.NewDom.CacheServerConfig serverConfig, string cache, Alachisoft.NCache.Common.SecurityConfig securityConfig)
        {
            try
            {
                string type = string.Empty;
                lock (_syncSecurityMap)
                {
                    // The null-conditional reads yield null arrays when the cache has no Security
                    // section.
                    Alachisoft.NCache.Common.User[] users = serverConfig.CacheSettings.Security?.Users;
                    Alachisoft.NCache.Common.Group[] groups = serverConfig.CacheSettings.Security?.Groups;
                    Alachisoft.NCache.Common.GmsaUser[] gmsaUsers = serverConfig.CacheSettings.Security?.gmsaUsers;

                    // There is nothing to remove when security is absent or all three lists are
                    // null or empty.
                    if (serverConfig.CacheSettings.Security == null || ((users == null || users.Length == 0) && (groups == null || groups.Length == 0) && (gmsaUsers == null || gmsaUsers.Length == 0)))
                    {
                        OutputProvider.WriteErrorLine("Error: No such identity exists.");
                        return;
                    }
                    List<User> userList = new List<User>();
                    List<Group> groupList = new List<Group>();
                    List<GmsaUser> gmsaUserList = new List<GmsaUser>();
                    if (users != null || groups != null || gmsaUsers != null)
                    {
                        userList = (users != null) ? users.ToList() : null;
                        groupList = (groups != null) ? groups.ToList() : null;
                        gmsaUserList = (gmsaUsers != null) ? gmsaUsers.ToList() : null;

                        // Each identity is looked for in users first, then groups, then gMSA
                        // users; the first list holding it loses it and sets type for the message.
                        // An identity found in none ends the method before anything is saved or
                        // registered.
                        foreach (string identity in _identitiesToremove)
                        {
                            if (users != null && RemoveIdentityById(users, identity))
                            {
                                userList.Remove(GetIdentity(users, identity));
                                type = "User";
                            }
                            else if (groups != null && RemoveIdentityById(groups, identity))
                            {
                                groupList.Remove(GetIdentity(groups, identity));
                                type = "Group";
                            }
                            else if (gmsaUsers != null && RemoveIdentityById(gmsaUsers, identity))
                            {
                                gmsaUserList.Remove(GetIdentity(gmsaUsers, identity));
                                type = "gMSA";
                            }
                            else
                            {
                                OutputProvider.WriteErrorLine("Error: User or Group does not exist.");
                                return;
                            }
                        }

                        // Lists that were null come back as empty arrays, so after this step the
                        // cache's Security holds non-null arrays.
                        users = userList != null ? userList.ToArray() : new List<User>().ToArray();
                        groups = groupList != null ? groupList.ToArray() : new List<Group>().ToArray();
                        gmsaUsers = gmsaUserList != null ? gmsaUserList.ToArray() : new List<GmsaUser>().ToArray();
                        serverConfig.CacheSettings.Security.Users = users;
                        serverConfig.CacheSettings.Security.Groups = groups;
                        serverConfig.CacheSettings.Security.gmsaUsers = gmsaUsers;
                    }
                }
                try
                {
                    byte[] enName = null, enPassword = null;
                    // Credentials are encrypted only when both are non-empty; otherwise
                    // RegisterCache receives null byte arrays.
                    if (_adminName != "" && _adminPassword != "")
                    {
                        enName = EncryptionUtil.Encrypt(_adminName);
                        enPassword = EncryptionUtil.Encrypt(_adminPassword);
                    }

                    // For any topology other than "local-cache", ConfigVersion is raised once and
                    // the same config is registered on every configured node. Each node fails
                    // independently with its own error lines, and cacheServer ends up pointing at
                    // the last node tried.
                    if (serverConfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                    {
                        serverConfig.ConfigVersion++;
                        foreach (var address in serverConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                        {
                            NCache.ServerName = address.IpAddress.ToString();
                            try
                            {
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                OutputProvider.WriteLine("Removing identity from '{0}'.", NCache.ServerName);
                                cacheServer.RegisterCache(cache, serverConfig, "", true, enName, enPassword, true, null, "", null);
                                OutputProvider.WriteLine($"Info: {type} {UserOrGroupName} has been removed successfully from {NCache.ServerName}.");
                            }
                            catch (Exception ex)
                            {
                                OutputProvider.WriteErrorLine("Failed to Remove User or Group from '{0}'. ", NCache.ServerName);
                                OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // A local cache is registered only through the proxy from the calling
                        // loop.
                        serverConfig.ConfigVersion++;
                        cacheServer.RegisterCache(cache, serverConfig, "", true, enName, enPassword, true, null, "", null);
                        OutputProvider.WriteLine($"Info: {type} {UserOrGroupName} has been removed successfully.");
                    }
                }
                catch (Runtime.Exceptions.SecurityException)
                {
                    // A security rejection becomes a request for node credentials; the outer catch
                    // rethrows it to RemoveUserGroupTask, which prints the message.
                    throw new Exception("Error: Please provide user name and password for cache nodes.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes identities from the node administrator list in memory, then sends the whole
        /// security config through the current proxy; errors are printed here rather than
        /// propagated.
        /// </summary>
        private void RemoveUsersFromNodeSecurity(Common.SecurityConfig securityConfig)
        {
            try
            {
                Alachisoft.NCache.Common.User[] accountList = null;
                Alachisoft.NCache.Common.Group[] groupAccountList = null;
                if (securityConfig == null)
                    return;
                string type = string.Empty;
                lock (_syncSecurityMap)
                {
                    accountList = securityConfig.Administrator.Users;
                    groupAccountList = securityConfig.Administrator.Groups;
                    List<User> userList = new List<User>();
                    List<Group> groupList = new List<Group>();
                    if (accountList != null || groupAccountList != null)
                    {
                        userList = (accountList != null) ? accountList.ToList() : null;
                        groupList = (groupAccountList != null) ? groupAccountList.ToList() : null;

                        // Users are searched before groups; an identity found in neither returns
                        // before any update is sent.
                        foreach (string identity in _identitiesToremove)
                        {
                            if (accountList != null && RemoveIdentityById(accountList, identity))
                            {
                                userList.Remove(GetIdentity(accountList, identity));
                                type = "User";
                            }
                            else if (groupAccountList != null && RemoveIdentityById(groupAccountList, identity))
                            {
                                groupList.Remove(GetIdentity(groupAccountList, identity));
                                type = "Group";
                            }
                            else
                            {
                                OutputProvider.WriteErrorLine("Error: User or Group does not exist.");
                                return;
                            }
                        }

                        accountList = userList != null ? userList.ToArray() : new List<User>().ToArray();
                        groupAccountList = groupList != null ? groupList.ToArray() : new List<Group>().ToArray();
                        securityConfig.Administrator.Users = accountList;
                        securityConfig.Administrator.Groups = groupAccountList;
                    }
                }
                // With security enabled the last administrator can't be removed; if both lists end
                // up empty nothing is sent to the server, although the in-memory config already
                // lacks the identity.
                if (securityConfig.Enabled)
                {
                    if(accountList.Length < 1 && groupAccountList.Length < 1)
                    {
                        OutputProvider.WriteErrorLine($@"Error: Unable to remove {type} '{UserOrGroupName}' because it is the last remaining {type} in the Security Administrators list. To remove the final {type}, use the Disable-NCacheSecurity tool, which will disable security and remove the administrators.");
                        return;
                    }
                }
                // The admin credentials are encrypted inline for this call.
                cacheServer.UpdateSecurity(securityConfig, Alachisoft.NCache.Common.EncryptionUtil.Encrypt(_adminName), Alachisoft.NCache.Common.EncryptionUtil.Encrypt(_adminPassword), false, false, false);
                OutputProvider.WriteLine($"Info: {type} {UserOrGroupName} has been removed successfully from {NCache.ServerName}.");
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Reports whether users holds an identity with that Id, matched case-insensitively; the
        /// removal acts on a local copy, so callers remove it from their own list through
        /// GetIdentity.
        /// </summary>
        private bool RemoveIdentityById<T>(T[] users, string userToRemove) where T:IAdmin
        {
            bool flag = false;
            T identity = GetIdentity(users, userToRemove);
            List<T> userList = users.ToList();
            if (identity != null)
            {
                userList.Remove(identity);
                flag = true;
            }
            return flag;
        }
        #endregion

        public void RemoveNCacheUserOrGroup()
        {
            // Must run first, since it fills servers and caches, which the loop and the tasks
            // read.
            if (!ValidateParameters())
                return;

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            // Servers are handled in order, all with the same Port.
            foreach (var server in servers)
            {

                NCache.ServerName = server;
                NCache.Port = Port;
                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                // A null proxy is reported and that server is skipped.
                if (cacheServer == null)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    continue;
                }
                // Credentials are checked once a server is reached; if they are missing, the whole
                // command ends instead of skipping that server.
                if (!VerifyAdminCredentials())
                {
                    return;
                }
                // _dn comes from the first administrator user, else the first administrator group.
                // At Cache level with an empty administrator list, it comes from the first user or
                // group of the first cache's configuration. If none exist, the command stops.
                Alachisoft.NCache.Common.SecurityConfig securityConfig = cacheServer.GetSecurityMap();

                if (securityConfig.Administrator.Users != null && securityConfig.Administrator.Users.Length != 0)
                {
                    _dn = ToolsUtil.GetDNOfUser(securityConfig.Administrator.Users[0]);
                }
                else if (securityConfig.Administrator.Groups != null && securityConfig.Administrator.Groups.Length != 0)
                {
                    _dn = ToolsUtil.GetDNOfGroup(securityConfig.Administrator.Groups[0]);
                }
                else if (AccessLevel == Tools.Common.AccessLevelSecurity.Cache)
                {
                    CacheServerConfig cacheConfig = cacheServer.GetCacheConfiguration(caches[0]);
                    if (cacheConfig.Security.Users != null && cacheConfig.Security.Users.Length != 0)
                    {
                        _dn = ToolsUtil.GetDNOfUser(cacheConfig.Security.Users[0]);
                    }
                    else if (cacheConfig.Security.Groups != null && cacheConfig.Security.Groups.Length != 0)
                    {
                        _dn = ToolsUtil.GetDNOfGroup(cacheConfig.Security.Groups[0]);
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine("Error: There are no users or groups in the security administrators list to remove.");
                        return;
                    }
                }
                else
                {
                    OutputProvider.WriteErrorLine("Error: There are no users or groups in the security administrators list to remove.");
                    return;
                }

                RemoveUserGroupTask();
                // At Cache level only the first reachable server is processed, since cache removal
                // itself re-registers the cache on all configured nodes; at Admin level each
                // server's list is updated in turn.
                if (AccessLevel == Tools.Common.AccessLevelSecurity.Cache)
                    break;
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object removeNCacheUserOrGroup = this;
            Alachisoft.NCache.Tools.Common.CommandLineArgumentParser.CommandLineParser(ref removeNCacheUserOrGroup, args);
        }
        #region Implementation of Cmdlets Overrided Methods

        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is hooked before any other work so the assemblies needed later can
                // be located.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Remove-NCacheUserOrGroup";
                RemoveNCacheUserOrGroup();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }

        }

        /// <summary>
        /// All work happens in BeginProcessing, so it runs once per invocation regardless of
        /// pipeline input.
        /// </summary>
        protected override void ProcessRecord() { }

        #endregion
    }
}
