/*
 * Implements a PowerShell cmdlet that adds a directory user, group or gMSA account to NCache
 * security, either as a node administrator in a node's security map or as an allowed identity in
 * the security section of named caches. BeginProcessing calls ConfigureNodeSecurity, which
 * validates parameters and, for each server, connects, reads the admin credentials and runs
 * AddUserTask. AddUserTask checks the admin against the node, verifies the identity through the
 * configured primary and secondary domain controllers over LDAP, and learns whether it is a group
 * or a gMSA. It then hands off to AddUsersToNodeSecurity or AddUsersToCacheSecurity. The RPC
 * client, the current cacheServer connection and the loaded security map are shared mutable state
 * that gets repointed as the code moves between cluster nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Common;
using System.Security;

using System.DirectoryServices.Protocols;
using System.Collections;

using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Add, "NCacheUserOrGroup")]
    public class AddNCacheUserOrGroupBase : AddNCacheUserOrGroupParameter, IConfiguration
    {
        #region[Data members]

        /// <summary>
        /// Shared RPC client. Its ServerName is repointed at whichever node is being contacted, and
        /// several methods read ServerName back for verification and for messages.
        /// </summary>
        private readonly NCacheRPCService NCache = new NCacheRPCService("");

        /// <summary>
        /// Scratch lists that hold the single identity being added. They are cleared before each
        /// add so that an entry from an earlier server or cache does not carry over.
        /// </summary>
        List<User> _newUsers = new List<User>();
        List<Group> _newGroups = new List<Group>();
        List<GmsaUser> _newGmsaUsers = new List<GmsaUser>();
        /// <summary>
        /// Connection to the node the client currently points at. It is reassigned in
        /// ConfigureNodeSecurity, in AddUserTask's cluster walk and in AddUsersToCacheSecurity.
        /// </summary>
        private ICacheServer cacheServer;

        /// <summary>
        /// Filled by VerifyAdminCredentials. The plain values are used for LDAP verification and
        /// are encrypted for every remote update.
        /// </summary>
        string _adminName = string.Empty;
        string _adminPassword = string.Empty;
        private string[] servers;
        private string[] caches;

        /// <summary>
        /// Lock object that guards the in-memory edit of the node administrator lists in
        /// AddUsersToNodeSecurity.
        /// </summary>
        object _syncSecurityMap = new object ();
        #endregion 

        #region[Public Methods]
        /// <summary>
        /// Checks the required inputs in order: server, access level, cache names (only at Cache
        /// level) and distinguished name, stopping at the first one missing. Comma lists are split
        /// without trimming, so "n1,n2" gives two servers. The caches field stays unset unless the
        /// access level is Cache.
        /// </summary>
        public bool ValidateParameters()
        {
            if (Server == string.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Server not specified.");
                return false;
            }
            servers = Server.Split(',');
            
            if (AccessLevel == null)
            { 
                OutputProvider.WriteErrorLine("Error: Access Level not specified."); 
                return false; 
            }

            if (AccessLevel.Value == AccessLevelSecurity.Cache)
            {
                if (String.IsNullOrEmpty(CacheName))
                {
                    OutputProvider.WriteErrorLine("Error: Cache Name not specified.");
                    return false;
                }
                caches = CacheName.Split(',');
            }

            if (String.IsNullOrEmpty(UserOrGroupDN))
            {
                OutputProvider.WriteErrorLine("Error: user-or-group-dn not specified.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the PowerShell credential into a plain name and password. GetNetworkCredential
        /// exposes the password held in the SecureString. An empty name or password fails with its
        /// own message.
        /// </summary>
        private bool VerifyAdminCredentials()
        {
            if (this.NodeAdminCredentials == null)
            {
                OutputProvider.WriteErrorLine("Error: Admin credentials not specified.");
                return false;
            }
            _adminName = NodeAdminCredentials.UserName;
            _adminPassword = NodeAdminCredentials.GetNetworkCredential().Password;


            if (String.IsNullOrEmpty(_adminName))
            {
                OutputProvider.WriteErrorLine("Error: Admin name not specified.");
                return false;
            }
            if (String.IsNullOrEmpty(_adminPassword))
            {
                OutputProvider.WriteErrorLine("Error: Admin password not specified.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Per-server work, done in this order: the admin is checked against the node, the name and
        /// DN are checked for presence and format, and the security map is fetched and must be
        /// enabled. LDAP verification then classifies the identity, and finally it is added at the
        /// requested level. Each failure prints a message and returns, and the outer catch turns
        /// any other exception, including the duplicate errors thrown by AddGmsa, AddUser and
        /// AddGroup, into an "Error:" line.
        /// </summary>
        private void AddUserTask()
        {
            // Only the user and group lists are cleared here. The gMSA list is cleared inside
            // AddUsersToCacheSecurity, the only place it is filled.
            _newUsers.Clear();
            _newGroups.Clear();

            if (!UserVerfication.VerifyNodeAministrator(NCache.ServerName , _adminName, _adminPassword))
            {
                OutputProvider.WriteErrorLine("Error: The credentials provided for -NodeAdminCredentials are incorrect.");
                return;
            }

            if (string.IsNullOrWhiteSpace(UserOrGroupName))
            {
                OutputProvider.WriteErrorLine("Error: User or group name not specified.");
                return;
            }

            if (string.IsNullOrWhiteSpace(UserOrGroupDN))
            {
                OutputProvider.WriteErrorLine("Error: UserOrGroupDN is not specified.");
                return;
            }

            if (!UserVerfication.IsValidDn(UserOrGroupDN))
            {
                OutputProvider.WriteErrorLine("Error: The Distinguished Name '" + UserOrGroupDN + "' is not in a valid format. A valid DN example: CN=michael_parker,OU=engineers,DC=example,DC=com");
                return;
            }
            try
            {
                SecurityConfig securityConfiguration = cacheServer.GetSecurityMap();

                if (securityConfiguration == null)
                {
                    throw new Exception("Security.ncconf not found.");
                }

                if (!securityConfiguration.Enabled)
                {
                    OutputProvider.WriteErrorLine("Error: Security is not enabled on node: " + NCache.ServerName + ". Please enable security to add users or groups.");
                    return;
                }

                // The admin account's base DN is looked up from the security map and used as the
                // LDAP search base for verification.
                string adminBaseDn = Alachisoft.NCache.Automation.Util.ToolsUtil.GetAdminDnFromSecurityConfig(securityConfiguration,_adminName);


                Boolean isGroup = false;
                Boolean isGmsa = false;

                try
                {
                    // Both controllers from the security map are passed in, and the returned value
                    // says which one verified the identity or why verification failed. isGroup and
                    // isGmsa come back through ref and drive the choice of list further down.
                    switch(UserVerfication.VerifyUser(
                        OutputProvider,
                        NCache.ServerName,
                        _adminName,           // NcAdmin user name
                        _adminPassword,        // NcAdmin Password
                        adminBaseDn,        //NCAdmin basedN
                        UserOrGroupDN,          // User DN
                        UserOrGroupName,          // User name
                        securityConfiguration.DomainController.DomainControllerName,        // Domain Controller IP Address
                        securityConfiguration.DomainController.Port,       // Domain control Port
                        ref isGroup,
                        ref isGmsa,
                        securityConfiguration.SecondaryDomainController.DomainControllerName,        // Domain Controller IP Address
                        securityConfiguration.SecondaryDomainController.Port))       // Domain control Port
                    {
                        case DomainControllerType.Primary:
                            OutputProvider.WriteLine("Successfully verified using primary controller");
                            break;
                        case DomainControllerType.Secondary:
                            OutputProvider.WriteLine("Successfully verified using secondary controller");
                            break;
                        case DomainControllerType.UnsupportedGmsaOnLinux:
                            OutputProvider.WriteErrorLine("Error: gMSA accounts cannot be configured on Linux environments. gMSA security is supported only on Windows-based NCache servers.");
                            return;
                        case DomainControllerType.UserNotFound:
                            OutputProvider.WriteErrorLine("Error: -UserOrGroupName '" + UserOrGroupName + "' was not found in the directory. Verify that -UserOrGroupName is correct and the account exists.");
                            return;
                        case DomainControllerType.None:
                            OutputProvider.WriteErrorLine(
                                $"Error: The user name '{UserOrGroupName}' and Distinguished Name '{UserOrGroupDN}' do not refer to the same directory entry. Verify that both values belong to the same account.");
                            return;

                    }
                }
                catch (LdapException ldapException) when (ldapException.ErrorCode == 49) // Invalid credentials
                {
                    HandleInvalidCredentials();
                    return;
                }
                catch (LdapException)
                {
                    OutputProvider.WriteErrorLine("Error: Directory browsing failed. The account '" + _adminName + "' does not have sufficient permissions to query the directory. Ensure the account has read access to the directory.");
                    return;
                }
                catch (DirectoryOperationException doe)
                {
                    // Check if the response has a ResultCode
                    // LDAP No Such Object
                    if (doe.Response != null && doe.Response.ResultCode == ResultCode.NoSuchObject)
                    {
                        HandleNoSuchObject();
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine("Directory operation failed: " + (doe.Response?.ErrorMessage ?? doe.Message));
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Errors that do not arrive as the typed exceptions above are matched by
                    // message text and mapped to the same two messages.
                    if (ex.Message.Contains("No such object"))
                    {
                        HandleNoSuchObject();
                    }
                    else if (ex.Message.Contains("Invalid credentials"))
                    {
                        HandleInvalidCredentials();
                    }
                    else
                    {
                        OutputProvider.WriteErrorLine("Error: Unable to verify. " + ex.Message);
                    }
                    return;
                }

                // Admin level edits the node's own security map, and gMSA accounts are refused
                // there before anything is written.
                if (AccessLevel == AccessLevelSecurity.Admin) 
                {
                    if (isGmsa)
                    {
                        OutputProvider.WriteErrorLine("Error: Group Managed Service Accounts (gMSA) cannot be designated as node administrators");
                        return;
                    }
                    else 
                    {
                        if (AddUsersToNodeSecurity(securityConfiguration, isGroup)) OutputProvider.WriteLine("Info: User added successfully.");
                    }
                }
                else if (AccessLevel == AccessLevelSecurity.Cache)
                {
                    // Remember the first node and its security map. The cluster check below
                    // repoints the client at other nodes, so each cache iteration starts by
                    // reconnecting to this node when needed.
                    string targetServer = NCache.ServerName;
                    SecurityConfig targetSecurity = securityConfiguration;
                    foreach (string cache in caches)
                    { 
                        if (NCache.ServerName != targetServer)
                        {
                            NCache.ServerName = targetServer;
                            cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                            securityConfiguration = targetSecurity;
                        }
                        CacheServerConfig serverConfig = cacheServer.GetNewConfiguration(cache);
                        if (serverConfig == null)
                        {
                            OutputProvider.WriteErrorLine("Error: store does not exist. ");
                            return;
                        }
                        // For a clustered cache, every configured node is contacted and must have
                        // security enabled, and the first node without it aborts the whole
                        // command. The walk leaves cacheServer pointing at the last node visited.
                        if (serverConfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                        {
                            foreach (Alachisoft.NCache.Common.Net.Address clusterNode in serverConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                            {
                                NCache.ServerName = clusterNode.IpAddress.ToString();
                                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                                securityConfiguration = cacheServer.GetSecurityMap();

                                if (!securityConfiguration.Enabled)
                                {
                                    OutputProvider.WriteErrorLine("Error: Security is not enabled on node: " + NCache.ServerName + ". Please enable security to add users or groups.");
                                    return;
                                }
                            }


                        }
                        else
                        {
                            // A local cache checks only the current node, and here the message is
                            // printed while processing continues.
                            if (!securityConfiguration.Enabled)
                            {
                                OutputProvider.WriteErrorLine("Error: Security is not enabled on node: " + NCache.ServerName + ". Please enable security to add users or groups.");
                            }
                        }
                        // The cluster configuration is checked before the updated cache config is
                        // registered.
                        Util.ToolsUtil.VerifyClusterConfigurations(serverConfig, cache, null);

                        // Registration happens per cache, so with several caches one success
                        // message can print for each of them.
                        if (AddUsersToCacheSecurity(serverConfig, isGroup, isGmsa, cache)) OutputProvider.WriteLine("Info: User added successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: " + ex.Message);
            }
        }

        // Separate method to handle 'No such object' error
        private void HandleNoSuchObject()
        {
            OutputProvider.WriteErrorLine("Error: The Distinguished Name '" + UserOrGroupDN + "' was not found in the directory. Verify that -UserOrGroupDN is correct and the account exists.");
        }

        /// <summary>
        /// Shared by the typed catch for LDAP code 49 and the message-text fallback, so both report
        /// bad credentials identically.
        /// </summary>
        private void HandleInvalidCredentials()
        {
            OutputProvider.WriteErrorLine("Error: The credentials provided for -NodeAdminCredentials are incorrect.");

        }

        private void UpdateSecurityConfig(SecurityConfig securityConfig)
        {
            if (!securityConfig.Enabled)
            {
                cacheServer.UpdateSecurity(securityConfig, EncryptionUtil.Encrypt(_adminName), EncryptionUtil.Encrypt(_adminPassword), false, false, false);
            }
        }

        /// <summary>
        /// Finds an identity by Id without regard to case, by lowercasing both sides, and returns
        /// the first match or default(T) when none matches. AddUsersToNodeSecurity uses it to
        /// detect duplicates.
        /// </summary>
        private T GetIdentity<T>(T[] identities, string Id) where T : IAdmin
        {
            foreach (T identity in identities)
            {
                if (identity.Id.ToLower() == Id.ToLower())
                {
                    return identity;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Sets the DN on every entry whose Id matches without regard to case. The array is changed
        /// in place, and the same array is returned.
        /// </summary>
        private T[] UpdateIdentity<T>(T[] identities, string Id, string newDN) where T : IAdmin
        {
            for (int i = 0; i < identities.Length; i++)
            {
                if (identities[i].Id.ToLower() == Id.ToLower())
                {
                    identities[i].DN = newDN;
                }
            }
            return identities;
        }

        /// <summary>
        /// Creates the cache's Security section if it is absent and adds the identity to the gMSA,
        /// user or group list (gMSA takes precedence over group). It then pushes the whole config
        /// to each cluster node, or only to the current node for a local cache. A per-node
        /// registration failure is printed and the loop moves on, and the method still returns
        /// true.
        /// </summary>
        private bool AddUsersToCacheSecurity(CacheServerConfig serverConfig, bool isGroup, bool isGmsa, string cache)
        {
            try
            {
                if (serverConfig.CacheSettings.Security == null)
                {
                    serverConfig.CacheSettings.Security = new Alachisoft.NCache.Config.Dom.Security();
                }

                _newUsers.Clear();
                _newGroups.Clear();
                _newGmsaUsers.Clear();
                
                if (isGmsa)
                {
                    serverConfig = AddGmsa(serverConfig);
                }
                else if (!isGroup)
                {
                    serverConfig = AddUser(serverConfig);
                }
                else
                {
                    serverConfig = AddGroup(serverConfig);
                }

                byte[] uid = null;
                byte[] password = null;

                // Encrypted credentials are sent only when both admin name and password are
                // non-empty; otherwise null is passed to RegisterCache.
                if (_adminName != "" && _adminPassword != "")
                {
                    uid = EncryptionUtil.Encrypt(_adminName);
                    password = EncryptionUtil.Encrypt(_adminPassword);
                }

                String tempMessage = "Adding user or group";
                String tempErrorMessage = "Add user or group";

                // The version is raised once before the loop, so every node receives the same
                // number; for example, 4 becomes 5 on all nodes.
                serverConfig.ConfigVersion += 1;
                
                if (serverConfig.CacheSettings.CacheTopology.CacheType.CompareTo("local-cache") != 0)
                {
                    foreach (Alachisoft.NCache.Common.Net.Address clusterNode in serverConfig.CacheDeployment.Servers.GetAllConfiguredNodes())
                    {
                        NCache.ServerName = clusterNode.IpAddress.ToString();
                        try
                        {
                            cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                            OutputProvider.WriteLine("{0} in cache '{1}' on '{2}'.", tempMessage, cache, NCache.ServerName);
                            cacheServer.RegisterCache(cache, serverConfig, "", true, uid, password, true, null, "", null);
                        }
                        catch (Exception ex)
                        {
                            OutputProvider.WriteErrorLine("Failed to {0} in cache '{1}' on '{2}'. ", tempErrorMessage, cache ,NCache.ServerName);
                            OutputProvider.WriteErrorLine("Error Detail: '{0}'. ", ex.Message);

                        }
                    }

                }
                else
                {
                    cacheServer.RegisterCache(cache, serverConfig, "", true, uid, password, true, null, "", null);
                }
                
                return true;
            }
            catch (Runtime.Exceptions.SecurityException)
            {
                // An NCache SecurityException from the remote calls is turned into a message
                // asking for credentials on the store nodes, which AddUserTask then prints.
                throw new Exception("Error: Please provide user name and password for store nodes.");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// With no existing gMSA entries, the list becomes a one-element array holding the new
        /// account. Otherwise the existing entries are copied into an array one longer and the new
        /// one is appended last; for example, [A, B] plus C gives [A, B, C].
        /// </summary>
        private CacheServerConfig AddGmsa(CacheServerConfig serverConfig)
        {
            _newGmsaUsers.Add(new GmsaUser(UserOrGroupName, UserOrGroupDN));

            if (serverConfig.CacheSettings.Security.gmsaUsers == null || serverConfig.CacheSettings.Security.gmsaUsers.Length == 0)
            {
                serverConfig.CacheSettings.Security.gmsaUsers = new GmsaUser[_newGmsaUsers.Count];
                int count = 0;
                foreach (GmsaUser user in _newGmsaUsers)
                {
                    serverConfig.CacheSettings.Security.gmsaUsers[count] = new GmsaUser() { Id = user.Id, DN = user.DN };
                    count++;
                }
            }
            else
            {
                IEnumerator existingUsers = serverConfig.CacheSettings.Security.gmsaUsers.GetEnumerator();
                GmsaUser[] updatedUser = new GmsaUser[serverConfig.CacheSettings.Security.gmsaUsers.Length + _newGmsaUsers.Count];
                int count = 0;

                while (existingUsers.MoveNext())
                {
                    updatedUser[count] = new GmsaUser();
                    // A null slot in the existing array becomes an empty entry with a null Id,
                    // which the duplicate check below skips.
                    if (existingUsers.Current != null)
                    {
                        updatedUser[count].Id = ((GmsaUser)existingUsers.Current).Id;
                        updatedUser[count].DN = ((GmsaUser)existingUsers.Current).DN;
                    }
                    // The duplicate check compares exact, case-sensitive strings against the first
                    // new entry, and throwing here abandons the whole config change before
                    // anything is sent.
                    if (updatedUser[count].Id != null && _newGmsaUsers[0].Id.ToString() == updatedUser[count].Id)
                    {
                        throw new Exception("New user name already exist.");
                    }
                    count++;
                }

                foreach (GmsaUser user in _newGmsaUsers)
                {
                    updatedUser[count] = new GmsaUser() { Id = user.Id, DN = user.DN };
                    count++;
                }

                serverConfig.CacheSettings.Security.gmsaUsers = updatedUser;
            }
            return serverConfig;
        }

        /// <summary>
        /// Same copy-and-append pattern as AddGmsa, applied to the cache's Users list: an exact Id
        /// match throws and an empty or null list is replaced outright.
        /// </summary>
        private CacheServerConfig AddUser(CacheServerConfig serverConfig)
        {
            _newUsers.Add(new User(UserOrGroupName,UserOrGroupDN));

            if (serverConfig.CacheSettings.Security.Users == null || serverConfig.CacheSettings.Security.Users.Length == 0)
            {
                serverConfig.CacheSettings.Security.Users = new User[_newUsers.Count];
                int count = 0;
                foreach (User user in _newUsers)
                {
                    serverConfig.CacheSettings.Security.Users[count] = new User() { Id = user.Id, DN = user.DN };
                    count++;
                }
            }
            else
            {
                IEnumerator existingUsers = serverConfig.CacheSettings.Security.Users.GetEnumerator();
                User[] updatedUser = new User[serverConfig.CacheSettings.Security.Users.Length + _newUsers.Count];
                int count = 0;

                while (existingUsers.MoveNext())
                {
                    updatedUser[count] = new User();
                    if (existingUsers.Current != null)
                    {
                        updatedUser[count].Id = ((User)existingUsers.Current).Id;
                        updatedUser[count].DN = ((User)existingUsers.Current).DN;
                    }
                    if (updatedUser[count].Id != null && _newUsers[0].Id.ToString() == updatedUser[count].Id)
                    {
                        throw new Exception("New user name already exist.");
                    }
                    count++;
                }

                foreach (User user in _newUsers)
                {
                    updatedUser[count] = new User() { Id = user.Id, DN = user.DN };
                    count++;
                }

                serverConfig.CacheSettings.Security.Users = updatedUser;
            }

            return serverConfig;
        }

        /// <summary>
        /// Same copy-and-append pattern applied to the Groups list, with its own duplicate message.
        /// </summary>
        private CacheServerConfig AddGroup(CacheServerConfig serverConfig)
        {
            _newGroups.Add(new Group(UserOrGroupName, UserOrGroupDN));

            if (serverConfig.CacheSettings.Security.Groups == null || serverConfig.CacheSettings.Security.Groups.Length == 0)
            {
                serverConfig.CacheSettings.Security.Groups = new Group[_newGroups.Count];
                int count = 0;
                foreach (Group group in _newGroups)
                {
                    serverConfig.CacheSettings.Security.Groups[count] = new Group() { Id = group.Id, DN = group.DN };
                    count++;
                }
            }
            else
            {
                IEnumerator existingGroups = serverConfig.CacheSettings.Security.Groups.GetEnumerator();
                Group[] updatedGroup = new Group[serverConfig.CacheSettings.Security.Groups.Length + _newGroups.Count];
                int count = 0;

                while (existingGroups.MoveNext())
                {
                    updatedGroup[count] = new Group();
                    if (existingGroups.Current != null)
                    {
                        updatedGroup[count].Id = ((Group)existingGroups.Current).Id;
                        updatedGroup[count].DN = ((Group)existingGroups.Current).DN;
                    }
                    if (updatedGroup[count].Id != null && _newGroups[0].Id.ToString() == updatedGroup[count].Id)
                    {
                        throw new Exception("New group already exist.");
                    }
                    count++;
                }

                foreach (Group group in _newGroups)
                {
                    updatedGroup[count] = new Group() { Id = group.Id, DN = group.DN };
                    count++;
                }

                serverConfig.CacheSettings.Security.Groups = updatedGroup;
            }

            return serverConfig;
        }

        /// <summary>
        /// Appends the identity to the node's administrator users or groups and then pushes the
        /// whole map to the current node with the encrypted admin credentials. It returns false
        /// without contacting the node when the map is null or the identity already exists (matched
        /// without regard to case). When the push fails, an error is printed and the exception is
        /// rethrown.
        /// </summary>
        private bool AddUsersToNodeSecurity(Alachisoft.NCache.Common.SecurityConfig securityConfig, bool isGroup)
        {
            if (securityConfig == null)
            {
                return false;
            }
            User[] users = null;
            Group[] groups = null;

            lock (_syncSecurityMap)
            {
                // A null user list is replaced by an empty array so that the first admin user can
                // still be appended.
                users = securityConfig.Administrator.Users ?? new User[0];
                groups = securityConfig.Administrator.Groups;

                if (!isGroup && users != null)
                {
                    _newUsers.Add(new User(UserOrGroupName, UserOrGroupDN));

                    List<User> tempUsersList = new List<User>();
                    foreach (User newUser in _newUsers)
                    {
                        User user = GetIdentity(users, newUser.Id);
                        if (user == null)
                        {
                            List<User> Listusers = users.ToList();
                            Listusers.Add(newUser);
                            users = Listusers.ToArray();
                        }
                        else
                        {
                            OutputProvider.WriteErrorLine("Info: User already exists");
                            return false;
                        }
                    }
                    securityConfig.Administrator.Users = users;
                }
                else
                {
                    // Groups get no such default, so a group is appended only when the node
                    // already has a groups array.
                    if (groups != null)
                    {
                        _newGroups.Add(new Group(UserOrGroupName, UserOrGroupDN));

                        List<Group> tempGroupsList = new List<Group>();
                        foreach (Group newGroup in _newGroups)
                        {
                            Group group = GetIdentity(groups, newGroup.Id);
                            if (group == null)
                            {
                                List<Group> Listgroups = groups.ToList();
                                Listgroups.Add(newGroup);
                                groups = Listgroups.ToArray();
                            }
                            else
                            {
                                OutputProvider.WriteErrorLine("Info: Group already exists");
                                return false;
                            }
                        }
                        securityConfig.Administrator.Groups = groups;
                    }
                }
            }

            // The remote update runs outside the lock, which covers only the in-memory list edit.
            try
            {
                OutputProvider.WriteLine("Info: Adding user or group on " + NCache.ServerName + ".");
                cacheServer.UpdateSecurity(securityConfig, EncryptionUtil.Encrypt(_adminName), EncryptionUtil.Encrypt(_adminPassword), false, false, false);
            }
            catch
            {
                OutputProvider.WriteErrorLine("Error : Failed to add user or group on " + NCache.ServerName + ".");
                throw;
            }

            
             return true;
        }

        /// <summary>
        /// For each listed server, points the client at it with the given port, connects, reads the
        /// admin credentials and runs AddUserTask. At Admin level every server gets its own
        /// node-level update. At Cache level the first server is enough, because
        /// AddUsersToCacheSecurity pushes the cache config to all cluster nodes itself.
        /// </summary>
        public void ConfigureNodeSecurity()
        {
            if (!ValidateParameters()) return;

            Util.ToolsUtil.PrintLogo(OutputProvider, this.printLogo, TOOLNAME);
            
            foreach (string server in servers)
            {
                NCache.ServerName = server;
                NCache.Port = this.Port;

                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                if (cacheServer == null)
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");

                // Missing or empty credentials stop the loop for all remaining servers, not just
                // the current one.
                if (!VerifyAdminCredentials()) return;

                AddUserTask();

                if (AccessLevel == AccessLevelSecurity.Cache) break;//for cache level security, if first server config fails, return

            }
        }
        #endregion

        #region[IConfiguration]
        public void InitializeCommandLinePrameters(string[] args)
        {
            object objAddNCacheAdmin = this;
            // The parser takes a ref object, so the cmdlet is boxed into a local variable and
            // filled from args.
            CommandLineArgumentParser.CommandLineParser(ref objAddNCacheAdmin, args);
        }

        #endregion

        #region[Configuration]
        /// <summary>
        /// All the work runs here, once per invocation. The resolver and OutputProvider are set up
        /// before ConfigureNodeSecurity because every message goes through OutputProvider.
        /// </summary>
        protected override void BeginProcessing()
        {
           

            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Add-NCacheUserOrGroup";
                this.ConfigureNodeSecurity();
            }
            catch (Exception error)
            {
                OutputProvider.WriteErrorLine(error);
            }
        }

        /// <summary>
        /// Does nothing, because all processing happens in BeginProcessing, so piped input causes
        /// no extra runs.
        /// </summary>
        protected override void ProcessRecord()
        {
          
        }
        #endregion
    }
}
