/*
 * Applies the advanced-settings form of a clustered cache's details page to the page's CacheConfig
 * and pushes the result to the cluster through the ClusterCacheManager held in the session.
 * ApplyAdvancedConfiguration starts from the manager's stored settings and copies over the fields
 * the form does not edit. It then overlays view-bound values, lists kept in the HTTP session and
 * JSON trees posted by the page, and runs helper steps for indexes, client settings, backing
 * source, modules and custom dependency before one UpdateCacheConfig call. Secrets are encrypted
 * with a key fetched from the first cluster node that answers. Two JSON handlers apply client
 * cache settings and remove a read-through provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Builds the final cache configuration in CacheConfig, which already holds the form-bound
        /// values, and sends it with UpdateCacheConfig as its last step, so every change below
        /// reaches the cluster together. clusterConfigId selects this cache's entry in the
        /// session-stored cache loader parameters and is passed on to ConfigureBackingSource.
        /// </summary>
        public void ApplyAdvancedConfiguration(string clusterConfigId)
        {
            // The returned helper is used further down to merge the posted security users, gMSA
            // users and groups with the ones currently configured.
            SecurityHelper securityHelper = VerifyConnection();
            // The manager registered under the config ID must be a ClusterCacheManager; with any
            // other type the as-cast gives null and the next line throws. cacheSettings is the
            // stored configuration that the form values are laid over.
            ClusterCacheManager cluster_manager = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID) as ClusterCacheManager;
            var cacheSettings = cluster_manager.CacheSettings;

            // Storage and EvictionPolicy are replaced by new objects, so of these sections only
            // the values copied here and the eviction Enabled flag and storage type set below
            // survive; anything else bound from the view is dropped.
            CacheConfig.CacheSettings.Storage = new Storage();
            CacheConfig.CacheSettings.Storage.Size = cacheSettings.CacheSettings.Storage.Size;
            CacheConfig.CacheSettings.EvictionPolicy = new Alachisoft.NCache.Config.Dom.EvictionPolicy();
            CacheConfig.CacheSettings.EvictionPolicy.Policy = cacheSettings.CacheSettings.EvictionPolicy.Policy;
            CacheConfig.CacheSettings.EvictionPolicy.EvictionRatio = cacheSettings.CacheSettings.EvictionPolicy.EvictionRatio;
            CacheConfig.CacheSettings.EvictionPolicy.DefaultPriority = cacheSettings.CacheSettings.EvictionPolicy.DefaultPriority;
            // Log is created only when the view left it null, because its Enabled and trace flags
            // are written below and need an instance.
            if (CacheConfig.CacheSettings.Log == null) { CacheConfig.CacheSettings.Log = new Log(); }
            CacheConfig.Store = cacheSettings.Store;
            // A clone of the stored client cache config is assigned, not the stored instance, and
            // ApplyClientSettingsFromView later changes its logging; null stays null.
            CacheConfig.CacheSettings.ClientCache = cacheSettings.CacheSettings.ClientCache != null ? (ClientCacheConfig)cacheSettings.CacheSettings.ClientCache.Clone() : null;


            // The serialization formatter is carried over only for the persistence and distributed
            // Lucene store types; encryption and provider settings are carried over only for the
            // persistence type.
            if (StoreTypeUtil.IsDistributedCacheWithPersistence(cacheSettings.Store) || StoreTypeUtil.IsDistributedLucene(cacheSettings.Store))
            {
                CacheConfig.CacheSettings.SerializationFormatter = cacheSettings.CacheSettings.SerializationFormatter;
            }
            if (StoreTypeUtil.IsDistributedCacheWithPersistence(cacheSettings.Store))
            {
                CacheConfig.CacheSettings.Encryption = cacheSettings.CacheSettings.Encryption;
                SetProviderSettingsInConfig(cacheSettings);
            }

            CacheConfig.CacheSettings.Log.Enabled = cacheSettings.CacheSettings.Log.Enabled;
            CacheConfig.CacheSettings.Compression = new Compression();
            CacheConfig.CacheSettings.Compression.Enabled = cacheSettings.CacheSettings.Compression.Enabled;
            CacheConfig.CacheSettings.Compression.Threshold = cacheSettings.CacheSettings.Compression.Threshold;
            CacheConfig.CacheSettings.EvictionPolicy.Enabled = cacheSettings.CacheSettings.EvictionPolicy.Enabled;
            CacheConfig.CacheSettings.AutoStartCacheOnServiceStartup = cacheSettings.CacheSettings.AutoStartCacheOnServiceStartup;
            // Deployment, version, name, alias and topology are always taken from the stored
            // settings, so the form cannot change them through this method.
            CacheConfig.CacheDeployment = cacheSettings.CacheDeployment;
            CacheConfig.ConfigVersion = cacheSettings.ConfigVersion;
            CacheConfig.Name = cacheSettings.Name;
            CacheConfig.Alias = cacheSettings.Alias;
            CacheConfig.CacheSettings.ClientCacheFormat = cacheSettings.CacheSettings.ClientCacheFormat;
            CacheConfig.CacheSettings.CacheTopology.Topology = cacheSettings.CacheSettings.CacheTopology.Topology;

            // Expiration defaults come from the page properties, and IsExpirationEnabled is set
            // from the four enabled flags: for example, with only AbsoluteExpiration.LongerEnabled
            // true the result is true, and with all four false it is false.
            CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default = DefaultAbsolute;
            CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer = DefaultAbsoluteLonger;
            CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default = DefaultSliding;
            CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer = DefaultSlidingLonger;

            if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled ||
                CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled)
            {
                CacheConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = true;
            }
            else
            {
                CacheConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = false;
            }

            // emailNotifications is read from the view-bound AlertsNotifications before the null
            // check below, so the view must supply that object.
            var emailNotifications = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications;

            // The alerts section is removed only when email is disabled in the form and the stored
            // settings have none; if either side has alerts the section is kept and updated.
            if (!emailNotifications.EmailNotificationEnabled && cacheSettings.CacheSettings.AlertsNotifications == null)
            {
                CacheConfig.CacheSettings.AlertsNotifications = null;
            }
            else
            {
                // The password is re-encrypted only when a new one was typed; an empty field
                // leaves emailNotifications.Password as it was bound.
                if (!string.IsNullOrEmpty(EMailNotificationPassword))
                {
                    // Nodes are tried in list order and the loop stops at the first that returns
                    // the credentials key; a failing node is logged and the next one tried. If
                    // every node fails, the password is left as bound.
                    foreach (ServerNode serverNode in CacheConfig.CacheDeployment.Servers.NodesList)
                    {
                        try
                        {
                            // The key is stored on EncryptionUtil before EncryptKey runs, so these
                            // two calls must stay in this order.
                            EncryptionUtil.CredentialsEncryptionKey = nodeManager.CreateOrGet(serverNode.IP).GetCEKFromServer(securityModel, cancellationToken);
                            emailNotifications.Password = EncryptionUtil.EncryptKey(EMailNotificationPassword, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex.ToString());
                        }
                    }
                   
                }


                emailNotifications.SmtpPort = SmtpPort;

                IList<string> email_recipients = new List<string>();
                byte[] session_recipients;
                // Recipients come from the session key "EmailRecipients"; when it is missing or
                // holds an empty list, the Recipients array bound from the view is left untouched.
                if (HttpContext.Session.TryGetValue("EmailRecipients", out session_recipients))
                    email_recipients = (IList<string>)Helper.DeSerialize(session_recipients);
                if (email_recipients.Count > 0)
                {
                    int i = 0;
                    // Recipients are rebuilt in session order: the list ["a", "b"] gives
                    // Recipients[0].ID = "a" and Recipients[1].ID = "b".
                    CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients = new NotificationRecipient[email_recipients.Count];
                    foreach (var item in email_recipients)
                    {
                        NotificationRecipient _recepient = new NotificationRecipient();
                        _recepient.ID = item;
                        CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients[i++] = _recepient;
                    }
                }
                

            }

            // DataSharing is cleared here and set again only by the portable-types step below when
            // that tree is not empty.
            CacheConfig.CacheSettings.DataSharing = null;

            // The conflict resolver is dropped when no provider is given in either the stored or
            // the view settings, or the view's provider has no assembly name.
            if ((cacheSettings.CacheSettings.ConflictResolver == null && CacheConfig.CacheSettings.ConflictResolver.Provider == null)
                || string.IsNullOrEmpty(CacheConfig.CacheSettings.ConflictResolver.Provider.AssemblyName))
            {
                CacheConfig.CacheSettings.ConflictResolver = null;
            }
            else
            {
                byte[] session_cr_arams;
                IDictionary<string, string> session_crparams = new Dictionary<string, string>();
                // Parameters come from the session key "ConflictResolverParams"; a missing key or
                // an empty dictionary sets Parameters to null in the else branch.
                if (HttpContext.Session.TryGetValue("ConflictResolverParams", out session_cr_arams))
                    session_crparams = (IDictionary<string, string>)Helper.DeSerialize(session_cr_arams);
                if (session_crparams.Count > 0)
                {
                    if (CacheConfig.CacheSettings.ConflictResolver.Parameters == null || CacheConfig.CacheSettings.ConflictResolver.Parameters.Length != session_crparams.Count)
                    {
                        // An existing Parameters array of matching length is reused, so entries are
                        // written by index starting at 0 in dictionary enumeration order.
                        CacheConfig.CacheSettings.ConflictResolver.Parameters = new Alachisoft.NCache.Config.Dom.Parameter[session_crparams.Count];
                    }
                    // Entries are written by index in dictionary order: {"k1": "v1"} gives
                    // Parameters[0] with Name "k1" and ParamValue "v1".
                    int i = 0;
                    foreach (var item in session_crparams)
                    {
                        Alachisoft.NCache.Config.Dom.Parameter param = new Alachisoft.NCache.Config.Dom.Parameter();
                        param.Name = item.Key;
                        param.ParamValue = item.Value;
                        CacheConfig.CacheSettings.ConflictResolver.Parameters[i++] = param;
                    }
                }
                else
                {
                    CacheConfig.CacheSettings.ConflictResolver.Parameters = null;
                }
            }

            // The cache loader is dropped when it is null or its provider has no assembly name.
            if (CacheConfig.CacheSettings.CacheLoader == null || string.IsNullOrEmpty(CacheConfig.CacheSettings.CacheLoader.Provider.AssemblyName))
            {
                CacheConfig.CacheSettings.CacheLoader = null;
            }
            else
            {
                byte[] session_cl_params;
                // The session value under "CacheLoaderParams" is keyed first by cluster config ID
                // and then by parameter name, so several caches can keep loader parameters in one
                // session.
                IDictionary<string, IDictionary<string, string>> session_clconfig__params = new Dictionary<string, IDictionary<string, string>>();
                if (HttpContext.Session.TryGetValue("CacheLoaderParams", out session_cl_params))
                    session_clconfig__params =
                        (IDictionary<string, IDictionary<string, string>>)Helper.DeSerialize(session_cl_params);
                IDictionary<string, string> session_clparams;
                // Only this cache's entry is used; a missing entry or an empty one leaves the
                // loader with null Parameters.
                if (session_clconfig__params.TryGetValue(clusterConfigId, out session_clparams))
                {
                    if (session_clparams.Count > 0)
                    {
                        if (CacheConfig.CacheSettings.CacheLoader.Parameters == null || CacheConfig.CacheSettings.CacheLoader.Parameters.Length != session_clparams.Count)
                        {
                            CacheConfig.CacheSettings.CacheLoader.Parameters = new Alachisoft.NCache.Config.Dom.Parameter[session_clparams.Count];
                        }
                        int i = 0;
                        foreach (var item in session_clparams)
                        {
                            Alachisoft.NCache.Config.Dom.Parameter param = new Alachisoft.NCache.Config.Dom.Parameter();
                            param.Name = item.Key;
                            param.ParamValue = item.Value;
                            CacheConfig.CacheSettings.CacheLoader.Parameters[i++] = param;
                        }

                    }
                    else
                    {
                        CacheConfig.CacheSettings.CacheLoader.Parameters = null;
                    }

                }
                else
                {
                    CacheConfig.CacheSettings.CacheLoader.Parameters = null;
                }
            }


            // Query indices are cleared here and rebuilt by ConfigureLuceneAndQueryIndex from the
            // stored value and the view.
            CacheConfig.CacheSettings.QueryIndices = null;
            // The storage type is always set to the literal "heap", whatever the stored settings
            // held.
            CacheConfig.CacheSettings.Storage.Type = "heap";

            // DetailedLogging switches the notice, warning and debug trace flags together; there
            // is no per-flag choice here.
            if (DetailedLogging)
            {
                CacheConfig.CacheSettings.Log.TraceNotices = true;
                CacheConfig.CacheSettings.Log.TraceWarnings = true;
                CacheConfig.CacheSettings.Log.TraceDebug = true;
            }
            else
            {
                CacheConfig.CacheSettings.Log.TraceNotices = false;
                CacheConfig.CacheSettings.Log.TraceWarnings = false;
                CacheConfig.CacheSettings.Log.TraceDebug = false;
            }

            // A SQL dependency config with UseDefault false is created only in custom mode when
            // none exists; an existing config is left as is, and leaving custom mode does not
            // remove one.
            if (UseCustomSQLNotificationMode && CacheConfig.CacheSettings.SQLDependencyConfig == null)
            {
                CacheConfig.CacheSettings.SQLDependencyConfig = new SQLDependencyConfig();
                CacheConfig.CacheSettings.SQLDependencyConfig.UseDefault = false;
            }

            ConfigureLuceneAndQueryIndex(cacheSettings.CacheSettings.QueryIndices);

            // The compact type tree is skipped when it is null or equals EmptyArray. Otherwise the
            // stored CompactSerialization, or a new one, is kept and only its CompactClasses is
            // replaced with the deserialized array.
            if (ViewCompactSerlization != null && !ViewCompactSerlization.Equals(EmptyArray))
            {
                CacheConfig.CacheSettings.CompactSerialization = cacheSettings.CacheSettings.CompactSerialization;
                if (CacheConfig.CacheSettings.CompactSerialization == null)
                {
                    CacheConfig.CacheSettings.CompactSerialization = new CompactSerialization();
                }
                CompactClass[] nodes = Newtonsoft.Json.JsonConvert.DeserializeObject<CompactClass[]>(ViewCompactSerlization);
                CacheConfig.CacheSettings.CompactSerialization.CompactClasses = nodes;
            }

            // "{}" stands for an empty portable-types tree, which leaves DataSharing null from
            // above.
            if (PortableTypesTreeData != null && !PortableTypesTreeData.Equals("{}"))
            {
                CacheConfig.CacheSettings.DataSharing = cacheSettings.CacheSettings.DataSharing;
                if (CacheConfig.CacheSettings.DataSharing == null)
                {
                    CacheConfig.CacheSettings.DataSharing = new DataSharing();
                }
                // The tree is a JSON object whose values are the types; the keys are dropped and
                // the values are collected in dictionary order into TypesList.
                var portableTypes = JsonConvert.DeserializeObject<Dictionary<string, Alachisoft.NCache.Config.Dom.Type>>(PortableTypesTreeData);
                var temp_PortableTypes = new List<Alachisoft.NCache.Config.Dom.Type>();
                if (portableTypes != null)
                {
                    foreach (var item in portableTypes)
                    {
                        temp_PortableTypes.Add(item.Value);
                    }
                }
                CacheConfig.CacheSettings.DataSharing.TypesList = temp_PortableTypes;
            }

            if (ViewSecurityInfo != null && !ViewSecurityInfo.Equals(EmptyArray))
            {
                // The posted security section replaces the whole configured one. The IDs of its
                // users, gMSA users and groups are then joined with a trailing comma, for example
                // "A,B,".
                CacheConfig.CacheSettings.Security = JsonConvert.DeserializeObject<Alachisoft.NCache.Config.Dom.Security> (ViewSecurityInfo);
                string userUpdate = "", gmsaUserUpdate="", groupUpdate = "";

                if (CacheConfig.CacheSettings.Security != null && CacheConfig.CacheSettings.Security.Users != null)
                {
                    foreach (var users in CacheConfig.CacheSettings.Security.Users)
                    {
                        userUpdate = userUpdate + users.Id + ",";
                    }
                    
                }
                if (CacheConfig.CacheSettings.Security != null && CacheConfig.CacheSettings.Security.gmsaUsers != null)
                {
                    foreach (var gmsaUsers in CacheConfig.CacheSettings.Security.gmsaUsers)
                    {
                        gmsaUserUpdate = gmsaUserUpdate + gmsaUsers.Id + ",";
                    }
                }
                if (CacheConfig.CacheSettings.Security.Groups != null)
                { 
                    foreach (var group in CacheConfig.CacheSettings.Security.Groups)
                    {
                        groupUpdate = groupUpdate + @group.Id + ",";
                    }
                }


                // The lists are merged with the current ones only when a security model is in the
                // session; without it the deserialized lists are kept as posted.
                SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");
                if (securityModel != null)
                {
                    if (userUpdate.Length > 0)
                    {
                        // Dropping the trailing comma makes "A,B," split into ["A", "B"] with no
                        // empty last entry.
                        userUpdate = userUpdate.Remove(userUpdate.Length - 1, 1);
                        var currUsers = new ArrayList();

                        // Current users come from the manager's stored settings, not the view, and
                        // become an empty list when none are stored; GetUpdatedUsers combines them
                        // with the posted IDs and its result replaces Users.
                        if (cluster_manager.CacheSettings.CacheSettings.Security != null)
                        {
                            currUsers = new ArrayList(cluster_manager.CacheSettings.CacheSettings.Security.Users == null ? new User[0] : cluster_manager.CacheSettings.CacheSettings.Security.Users);
                        }


                        ArrayList updUsers = securityHelper.GetUpdatedUsers(securityModel, currUsers, userUpdate.Split(','));
                        var userList = new List<User>();
                        foreach (var updUser in updUsers)
                        {
                            // Any item that is not a User becomes null through the as-cast and is
                            // still added.
                            userList.Add(updUser as User);


                        }

                        this.CacheConfig.CacheSettings.Security.Users = userList.ToArray();
                    }
                    if (gmsaUserUpdate.Length>0) 
                    {
                        // The gMSA list follows the same trim, merge and replace steps as users,
                        // using GetUpdatedGmsaUsers.
                        gmsaUserUpdate = gmsaUserUpdate.Remove(gmsaUserUpdate.Length - 1, 1);
                        var currGmsaUsers = new ArrayList();

                        if (cluster_manager.CacheSettings.CacheSettings.Security != null)
                        {
                            currGmsaUsers = new ArrayList(cluster_manager.CacheSettings.CacheSettings.Security.gmsaUsers == null ? new GmsaUser[0] : cluster_manager.CacheSettings.CacheSettings.Security.gmsaUsers);
                        }


                        ArrayList updGmsaUsers = securityHelper.GetUpdatedGmsaUsers(securityModel, currGmsaUsers, gmsaUserUpdate.Split(','));
                        var gmsaUserList = new List<GmsaUser>();
                        foreach (var updGmsaUser in updGmsaUsers)
                        {
                            gmsaUserList.Add(updGmsaUser as GmsaUser);

                        }
                        
                        CacheConfig.CacheSettings.Security.gmsaUsers = gmsaUserList.ToArray();
                    }
                    if (groupUpdate.Length > 0)
                    {
                        // Groups follow the same steps, except that GetUpdatedGroups takes a typed
                        // Group array, built from the ArrayList below.
                        groupUpdate = groupUpdate.Remove(groupUpdate.Length - 1, 1);
                        var currGroups = new ArrayList();

                        if (cluster_manager.CacheSettings.CacheSettings.Security != null)
                        {
                            currGroups = new ArrayList(cluster_manager.CacheSettings.CacheSettings.Security.Groups == null ? new Alachisoft.NCache.Common.Group[0] : cluster_manager.CacheSettings.CacheSettings.Security.Groups);

                        }
                        // The array is sized to the current group count and filled by cast in the
                        // same order.
                        var currentGroups = new Alachisoft.NCache.Common.Group[currGroups.Count];
                        if(currGroups!=null)
                        {
                            int i = 0;
                            foreach (var currGroup in currGroups)
                            {
                                currentGroups[i] = (Alachisoft.NCache.Common.Group)currGroup;
                                i++;
                            }
                            
                        }
                        ArrayList updGroups = securityHelper.GetUpdatedGroups(securityModel, currentGroups,
                            groupUpdate.Split(','));

                        var groupList  = new List<Alachisoft.NCache.Common.Group>();
                        foreach (var updGroup in updGroups)
                        {
                            groupList.Add(updGroup as Alachisoft.NCache.Common.Group);


                        }
                        CacheConfig.CacheSettings.Security.Groups = groupList.ToArray();
                    }
                }
            }

            // Distribution hints are set only when the JSON is not null and a cache loader still
            // exists; an empty tree clears the loader's Tags instead.
            if (ViewDistributionDatasets != null && !ViewDistributionDatasets.Equals(EmptyArray))
            {
                TagList tagList = new TagList();

                LoaderTag[] nodes = Newtonsoft.Json.JsonConvert.DeserializeObject<LoaderTag[]>(ViewDistributionDatasets);

                if (nodes != null && CacheConfig.CacheSettings.CacheLoader != null)
                {
                    tagList.DistributionHints = nodes;
                    CacheConfig.CacheSettings.CacheLoader.Tags = tagList;
                }
            }
            else if (CacheConfig.CacheSettings.CacheLoader != null)
            {
                CacheConfig.CacheSettings.CacheLoader.Tags = null;
            }

            // A disabled encryption section is removed entirely. When it is enabled and a key was
            // typed, the key is encrypted with the key-encryption key of the first node that
            // answers, with failing nodes logged and skipped.
            if (CacheConfig.CacheSettings.Encryption != null)
            {
                if (!CacheConfig.CacheSettings.Encryption.Enabled)
                {
                    CacheConfig.CacheSettings.Encryption = null;
                }
                else
                {
                    if (EncryptionField != null)
                    {                     
                        foreach (ServerNode serverNode in CacheConfig.CacheDeployment.Servers.NodesList)
                        {
                            try
                            {
                                // The key-encryption key is stored on EncryptionUtil before
                                // EncryptKey runs, so the order matters; the call uses false here,
                                // while the email password call uses true.
                                EncryptionUtil.KeyEcryptionKey = nodeManager.CreateOrGet(serverNode.IP).GetKEKFromServer(securityModel, cancellationToken);
                                CacheConfig.CacheSettings.Encryption.Key = EncryptionUtil.EncryptKey(EncryptionField, false);
                                break;
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogError(ex.ToString());
                            }
                        }
                    }
                }
            }

            // The form field "replication" gives synchronous replication only for the exact value
            // "synchronous"; any other non-empty value gives asynchronous, and a missing field
            // keeps the stored strategy.
            if (!string.IsNullOrEmpty(Request.Form["replication"]))
            {
                CacheConfig.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy = new ReplicationStrategy();
                if (Request.Form["replication"].ToString() == "synchronous")
                {
                    CacheConfig.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy.ReplicateSynchronous = true;
                }
                else
                {
                    CacheConfig.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy.ReplicateSynchronous = false;
                }
            }
            else
            {
                CacheConfig.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy = cacheSettings.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy;
            }

            ConfigureBackingSource(cacheSettings.CacheSettings.BackingSource, clusterConfigId);
            ConfigureModules(cacheSettings.CacheSettings.Modules, cluster_manager);
            ConfigureCustomDependency(cacheSettings.CacheSettings.CustomDependency, CacheConfig.ConfigID);
            // Client settings start from a clone of the stored ones, or a new object when none are
            // stored, before the view's logging and counter flags are applied.
            CacheConfig.CacheSettings.ClientSettings = cacheSettings.CacheSettings.ClientSettings != null ? (ClientSettings)cacheSettings.CacheSettings.ClientSettings.Clone() : new ClientSettings();
            ApplyClientSettingsFromView(CacheConfig.CacheSettings.ClientSettings, CacheConfig.CacheSettings.ClientCache);

            // The manager receives the fully built CacheConfig in one call; nothing above sends
            // changes to the cluster earlier.
            cluster_manager.UpdateCacheConfig(CacheConfig);
        }

        /// <summary>
        /// Makes sure Logging and PerfCounters exist, then sets them from the view. LogLevel is
        /// "debug" only when logging and detailed logging are both on; for example, logging off
        /// with detailed on gives "error". The client cache, if present, gets the same logging
        /// values so both stay in step.
        /// </summary>
        private void ApplyClientSettingsFromView(ClientSettings clientSettings, ClientCacheConfig clientCache)
        {
            if (clientSettings.Logging == null)
            {
                clientSettings.Logging = new ClientLogging();
            }
            if (clientSettings.PerfCounters == null)
            {
                clientSettings.PerfCounters = new ClientPerfCounters();
            }

            clientSettings.Logging.EnableLogs = ClientLoggingEnabled;
            clientSettings.Logging.LogLevel = ClientLoggingEnabled && DetailedClientLogging ? "debug" : "error";
            clientSettings.PerfCounters.Enabled = ClientPerfCountersEnabled;

            if (clientCache != null)
            {
                if (clientCache.Logging == null)
                {
                    clientCache.Logging = new ClientLogging();
                }

                clientCache.Logging.EnableLogs = clientSettings.Logging.EnableLogs;
                clientCache.Logging.LogLevel = clientSettings.Logging.LogLevel;
            }
        }

        /// <summary>
        /// queryIndices is the stored value. When the posted index tree is not empty, the stored
        /// object is reused, or a new one with a Lucene config is made, and its Classes are
        /// replaced. Then the Lucene Enabled flag follows EnableLuceneIndex, and a new index path,
        /// if given, is set along with that flag.
        /// </summary>
        private void ConfigureLuceneAndQueryIndex(QueryIndex queryIndices)
        {
            if (QueryIndexesTreeData != null && !QueryIndexesTreeData.Equals(EmptyArray))
            {
                // The "DisplayType" type info is read and removed from Helper before the tree is
                // deserialized.
                var displayType= Helper.GetTypeInfo("DisplayType");
                Helper.RemoveTypeInfo("DisplayType");
                CacheConfig.CacheSettings.QueryIndices = queryIndices;
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex { LuceneConfig = new LuceneIndex() };
                }
                
                
                Alachisoft.NCache.Config.Dom.Class[] nodes = Newtonsoft.Json.JsonConvert.DeserializeObject<Alachisoft.NCache.Config.Dom.Class[]>(QueryIndexesTreeData);
                CacheConfig.CacheSettings.QueryIndices.Classes = nodes;
            }
            if (EnableLuceneIndex)
            {
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex { LuceneConfig = new LuceneIndex() };
                }
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.Enabled = EnableLuceneIndex;
            }
            else if (CacheConfig.CacheSettings.QueryIndices != null && CacheConfig.CacheSettings.QueryIndices.LuceneConfig != null)
            {
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.Enabled = false;
            }
            if (!string.IsNullOrEmpty(NewLuceneIndexPath))
            {
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex { LuceneConfig = new LuceneIndex() };
                }
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.Enabled = EnableLuceneIndex;
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.IndexPath = NewLuceneIndexPath;
            }
        }

        /// <summary>
        /// Applies client cache settings to a cluster cache and returns a JSON object with status,
        /// a message and, on success, needsRestart. The size check runs first and ends the request
        /// early with a message when the current data does not fit the new size.
        /// </summary>
        public JsonResult OnPostApplyClientCacheConfigurations(string configId, string clientcacheConfigId, bool isHotApply
            , int cachesize, string isolation, int clientpollinginterval, string refDatasetList, bool isNewListAdded, bool isSqlQueryAllowedOnClientCache
            , bool disableL2FallbackOnMiss, string dataReloadThreshold, bool evictionCC)
        {
            var clusterCacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            // From the messages below, cacheNames[0] is the client cache name and cacheNames[1]
            // the cluster cache name; it is computed before the try so the error message can use
            // it.
            var cacheNames = ClientCacheNotificationParameters(clusterCacheManager);

            try
            {
                if (!clusterCacheManager.CanReduceClientCacheSize(cachesize, isHotApply, cancellationToken))
                    return new JsonResult(new { status = false, message = "You need to remove some data from cache before applying the new size." });

                bool cacheInproc = false;
                // Any isolation value containing "inproc" selects in-process mode; a null value
                // gives out-of-process.
                if (isolation != null)
                    cacheInproc = isolation.Contains("inproc");

                bool sqlChanged = false, l2Changed = false;
                // The reference data types arrive as a JSON string array. Only when that list is
                // provided are the reference set, reload threshold, SQL query and L2 fallback
                // settings applied; a blank list skips all four, and both change flags stay false.
                var refDataset = string.IsNullOrWhiteSpace(refDatasetList) ? null : JsonConvert.DeserializeObject<string[]>(refDatasetList);
                if (refDataset != null)
                {
                    var refDatasetArr = new RefDataset[refDataset.Length];
                    for (int i = 0; i < refDataset.Length; i++)
                    {
                        refDatasetArr[i] = new RefDataset();
                        refDatasetArr[i].TypeName = refDataset[i];
                    }

                    clusterCacheManager.UpdateRefDataSet(refDatasetArr, isNewListAdded);
                    clusterCacheManager.UpdateDataReloadThreshold(dataReloadThreshold);
                    sqlChanged = clusterCacheManager.AllowSqlQueryOnClientCache(isSqlQueryAllowedOnClientCache);
                    l2Changed = clusterCacheManager.DisableL2FallbackOnMissFromClientCache(disableL2FallbackOnMiss);
                }


                var credentialsModel = GetSessionValue<SecurityModel>("GetSecurityModel");
                // Wait blocks until the async update finishes, so a failure arrives wrapped in an
                // AggregateException, and the catch below unwraps it to the innermost exception
                // for its message.
                clusterCacheManager.UpdateClientCacheSettingsAsync(cachesize, cacheInproc, evictionCC, clientpollinginterval, credentialsModel, cancellationToken).Wait();
                string clientChangeText = $"Client cache '{cacheNames[0]}' settings applied on cluster cache '{cacheNames[1]}'.";
                // A restart note is added when a new reference list was added or the SQL or L2
                // fallback setting changed; needsRestart carries the same condition.
                if (isNewListAdded || sqlChanged || l2Changed)
                {
                    clientChangeText += " To apply changes made to reference data types in the client cache, all client caches must be restarted.";
                }


                return new JsonResult(new
                {
                    status = true,
                    message = clientChangeText,
                    needsRestart = isNewListAdded || sqlChanged || l2Changed
                });
            }
            catch (Exception exc)
            {
                var exception = Helper.GetInnerMostExceptionIfThere(exc) ?? exc;
                return new JsonResult(new { status = false, message = $"Unable to apply client cache '{cacheNames[0]}' settings on cluster cache '{cacheNames[1]}'. {exception.Message}" });
            }

        }

        /// <summary>
        /// Removes the named read-through provider from the manager's stored settings in place and
        /// returns true. Single throws when no provider or more than one has that name, and with no
        /// catch here the exception leaves the handler.
        /// </summary>
        public JsonResult OnDeleteReadThruProvider(string providerName,string configId)
        {
            var cacheSettings = (SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager).CacheSettings;
            var provider = cacheSettings.CacheSettings.BackingSource.Readthru.Providers.Single(x => x.ProviderName == providerName);
            var updatedProviders = cacheSettings.CacheSettings.BackingSource.Readthru.Providers.ToList();
            updatedProviders.Remove(provider);
            cacheSettings.CacheSettings.BackingSource.Readthru.Providers = updatedProviders.ToArray();
            return new JsonResult(true);
        }
    }
}
