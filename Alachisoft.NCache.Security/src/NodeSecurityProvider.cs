/*
 * Decides node authorization by checking a user name and password against the security
 * configuration and a directory service. Authorize allows everything when security is disabled.
 * Otherwise a user listed in the configuration is authenticated through the ISecurityProvider, and
 * the resulting principal is then passed to CacheXMLAuthorizationProvider.AuthorizeNode. An
 * unlisted user is instead checked against the configured administrator groups. The identity and
 * principal from the latest user lookup stay in fields exposed by CurrentIdentity and
 * CurrentPrincipal. A shared instance is available through NodeSecurity, and Authorize passes the
 * logger stored by SetLogger, null if none was set.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.FeatureUsageData;

using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Security.Util;

using System;
using System.Collections;
using System.Diagnostics;
using System.Security.Principal;

namespace Alachisoft.NCache.Security
{
    public class NodeSecurityProvider : ICacheSecurityProvider
    {
        /// <summary>
        /// Defaults to the object cached by SecurityUtil.GetSecurityProvider, so instances built by
        /// the constructor share and re-initialize one provider. SetSecurityProvider replaces it
        /// for this instance only.
        /// </summary>
        private ISecurityProvider _securityProvider;
        private static NodeSecurityProvider provider;
        private CacheXMLAuthorizationProvider authorizeProvider;

        private IIdentity currentUserIdentity;
        private IPrincipal currentUserPrincipal;
        private Feature _securityFeature;


        private Feature _nodeSecurityFeature;
        private ILogger _logger;
        

        public NodeSecurityProvider()
        {

            authorizeProvider = new CacheXMLAuthorizationProvider();
            _securityProvider = SecurityUtil.GetSecurityProvider();


        }


        public void SetSecurityProvider(ISecurityProvider securityProvider)
        {
            _securityProvider = securityProvider;

        }

        public ISecurityProvider SecurityProvider { get { return _securityProvider; } }

        public bool Authorize(string userName, string password, string cacheId, out string failureReason)
        {
            // The out parameter needs a value on every path. Returns of false that bypass both the
            // provider and the exception handler keep this default.
            failureReason = "FailedToAuthorize";

            CacheXMLAuthorizationProvider.LoadSecurity();
            // When security is disabled in the configuration, any caller is authorized, including
            // one with a null user name.
            if (CacheXMLAuthorizationProvider.Configuration.Enabled == false)
            {
                return true;
            }


            try
            {
                // A null user name falls through to the final return false.
                if (userName != null)
                {
                    // checking if the user is configured or not
                    User usr = CacheXMLAuthorizationProvider.GetUserById(userName);
                    Group[] grp = CacheXMLAuthorizationProvider.Configuration.Administrator.Groups;
                    // This rejects only when the user is unlisted and no group array exists. An
                    // empty group array passes this test, skips the group branch and ends at the
                    // final false.
                    if (usr == null && grp == null)
                    {
                        return false;
                    }

                    // this is the name and password with which which windows will be accessed.
                    if (usr != null)
                    {
                        UserInfo aUserInfo = new UserInfo();
                        aUserInfo.UserId = userName;
                        aUserInfo.Password = password;
                        aUserInfo.UserDn = usr.DN;
                        var nameandPass = new NamePasswordCredential(userName, password,
                         CacheXMLAuthorizationProvider.Configuration.DomainController.DomainControllerName,
                         CacheXMLAuthorizationProvider.Configuration.DomainController.Port,
                         CacheXMLAuthorizationProvider.Configuration.SecondaryDomainController.DomainControllerName,
                         CacheXMLAuthorizationProvider.Configuration.SecondaryDomainController.Port, usr.DN);

                        // The provider is given the configured primary and secondary domain
                        // controllers on every call, before the user lookup.
                        _securityProvider.Initialize(_logger, nameandPass.DomainController,nameandPass.Port,nameandPass.SecondaryDomainController,nameandPass.SecondaryPort);
                        // The field is overwritten even when the lookup fails, leaving it null.
                        // The provider's failureReason then accompanies the final false.
                        currentUserIdentity = _securityProvider.GetCacheIdentityOfUser(aUserInfo, out failureReason);
                         if (currentUserIdentity != null)
                        {
                            currentUserPrincipal = _securityProvider.Principal;
                            // CurrentIdentity and CurrentPrincipal already hold this user when
                            // AuthorizeNode runs, even if it returns false.
                            return authorizeProvider.AuthorizeNode(currentUserPrincipal, currentUserIdentity.Name);
                        }

                    }
                    else if (grp != null && grp.Length != 0)
                    {

                        _securityProvider.Initialize(_logger, CacheXMLAuthorizationProvider.Configuration.DomainController.DomainControllerName, CacheXMLAuthorizationProvider.Configuration.DomainController.Port, CacheXMLAuthorizationProvider.Configuration.SecondaryDomainController.DomainControllerName, CacheXMLAuthorizationProvider.Configuration.SecondaryDomainController.Port);

                        // For an unlisted user, any non-null group returned counts as
                        // authorization, and the group itself is not used further.
                        Group userInfo = _securityProvider.AuthorizeUserUsingGroups(userName, password, grp, out failureReason);
                        if(userInfo!= null)
                        {
                            return true;
                        }

                        return false;

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the directory provider, becomes false. The
                // user name and exception text go into failureReason, and the exception is also
                // written to the event log.
                failureReason = string.Format("Failure authenticating {0} + Error:{1}", userName, ex);

                AppUtil.LogEvent("Exception while authorizing: " + ex?.ToString(), EventLogEntryType.Error);

                return false;
            }

            return false;
        }



        /// <summary>
        /// Created on the first read if no instance has been set. The setter lets another instance
        /// replace the shared one.
        /// </summary>
        public static NodeSecurityProvider NodeSecurity
        {
            get
            {
                if (provider == null)
                {
                    provider = new NodeSecurityProvider();                    
                }
                return provider;
            }

            set
            {
                provider = value;
            }

        }

        public IIdentity CurrentIdentity
        {
            get { return currentUserIdentity; }

            set { currentUserIdentity = value; }

        }
        public IPrincipal CurrentPrincipal
        {
            get { return currentUserPrincipal; }

            set { currentUserPrincipal = value; }
        }

        /// <summary>
        /// Both Initialize overloads only record feature usage, and neither reads its arguments.
        /// </summary>
        public void Initialize(object initParam)
        {
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NCacheSecurity, FeatureEnum.NA).UpdateUsageTime();
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NodeToNodeAuthorization, FeatureEnum.NCacheSecurity).UpdateUsageTime();
        }
        public void Initialize(IDictionary users, IDictionary gMSAUsers, IDictionary groups)
        {
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NCacheSecurity, FeatureEnum.NA).UpdateUsageTime();
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.NodeToNodeAuthorization, FeatureEnum.NCacheSecurity).UpdateUsageTime();
        }
        public void UnInitialize()
        {
        }
        public void SetDefaultUser(string userName, string password)
        {
            throw new NotSupportedException();
        }
        public void SetLogger(ILogger logger)
        {
            _logger= logger;
        }

        public bool SecurityEnable { get { throw new NotSupportedException(); } }
    }
}
