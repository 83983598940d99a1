/*
 * Copies settings edited in the clustered-cache details view onto the server configuration held by
 * the session's ClusterCacheManager, and answers polling requests about nodes and clients.
 * ApplyHotApplicableAdvanced overwrites expiration, logging, client, serialization, write-behind,
 * alert and security settings on that configuration from bound properties, JSON strings and
 * session data; it returns nothing and sends nothing to the servers itself.
 * OnPostApplyBasicConfiguration checks configuration synchronization first, then writes storage,
 * eviction, logging and compression values and calls either the hot or the full apply on the
 * manager. The OnGet handlers run their lookups through TaskHelper.RunTaskAsync and answer with an
 * empty string, or the given node IP, when a call throws.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Changes the object returned by the manager's CacheSettings property directly and returns
        /// nothing. Loader tags are the one exception: they are written to CacheConfig rather than
        /// to cacheServerConfig.
        /// </summary>
        public void ApplyHotApplicableAdvanced()
        {
            // The returned helper is used later to rebuild the user, gMSA user and group lists in
            // the security section.
            SecurityHelper securityHelper = VerifyConnection();

            // If the session's manager for this ID is not a ClusterCacheManager, the as-cast
            // yields null and reading CacheSettings throws before any setting is changed.
            var cacheServerConfig = (SessionCacheManager.GetCacheManager(CacheConfig.ConfigID) as ClusterCacheManager).CacheSettings;

            cacheServerConfig.CacheSettings.Cleanup.Interval = CacheConfig.CacheSettings.Cleanup.Interval;

            // The four expiration values come from separate bound properties, while the enabled
            // flags below are taken from CacheConfig.
            cacheServerConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default = DefaultAbsolute;
            cacheServerConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer = DefaultAbsoluteLonger;
            cacheServerConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default = DefaultSliding;
            cacheServerConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer = DefaultSlidingLonger;
            cacheServerConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled;
            cacheServerConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled;
            cacheServerConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled;
            cacheServerConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled;

            // IsExpirationEnabled is the OR of the four flags: with only sliding "longer" enabled
            // it is true, and with all four off it is false.
            if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled ||
                CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled)
            {
                cacheServerConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = true;
            }
            else
            {
                cacheServerConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = false;
            }

            // One view switch drives notices, warnings and debug tracing together; error tracing
            // is set separately in OnPostApplyBasicConfiguration.
            if (DetailedLogging)
            {
                cacheServerConfig.CacheSettings.Log.TraceNotices = true;
                cacheServerConfig.CacheSettings.Log.TraceWarnings = true;
                cacheServerConfig.CacheSettings.Log.TraceDebug = true;
            }
            else
            {
                cacheServerConfig.CacheSettings.Log.TraceNotices = false;
                cacheServerConfig.CacheSettings.Log.TraceWarnings = false;
                cacheServerConfig.CacheSettings.Log.TraceDebug = false;
            }
            // An empty ClientSettings is created when missing so that ApplyClientSettingsFromView
            // always gets an object to write into; ClientCache is passed as it stands.
            if (cacheServerConfig.CacheSettings.ClientSettings == null)
            {
                cacheServerConfig.CacheSettings.ClientSettings = new ClientSettings();
            }
            ApplyClientSettingsFromView(cacheServerConfig.CacheSettings.ClientSettings, cacheServerConfig.CacheSettings.ClientCache);

            // The compact classes are replaced only when the view sent something other than null
            // or EmptyArray; otherwise the existing list is kept. JSON that reads as null leaves
            // CompactClasses null.
            if (ViewCompactSerlization != null && !ViewCompactSerlization.Equals(EmptyArray))
            {
                if (cacheServerConfig.CacheSettings.CompactSerialization == null)
                {
                    cacheServerConfig.CacheSettings.CompactSerialization = new CompactSerialization();
                }
                CompactClass[] compactClasses = JsonConvert.DeserializeObject<CompactClass[]>(ViewCompactSerlization);
                cacheServerConfig.CacheSettings.CompactSerialization.CompactClasses = compactClasses;
            }
            // Write-behind values are written only when a backing source exists, write-through
            // exists and write-through is enabled; in every other case the view's batching,
            // throttling and failed-operation values are ignored.
            if (cacheServerConfig.CacheSettings.BackingSource != null)
            {
                if (cacheServerConfig.CacheSettings.BackingSource.Writethru != null)
                {
                    if (cacheServerConfig.CacheSettings.BackingSource.Writethru.Enabled)
                    {
                        if (cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind == null)
                        {
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new WriteBehind();
                        }
                        // With batching on, a new BatchConfig replaces any existing one. With
                        // batching off, an existing BatchConfig still gets the view's interval and
                        // delay, but none is created.
                        if (EnableBatching)
                        {
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig = new BatchConfig();
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "batch";
                        }
                        else
                        {
                            if (cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig != null)
                            {
                                cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                                cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;
                            }
                            cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "non-batch";
                        }
                        // Throttling, requeue limit and eviction ratio are applied in both batch
                        // and non-batch mode.
                        cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = ThrottlingOperations;
                        cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = FailedOpsQueueLimit;
                        cacheServerConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = FailedOpsEvictionRatio;
                    }

                }
            }
            // The alerts section stays null only when e-mail alerts are off and the server config
            // has no alerts section. In every other case it is rebuilt from new objects, so any
            // existing alert setting not copied below is replaced. A stored password is kept
            // when none is entered.
            if (!CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled && cacheServerConfig.CacheSettings.AlertsNotifications == null)
            {
                cacheServerConfig.CacheSettings.AlertsNotifications = null;
            }
            else
            {
                // Read before the section is replaced; the null-conditional chain gives null when
                // there is no alerts or e-mail section.
                var existingPassword = cacheServerConfig.CacheSettings.AlertsNotifications?.EMailNotifications?.Password;
                cacheServerConfig.CacheSettings.AlertsNotifications = new AlertsNotifications();
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications = new EmailNotifications();
                // A newly entered password is encrypted with a key fetched from a cluster node.
                // Nodes are tried in list order, a failing node is logged and the next one tried;
                // if every node fails, Password stays null on the new object.
                if (!string.IsNullOrEmpty(EMailNotificationPassword))
                {

                    foreach (ServerNode node in cacheServerConfig.CacheDeployment.Servers.NodesList)
                    {
                        try
                        {
                            // The key is stored in the static
                            // EncryptionUtil.CredentialsEncryptionKey, which EncryptKey on the
                            // next line relies on, so the fetch must come first.
                            EncryptionUtil.CredentialsEncryptionKey = nodeManager.CreateOrGet(node.IP).GetCEKFromServer(securityModel, cancellationToken);
                            cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Password = EncryptionUtil.EncryptKey(EMailNotificationPassword, true);
                            // Stops at the first node whose key fetch and encryption both succeed.
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex.ToString());
                        }
                    }
                }
                else
                {
                    cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Password = existingPassword;
                }
                // The server value is replaced even when the view left the port at its default.
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpPort = SmtpPort;

                // The SMTP server, sender, flags, login and security protocol all come from
                // CacheConfig, the model the view posted.
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpServer = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpServer;
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Sender = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Sender;
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled;
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Authentication = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Authentication;
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Login = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Login;
                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.TLS = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.TLS;

                cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.SecurityProtocol = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.SecurityProtocol;

                // Alert types are rebuilt from CacheConfig; any type not copied here keeps the new
                // object's default.
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes = new AlertsTypes();
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStart = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStart;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStop = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStop;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheSize = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheSize;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.StartTransferStarted = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.StartTransferStarted;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.PartialConnectivityDetected = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.PartialConnectivityDetected;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeJoined = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeJoined;
                cacheServerConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeLeft = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeLeft;


                // Recipients are read from the session entry "EmailRecipients", not from
                // CacheConfig; without that entry the list stays empty.
                IList<string> recipients = new List<string>();
                if (HttpContext.Session.TryGetValue("EmailRecipients", out byte[] serializedRecipientList))
                {
                    recipients = (IList<string>)Helper.DeSerialize(serializedRecipientList);
                }
                // With zero recipients the Recipients array is left as the new object's default,
                // so no recipients are carried over from the old section.
                if (recipients.Count > 0)
                {
                    int i = 0;
                    // The array is sized to the recipient count and filled in enumeration order;
                    // each address becomes the ID of one NotificationRecipient.
                    cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients = new NotificationRecipient[recipients.Count];
                    foreach (string recipient in recipients)
                    {
                        NotificationRecipient notificationRecipient = new NotificationRecipient();
                        notificationRecipient.ID = recipient;
                        cacheServerConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients[i++] = notificationRecipient;
                    }
                }
            }

            // The security section is rebuilt only when the view sent non-empty JSON; otherwise
            // the server's section is left unchanged.
            if (ViewSecurityInfo != null && !ViewSecurityInfo.Equals(EmptyArray))
            {
                Security securityObject = JsonConvert.DeserializeObject<Security>(ViewSecurityInfo);
                // IDs are joined with a trailing comma, for example users "a" and "b" give "a,b,",
                // and the last comma is removed before splitting.
                string users = "";
                string gmsaUsers = "";
                string groups = "";
                // Users, gMSA users and groups are each read when present, independently of one
                // another.
                if (securityObject != null)
                {
                    if (securityObject.Users != null)
                    {
                        foreach (User user in securityObject.Users)
                        {
                            users = users + user.Id + ",";
                        }
                    }
                    if (securityObject.gmsaUsers != null)
                    {
                        foreach (GmsaUser GmsaUser in securityObject.gmsaUsers)
                        {
                            gmsaUsers = gmsaUsers + GmsaUser.Id + ",";
                        }
                    }
                    if (securityObject.Groups != null)
                    {
                            foreach (Group group in securityObject.Groups)
                            {
                                groups = groups + group.Id + ",";
                            }
                    }
                }
                // Without a security model the deserialized object is stored as it is, without the
                // helper updates below.
                if (securityModel != null)
                {
                    if (users.Length > 0)
                    {
                        // Dropping the trailing comma keeps Split(',') from producing an empty
                        // last entry: "a,b," becomes "a,b", which splits into two IDs.
                        users = users.Remove(users.Length - 1, 1);
                        ArrayList serverUsers = new ArrayList();
                        if (cacheServerConfig.CacheSettings.Security != null)
                        {
                            // The server's current users form the base list, empty when the
                            // section or its user list is missing.
                            serverUsers = new ArrayList(cacheServerConfig.CacheSettings.Security.Users == null
                                ? new User[0]
                                : cacheServerConfig.CacheSettings.Security.Users);
                        }

                        // The helper receives the server's existing users and the IDs from the
                        // view; the list it returns replaces the users parsed from the JSON.
                        ArrayList userList = securityHelper.GetUpdatedUsers(securityModel, serverUsers,
                            users.Split(','));
                        List<User> userArray = new List<User>();
                        foreach (var user in userList)
                        {
                            // The as-cast turns any element that is not a User into a null entry
                            // rather than throwing.
                            userArray.Add(user as User);
                        }

                        securityObject.Users = userArray.ToArray();
                    }
                    if (gmsaUsers.Length > 0)
                    {
                        // Follows the same steps as the user list: trim, take the server's current
                        // gMSA users, and replace them with the helper's result.
                        gmsaUsers = gmsaUsers.Remove(gmsaUsers.Length - 1, 1);
                        ArrayList serverGmsaUsers = new ArrayList();
                        if (cacheServerConfig.CacheSettings.Security != null)
                        {
                            serverGmsaUsers = new ArrayList(cacheServerConfig.CacheSettings.Security.gmsaUsers == null
                                ? new GmsaUser[0]
                                : cacheServerConfig.CacheSettings.Security.gmsaUsers);
                        }

                        ArrayList GmsaUserList = securityHelper.GetUpdatedGmsaUsers(securityModel, serverGmsaUsers,
                            gmsaUsers.Split(','));
                        List<GmsaUser> GmsaUserArray = new List<GmsaUser>();
                        foreach (var gmsaUser in GmsaUserList)
                        {
                            GmsaUserArray.Add(gmsaUser as GmsaUser);
                        }

                        securityObject.gmsaUsers = GmsaUserArray.ToArray();
                    }
                    if (groups.Length > 0)
                    {
                        groups = groups.Remove(groups.Length - 1, 1);
                        ArrayList serverGroups = new ArrayList();
                        if (cacheServerConfig.CacheSettings.Security != null)
                        {
                            serverGroups = new ArrayList(cacheServerConfig.CacheSettings.Security.Groups == null
                                ? new Group[0]
                                : cacheServerConfig.CacheSettings.Security.Groups);
                        }

                        // Groups go to the helper as a typed array, so the ArrayList is copied
                        // element by element first.
                        Group[] groupArr = new Group[serverGroups.Count];
                        if (serverGroups != null)
                        {
                            int i = 0;
                            foreach (var group in serverGroups)
                            {
                                // This direct cast throws InvalidCastException for an element that
                                // is not a Group, unlike the as-casts used for the other lists.
                                groupArr[i] = (Group)group;
                                i++;
                            }
                        }

                        // The list returned by the helper replaces the groups parsed from the
                        // view.
                        ArrayList groupList = securityHelper.GetUpdatedGroups(securityModel, groupArr,
                            groups.Split(','));
                        List<Group> groupArray = new List<Group>();
                        foreach (var serverGroup in groupList)
                        {
                            groupArray.Add(serverGroup as Group);
                        }

                        securityObject.Groups = groupArray.ToArray();
                    }
                }
                // The whole Security section is replaced, including any field the view JSON did
                // not carry; JSON that reads as null leaves Security null.
                cacheServerConfig.CacheSettings.Security = securityObject;
            }

            // Loader tags are cleared when the view sent null or EmptyArray; if the JSON
            // deserializes to null, the existing tags are left unchanged.
            if(ViewDistributionDatasets != null && !ViewDistributionDatasets.Equals(EmptyArray))
            {
                TagList distributedDataLoaders = new TagList();
                LoaderTag[] loaderTags = JsonConvert.DeserializeObject<LoaderTag[]>(ViewDistributionDatasets);
                if (loaderTags != null)
                {
                    distributedDataLoaders.DistributionHints = loaderTags;

                    CacheConfig.CacheSettings.CacheLoader.Tags = distributedDataLoaders;
                }
            }
            else
            {
                CacheConfig.CacheSettings.CacheLoader.Tags = null;
            }
        }
        /// <summary>
        /// Answers with a KeyValuePair holding the validation info when synchronization fails, a
        /// message string when a hot size change is refused, and true otherwise.
        /// </summary>
        public JsonResult OnPostApplyBasicConfiguration(string configId, int cachesize, string compressionEnabled, int thresholdsize, string errorlogging, bool autostart, string evictionEnabled, string policy, int percentage, string priority, bool isHotApply)
        {
            ClusterCacheManager cacheManager =
                SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

            // Synchronization is checked before anything is written, so on failure the
            // configuration is left untouched.
            ValidationInfo info = cacheManager.ValidateConfigSynchronization(cancellationToken);
            if (info.validationCode != (int)ValidationCodes.Success)
            {
                return new JsonResult(new KeyValuePair<string, ValidationInfo>("validationexception", info));
            }

            Alachisoft.NCache.Config.NewDom.CacheServerConfig cacheServerConfig = cacheManager.CacheSettings;
            cacheServerConfig.CacheSettings.Initialize();

            cacheServerConfig.CacheSettings.Storage.Size = cachesize;
            // The storage type is always set to "heap", whatever was posted.
            cacheServerConfig.CacheSettings.Storage.Type = "heap";
            cacheServerConfig.CacheSettings.EvictionPolicy.Policy = policy;
            decimal percentageVal;
            // The int is formatted and parsed back as a decimal, so 40 becomes 40m; a failed parse
            // would leave 0.
            Decimal.TryParse(percentage.ToString(), out percentageVal);
            cacheServerConfig.CacheSettings.EvictionPolicy.EvictionRatio = percentageVal;
            cacheServerConfig.CacheSettings.EvictionPolicy.DefaultPriority = priority;
            cacheServerConfig.CacheSettings.AutoStartCacheOnServiceStartup = autostart;
            bool errorLogEnabled;
            // Boolean.TryParse accepts "true" or "false" in any letter case; any other text, null
            // included, gives false, so logging is then disabled.
            Boolean.TryParse(errorlogging, out errorLogEnabled);
            cacheServerConfig.CacheSettings.Log.Enabled = errorLogEnabled;
            // TraceErrors always follows Log.Enabled.
            if (errorLogEnabled)
            {
                cacheServerConfig.CacheSettings.Log.TraceErrors = true;
            }
            else
            {
                cacheServerConfig.CacheSettings.Log.TraceErrors = false;
            }

            bool enableCompression;
            Boolean.TryParse(compressionEnabled, out enableCompression);
            cacheServerConfig.CacheSettings.Compression.Enabled = enableCompression;
            cacheServerConfig.CacheSettings.Compression.Threshold = thresholdsize;

            bool enableEviction;
            Boolean.TryParse(evictionEnabled, out enableEviction);
            cacheServerConfig.CacheSettings.EvictionPolicy.Enabled = enableEviction;

            // This local security model, read from the session, hides the member of the same name
            // that the other handlers use.
            SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");

            if (isHotApply)
            {
                // The feasibility check runs only for a hot apply and only with the new cache
                // size. On refusal the values above are already written to cacheServerConfig but
                // are not applied.
                if (cacheManager.IsApplyFeasible(cachesize))
                {
                    // The call's return value is not used; the handler answers true as soon as the
                    // call returns.
                    cacheManager.ApplyHotConfigurationAsync(securityModel, cancellationToken);
                }
                else
                {
                    return new JsonResult("You need to remove some data from cache before applying the new size.");
                }
            }
            else
            {
                cacheManager.ApplyConfigurationAsync(securityModel, cancellationToken);
            }

            return new JsonResult(true);
        }
        /// <summary>
        /// The lookup runs with CancellationToken.None, so it is not tied to the request's
        /// cancellation.
        /// </summary>
        public Task<JsonResult> OnGetNodeIpAndName(string nodeIp)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                return new JsonResult(GetNodeIpAndName(nodeIp));
            }, CancellationToken.None);
        }

        public string GetNodeIpAndName(string nodeIp)
        {
            try
            {
                string nodeNameIp = NodeManager.Instance.CreateOrGet(nodeIp).GetNodeIpAndName();

                if (nodeNameIp.Split(" ").Length == 1 && _logger != null && _logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogInformation("Unable to fetch name of node: " + nodeIp);
                }

                return nodeNameIp;
            }
            catch
            {
                // On any exception the caller gets back the IP it passed in, so the view can still
                // show something.
                return nodeIp;
            }
        }
        public Task<JsonResult> OnGetNodeName(string nodeIp)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    // Any failure while getting the node or its name becomes an empty-string
                    // answer.
                    return new JsonResult(NodeManager.Instance.CreateOrGet(nodeIp).Name);
                }
                catch
                {
                    return new JsonResult("");
                }
            }, CancellationToken.None);
        }

        public Task<JsonResult> OnGetPollForStatus(string configId)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    // Any exception, including a null manager from the as-cast, becomes an
                    // empty-string answer.
                    return new JsonResult((SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager)
                        .GetServerStatus(false));
                }
                catch
                {
                    return new JsonResult("");
                }
            }, CancellationToken.None);
        }

        public Task<JsonResult> OnGetPollForClientNodeStatus(string configId)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    ClusterCacheManager cacheManager =
                        SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                    ClientNodeNames = new Dictionary<string, ClientStatus>();
                    // Uses the page's securityModel member, not a value read from the session as
                    // in OnPostApplyBasicConfiguration.
                    ClientNodeNames = cacheManager.GetClientNodeStatus(securityModel);
                    // The result is kept both on the page property and on the manager, so later
                    // reads of either one see the latest poll.
                    cacheManager.ClientNodeNames = ClientNodeNames;
                    return new JsonResult(ClientNodeNames);

                }
                catch
                {
                    // On failure the client dictionary may already have been replaced with an
                    // empty one, while the answer is an empty string.
                    return new JsonResult("");
                }
            }, CancellationToken.None);
        }
    }
}
