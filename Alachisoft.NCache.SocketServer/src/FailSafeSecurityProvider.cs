/*
 * Each interface call first goes to the wrapped provider. A COMException whose message contains
 * the registry text is turned into a SecurityVerificationParams request: CreateSecurityParams
 * fills in the shared connection settings, the method adds its own arguments and a MethodType, and
 * CacheServerModerator.VerifySecurityFromService sends it to the management IP and port read from
 * ServiceConfiguration in the constructor. The logger is set only by Initialize, so calls made
 * before it redirect and fail without writing any log. VerifyDomain, the three gMSA methods and
 * SearchDirectoryAccounts have no redirect. Most properties read straight through to the wrapped
 * provider; the secondary controller and port are kept here.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Security;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// Wraps another security provider and, when a call fails with a COM error whose message says a
    /// registry key operation was illegal, sends the same request to the management service
    /// instead. Any other error is logged and rethrown unchanged.
    /// </summary>
    public class FailSafeSecurityProvider : ISecurityProvider

    {
        /// <summary>
        /// The target of every first attempt, and also the source of DomainController, Port and
        /// EnableSwitchOverToSecondary when CreateSecurityParams builds a redirected request.
        /// </summary>
        private ISecurityProvider _innerSecurityProvider;
        /// <summary>
        /// Null until Initialize assigns it. Every log call checks it first, so an earlier failure
        /// still rethrows or redirects, just without a log entry.
        /// </summary>
        private ILogger? _logger;
        /// <summary>
        /// Captured once in the constructor. A later change to ServiceConfiguration does not reach
        /// an instance that already exists.
        /// </summary>
        private readonly string _managementIp;
        /// <summary>
        /// Management port that pairs with _managementIp in every VerifySecurityFromService call.
        /// </summary>
        private readonly int _managmentPort;

        /// <summary>
        /// Copied into each redirected request, so the service can tell which kind of provider to
        /// use for the lookup.
        /// </summary>
        private SecurityType _securityType;

        /// <summary>
        /// The constructor only stores state and reads the service endpoint; it makes no directory
        /// call, so it cannot take the COM fallback.
        /// </summary>
        public FailSafeSecurityProvider(ISecurityProvider innerSecurityProvider, SecurityType securityType)
        {
            _innerSecurityProvider = innerSecurityProvider;

            // The management address is the cluster-bound IP converted to text, because
            // VerifySecurityFromService takes the address as a string.
            _managementIp = ServiceConfiguration.BindToClusterIP.ToString();
            _managmentPort = ServiceConfiguration.ManagementPort;
            _securityType = securityType;
        }

        /// <summary>
        /// Read live from the inner provider on each access, so CreateSecurityParams always sends
        /// the current primary controller.
        /// </summary>
        public string? DomainController => _innerSecurityProvider.DomainController;

        public int Port => _innerSecurityProvider.Port;

        public bool UseSecondary => _innerSecurityProvider.UseSecondary;

        /// <summary>
        /// Unlike the primary settings, this is stored on the wrapper and set only in Initialize;
        /// until then it is null.
        /// </summary>
        public string? SecondaryDomainController { get; private set; }

        /// <summary>
        /// Reads 0 before Initialize runs, although Initialize's own default for this argument is
        /// 389.
        /// </summary>
        public int SecondaryPort { get; private set; }

        /// <summary>
        /// Both get and set pass straight through; the wrapper keeps no principal of its own.
        /// </summary>
        public IPrincipal Principal
        {
            get => _innerSecurityProvider.Principal;
            set => _innerSecurityProvider.Principal = value;
        }

        /// <summary>
        /// Also read by CreateSecurityParams, so setting it here changes the
        /// InitParamSwitchToSecondary value of later redirected requests.
        /// </summary>
        public bool EnableSwitchOverToSecondary
        {
            get => _innerSecurityProvider.EnableSwitchOverToSecondary;
            set => _innerSecurityProvider.EnableSwitchOverToSecondary = value;
        }

        /// <summary>
        /// Comes from the inner provider alone. The service-side Initialize done on the fallback
        /// path changes nothing on this wrapper, so this can stay false after a redirected
        /// Initialize.
        /// </summary>
        public bool IsInitialized => _innerSecurityProvider.IsInitialized;

        public List<User> GetAllDomainUsers(UserInfo adminUserInformation, string searchBase)
        {
            try
            {
                // On success the inner list is returned as it is; neither catch block runs.
                return _innerSecurityProvider.GetAllDomainUsers(adminUserInformation, searchBase);
            }
            catch (COMException comexp)
            {
                // The fallback is chosen by matching the exception message text, so a localized or
                // reworded message will not trigger the fallback and the exception is rethrown.
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    // When Initialize has not run, _logger is null and the redirect happens
                    // without this entry.
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetAllDomainUsers", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    // Starts from the shared connection snapshot; the lines after it add only what
                    // this lookup needs.
                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = adminUserInformation;
                    parameters.SearchBase = searchBase;
                    parameters.MethodType = SecurityProviderMethodType.GetAllDomainUsers;

                    // The `as` cast gives null, not an exception, if the service returns something
                    // other than a List<User>.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as List<User>;
                }
                // A bare throw inside the COM catch does not reach the general Exception catch
                // below, so unmatched COM errors leave without being logged here.
                throw;
            }
            catch (Exception e)
            {
                // Only non-COM exceptions from the inner call land here. An exception thrown by
                // the service call inside the COM block leaves the method without this log line.
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetAllDomainUsers", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Follows the same path as GetAllDomainUsers, except that the service reply is cast to
        /// List&lt;Group&gt;.
        /// </summary>
        public List<Group> GetAllDomainGroups(UserInfo adminUserInformation, string searchBase)
        {
            try
            {
                return _innerSecurityProvider.GetAllDomainGroups(adminUserInformation, searchBase);
            }
            catch (COMException comexp)
            {
                // Any other COM message, such as an access-denied text, fails this test and is
                // rethrown without a log.
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetAllDomainGroups", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = adminUserInformation;
                    parameters.SearchBase = searchBase;
                    parameters.MethodType = SecurityProviderMethodType.GetAllDomainGroups;

                    // A reply of another type becomes null here, so the caller gets a null list
                    // rather than an error.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as List<Group>;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetAllDomainGroups", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// The returned identity comes from the inner provider or, after a registry COM error, from
        /// the service. The out reason comes only from the inner call or from the general catch.
        /// </summary>
        public IIdentity GetCacheIdentityOfUser(UserInfo adminUserInformation, out string failureReason)
        {
            // Set before the call so the out parameter has a value on every path, including when
            // the fallback path returns without passing through the inner provider.
            failureReason = "Not defined";
            try
            {
                // On success, failureReason holds whatever the inner provider wrote, replacing
                // "Not defined".
                return _innerSecurityProvider.GetCacheIdentityOfUser(adminUserInformation, out failureReason);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetCacheIdentityOfUser", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = adminUserInformation;
                    parameters.MethodType = SecurityProviderMethodType.GetCacheIdentityOfUser;

                    // If the service replies with something that is not an IIdentity, the caller
                    // gets null while failureReason still says "Not defined".
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as IIdentity;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetCacheIdentityOfUser", " Unable to verify credentials from service due to error: " + e.Message);
                }
                // Recorded only for non-COM failures; on the registry fallback path the reason
                // stays "Not defined".
                failureReason = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Sends both the user information and the search base, because the redirected lookup needs
        /// the same scope as the local one.
        /// </summary>
        public string GetDomainName(UserInfo userInformation, string searchBase)
        {
            try
            {
                return _innerSecurityProvider.GetDomainName(userInformation, searchBase);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetDomainName", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = userInformation;
                    parameters.SearchBase = searchBase;
                    parameters.MethodType = SecurityProviderMethodType.GetDomainName;

                    // A reply that is not a string becomes null and is not treated as a failure.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as string;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetDomainName", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Looks up directory names for the given user ids; the redirected request carries the id
        /// array along with the admin credentials and search base.
        /// </summary>
        public List<User> GetUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase)
        {
            try
            {
                return _innerSecurityProvider.GetUserDNs(userIds, adminUserInformation, searchBase);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetUserDNs", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = adminUserInformation;
                    parameters.SearchBase = searchBase;
                    // Group ids travel in the same UserIds field in GetGroupDNs, so the service
                    // tells the lookups apart by MethodType alone.
                    parameters.UserIds = userIds;
                    parameters.MethodType = SecurityProviderMethodType.GetUserDNs;

                    // The cast to List<User> matches GetAllDomainUsers, so the caller reads both
                    // replies the same way.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as List<User>;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetUserDNs", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Mirrors GetUserDNs for groups; only the MethodType and the reply cast differ.
        /// </summary>
        public List<Group> GetGroupDNs(string[] groupIds, UserInfo adminUserInformation, string searchBase)
        {
            try
            {
                return _innerSecurityProvider.GetGroupDNs(groupIds, adminUserInformation, searchBase);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetGroupDNs", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = adminUserInformation;
                    parameters.SearchBase = searchBase;
                    // UserIds carries group ids here; MethodType GetGroupDNs tells the service how
                    // to read them.
                    parameters.UserIds = groupIds;
                    parameters.MethodType = SecurityProviderMethodType.GetGroupDNs;

                    // A reply of another type turns into null rather than an exception.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as List<Group>;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetGroupDNs", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns nothing, so a redirected call counts as success simply by not throwing; the
        /// service reply is not checked.
        /// </summary>
        public void Initialize(ILogger logger, string domainController, int port, string? secondaryDomainController = null, int secondaryPort = 389)
        {
            try
            {
                // Logger and secondary settings are stored before the inner call, so they are kept
                // even when the inner initialization throws and the fallback runs.
                _logger = logger;
                SecondaryDomainController = secondaryDomainController;
                SecondaryPort = secondaryPort;

                // If this throws a COMException, the stored logger is already usable in the catch
                // below, unlike in the other methods before Initialize.
                _innerSecurityProvider.Initialize(logger, domainController, port, secondaryDomainController, secondaryPort);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.Initialize", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    // Only the init fields from CreateSecurityParams go to the service; the
                    // domainController and port arguments are not passed as separate fields.
                    parameters.MethodType = SecurityProviderMethodType.Initialize;

                    // The return value is dropped. An exception from the service call propagates
                    // from the COM catch and is not logged by the general catch.
                    CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters);
                }
                else
                    throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.Initialize", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the inner result or, after a registry COM error, the service's bool.
        /// </summary>
        public bool VerifyConnection(UserInfo userInformation)
        {
            try
            {
                // Any bool from the inner provider, false included, is returned without a
                // redirect; only an exception leads to the fallback.
                return _innerSecurityProvider.VerifyConnection(userInformation);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.VerifyConnection", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = userInformation;
                    parameters.MethodType = SecurityProviderMethodType.VerifyConnection;

                    // The unboxing cast throws if the service returns null or a non-bool, and that
                    // exception is not caught by the sibling catch blocks.
                    return (bool)CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters);
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.VerifyConnection", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// The only forwarding method that has try/catch but no redirect: even a COMException with
        /// the registry text is rethrown.
        /// </summary>
        public bool VerifyDomain()
        {
            try
            {
                return _innerSecurityProvider.VerifyDomain();
            }
            catch (COMException)
            {
                // Rethrown at once, so COM errors skip the general catch and its log.
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    // The log tag says VerifyConnection even though this is VerifyDomain.
                    _logger.Error("FailSafeSecurityProvider.VerifyConnection", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Unlike GetCacheIdentityOfUser, a non-COM failure leaves failureReason as the inner call
        /// set it or null, not the exception message.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, out string failureReason)
        {
            // Null is assigned to the out parameter so it is set on every path; on the fallback
            // path it stays null.
            failureReason = null;
            try
            {
                // On success the inner provider's reason replaces the null set above.
                return _innerSecurityProvider.VerifyUser(userInformation, out failureReason);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.VerifyUser", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = userInformation;
                    parameters.MethodType = SecurityProviderMethodType.VerifyUser;

                    // Same unboxing as VerifyConnection: a null reply throws
                    // NullReferenceException and a non-bool reply throws InvalidCastException,
                    // both outside the sibling catches.
                    return (bool)CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters);
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.VerifyUser", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Checks a user given by DN and name. On the inner path the inner provider may update
        /// isGroup; the redirect path returns only a bool.
        /// </summary>
        public bool VerifyUser(UserInfo userInformation, string newUserDn, string newUserName, ref bool isGroup)
        {
            try
            {
                bool isLocal = _innerSecurityProvider.VerifyUser(userInformation, newUserDn, newUserName, ref isGroup);
                // The branch returns isLocal unchanged: true gives true and false gives false.
                if (isLocal == true)
                {
                    return true;
                }

                return false;
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.VerifyUser", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserInformation = userInformation;
                    // The DN and the display name both travel in dedicated fields so the service
                    // can run the same check.
                    parameters.NewUserDn = newUserDn;
                    parameters.NewUserName = newUserName;
                    // isGroup is not sent to the service, so on this path the ref value stays as
                    // the caller passed it.
                    parameters.MethodType = SecurityProviderMethodType.VerifyUserWithUserRepresentation;

                    return (bool)CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters);
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.VerifyUser", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Snapshot of the wrapped provider's current connection settings, attached to every
        /// redirected request so the service can set up its own provider the same way.
        /// </summary>
        private SecurityVerificationParams CreateSecurityParams()
        {
            // Port is put into InitParamSecondaryPort, and no field carries SecondaryPort.
            return new SecurityVerificationParams() { SecurityType = _securityType, InitParamDomainController = DomainController, InitParamSecondaryPort = Port, InitParamSecondaryDomainController = SecondaryDomainController, InitParamSwitchToSecondary = EnableSwitchOverToSecondary };
        }

        /// <summary>
        /// Authorizes a name and password against the supplied groups; the matched Group or null
        /// comes back from either path.
        /// </summary>
        public Group AuthorizeUserUsingGroups(string userName, string pass, Group[] groups, out string failureReason)
        {
            failureReason = null;
            try
            {
                var Group = _innerSecurityProvider.AuthorizeUserUsingGroups(userName, pass, groups, out failureReason);
                // Both branches return the inner value, so a null result means no group matched,
                // not an error.
                if (Group is not null)
                {
                    return Group;
                }
                return null;
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        // The log tag is AuthorizeNodeinGroup, not the method name, so logs for
                        // this method have to be searched under that tag.
                        _logger.CriticalInfo("FailSafeSecurityProvider.AuthorizeNodeinGroup", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.UserName = userName;
                    // The password goes into the request sent to the management service, next to
                    // the user name and the group array.
                    parameters.Pass = pass;
                    parameters.Groups = groups;
                    parameters.MethodType = SecurityProviderMethodType.AuthorizeUserUsingGroups;

                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as Group;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.AuthorizeNodeinGroup", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Unlike the methods that take UserInfo, this one gets admin credentials as separate
        /// strings, and the redirect passes them on as AdminUserId and AdminPass.
        /// </summary>
        public string GetDNOfUser(string adminUserId, string adminPass, string userName, string searchBase)
        {
            try
            {
                return _innerSecurityProvider.GetDNOfUser(adminUserId, adminPass, userName, searchBase);
            }
            catch (COMException comexp)
            {
                if (comexp.Message.Contains("Illegal operation attempted on a registry key"))
                {
                    if (_logger is not null)
                    {
                        _logger.CriticalInfo("FailSafeSecurityProvider.GetDNOfUser", " Unable to verify credentials. Redirecting to NCacheService for verification.");
                    }

                    var parameters = CreateSecurityParams();
                    parameters.AdminUserId = adminUserId;
                    parameters.AdminPass = adminPass;
                    parameters.UserName = userName;
                    parameters.SearchBase = searchBase;
                    parameters.MethodType = SecurityProviderMethodType.GetDNOfUser;

                    // A reply of another type becomes null, so a null DN can mean either no match
                    // or an unexpected reply.
                    return CacheServerModerator.VerifySecurityFromService(_managementIp, _managmentPort, CacheManagement.CacheContext.IpcHead, parameters) as string;
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger is not null)
                {
                    _logger.Error("FailSafeSecurityProvider.GetDNOfUser", " Unable to verify credentials from service due to error: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// No try/catch: every exception, a registry COM error included, reaches the caller with no
        /// log and no redirect.
        /// </summary>
        public List<GmsaUser> GetAllDomainGmsaUsers(UserInfo adminUserInformation, string searchBase)
        {
            return _innerSecurityProvider.GetAllDomainGmsaUsers(adminUserInformation, searchBase);
        }

        /// <summary>
        /// Plain forward like GetAllDomainGmsaUsers; the registry fallback does not cover gMSA
        /// lookups.
        /// </summary>
        public List<GmsaUser> GetGmsaUserDNs(string[] userIds, UserInfo adminUserInformation, string searchBase)
        {
            return _innerSecurityProvider.GetGmsaUserDNs(userIds, adminUserInformation, searchBase);
        }

        /// <summary>
        /// Also forwarded without handling, so a gMSA check fails with whatever the inner provider
        /// throws.
        /// </summary>
        public bool VerifyGmsaUser(UserInfo userInformation, string newUserDn, string newUserName)
        {
            return _innerSecurityProvider.VerifyGmsaUser(userInformation, newUserDn, newUserName);
        }

        /// <summary>
        /// No fallback: every exception from the inner search, including cancellation, propagates
        /// unchanged.
        /// </summary>
        public DirectoryAccountSearchResult SearchDirectoryAccounts(UserInfo credentials, string searchBase, string term, bool includeGmsa, CancellationToken cancellationToken)
        {
            return _innerSecurityProvider.SearchDirectoryAccounts(credentials, searchBase, term, includeGmsa, cancellationToken);
        }
    }
}
