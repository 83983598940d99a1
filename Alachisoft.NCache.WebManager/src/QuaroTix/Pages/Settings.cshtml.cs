/*
 * Backs the web manager's settings page. It loads and saves manager-wide settings through
 * DataContext: monitoring options, the default statistics counters for each category, and a domain
 * controller security profile. It also serves AJAX post handlers that verify domain credentials
 * and read or change security on cache nodes. The security profile travels in the HTTP session
 * under "GetSecurityModel". When the session lacks it, it is rebuilt from stored settings by
 * GetDataFromDb and cached back into the session, and every node handler takes its credentials
 * from it. Form posts end in RedirectSuccess or RedirectFailure, which choose the return page from
 * the posted RedirectUri field.
 */
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.Handler;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroTix.DataSource.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Common.Util;
using Microsoft.Extensions.Configuration;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace QuaroTix.Pages
{
    public class SettingsModel : AbstractIndexModel
    {
        [BindProperty]
        public string ViewSecurityInfo { get; set; }

        /// <summary>
        /// True once OnGet found a security profile in the session or in stored settings; it stays
        /// false when the blank placeholder profile is used.
        /// </summary>
        [BindProperty]
        public bool isSecurityConfigured { get; set; }
        /// <summary>
        /// Taken from the static NodeManager.Instance, so every instance of this page model works
        /// through the same manager and its node objects.
        /// </summary>
        private readonly NodeManager _nodeManager = NodeManager.Instance;
        /// <summary>
        /// Filled in OnGet from the JSON file at SERVER_JSON_SCREEN_PATH.
        /// </summary>
        public JObject CounterScreens { get; set; }
        IDictionary<string, List<string>> storeDefaultCounters = new Dictionary<string, List<string>>();
        /// <summary>
        /// Session key holding the UTF-8 bytes of the address the user came from. It is set on the
        /// first GET and cleared only by OnPostCancel, so repeated visits keep returning to the
        /// original page.
        /// </summary>
        private const string KeyReferrerPage = "Page.Settings.ReferrerPage";
        public string ReferrerAddress { get; private set; }
        /// <summary>
        /// Filled in OnGet with the address returned by Helper.GetBindedIPAddress.
        /// </summary>
        [BindProperty]
        public string NodeIp { get; set; }
        [BindProperty]
        public SecurityModel SecurityModel { get; set; }
        [BindProperty]
        public WebManagerSettings ManagerSettings { get; set; }
        /// <summary>
        /// CancellationToken.None, so node calls given this token cannot be cancelled from this
        /// page.
        /// </summary>
        private readonly CancellationToken cancellationToken = CancellationToken.None;
        /// <summary>
        /// Text of an empty JSON array; a posted domainUsers value equal to it is handled like no
        /// selection at all.
        /// </summary>
        private const string EmptyArray = "[]";
        /// <summary>
        /// These four path fields stay empty on posts, because only OnGet copies the defaults and
        /// placeholders from Constants into them.
        /// </summary>
        public string DEFAULT_PERFMON_PATH = "";
        public string DEFAULT_PERFMON_PATH_PLACEHOLDER = "";
        public string DEFAULT_APILOGS_PATH = "";
        public string DEFAULT_APILOGS_PATH_PLACEHOLDER = "";
        /// <summary>
        /// Evaluated per instance; on Linux, VerifyUserCredentials skips the
        /// GetActiveDomainGmsaUsers lookup.
        /// </summary>
        public bool IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// <summary>
        /// Each list holds the counter names for one category, taken from either the saved setting
        /// or the default JSON file for that category.
        /// </summary>
        public List<string> DefaultStatsList = new List<string>();
        public List<string> DefaultBridgeStatsList = new List<string>();
        public List<string> PersistenceDefaultStatsList = new List<string>();
        public List<string> LuceneDefaultStatsList = new List<string>();
        public List<string> PubSubDefaultStatsList = new List<string>();

        private ILogger _logger;
        private IConfiguration _configuration;
        /// <summary>
        /// Logger and configuration are injected; the configuration supplies the fallback directory
        /// ports read under the Ports section.
        /// </summary>
        public SettingsModel(ILogger<SettingsModel> logger, IConfiguration iconfig)
        {
            this._logger = logger;
            _configuration = iconfig;
        }



        /// <summary>
        /// Turns a stored JSON array of counter objects into the list of their CounterKey values,
        /// in array order. For example, two objects whose CounterKey values are "A" and "B" give
        /// ["A", "B"]. An element without that property makes the JObject indexer return null, and
        /// ToString then throws.
        /// </summary>
        private List<string> getCounterNameFromDeserializedJsonObject(string json)
        {
            List<string> list = new List<string>();
            List<JObject> countrs = JsonConvert.DeserializeObject<List<JObject>>(json);
            foreach (var counter in countrs)
            {
                list.Add(counter[StatisticsHandler.CounterKey].ToString());
            }

            return list;
        }

        /// <summary>
        /// Handles five categories the same way. If a saved counter list exists and is non-empty
        /// text, it is used; otherwise the default JSON file is loaded through
        /// ReadStringListFromJson, whose category argument routes the names into the matching list.
        /// A saved "[]" is not empty, so a category the user cleared stays empty rather than
        /// reverting to the file defaults.
        /// </summary>
        private void ReadDefaultCounters()
        {
            string serverCounters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_DIST_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(serverCounters))
            {
                DefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(serverCounters));
            }
            else
            {
                // The category text must match a case label in ReadStringListFromJson; an
                // unmatched text falls to its default branch and lands in DefaultStatsList.
                ReadStringListFromJson(StatisticsHandler.DEFAULT_CLUSTERED_COUNTERS_PATH, "NCache");
            }

            string luceneCounters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(luceneCounters))
            {
                LuceneDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(luceneCounters));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_PATH, "NCache Lucene");
            }

            var persistenceCounters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(persistenceCounters))
            {
                PersistenceDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(persistenceCounters));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_PATH, "NCache Persistence");
            }


            string pubsubCounters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(pubsubCounters))
            {
                PubSubDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(pubsubCounters));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_PATH, "PubSub");
            }

            string bridgeCounters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(bridgeCounters))
            {
                DefaultBridgeStatsList.AddRange(getCounterNameFromDeserializedJsonObject(bridgeCounters));
            }
            else
            {
                // The bridge fallback reads the bridge screen file rather than a separate defaults
                // file.
                ReadStringListFromJson(StatisticsHandler.BRIDGE_JSON_SCREEN_PATH, "NCache Bridge");
            }
        }

        /// <summary>
        /// Appends the CounterKey of every element of the JSON array at path to the list chosen by
        /// catName. An unknown category goes to DefaultStatsList, like the base category.
        /// </summary>
        private void ReadStringListFromJson(string path, string catName)
        {
            JArray counters = Helper.ParseJsonArray(path);

            foreach (var counter in counters)
            {
                switch (catName)
                {
                    case "NCache Persistence":
                        PersistenceDefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache Lucene":
                        LuceneDefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache":
                        DefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache Bridge":
                        DefaultBridgeStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "PubSub":
                        PubSubDefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                    default:
                        DefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Uses ManagerSettings.DefaultStatisticsCounters as a JSON array of plain strings when it
        /// is set, or otherwise the clustered defaults file. ManagerSettings must be assigned
        /// first, or the property access throws.
        /// </summary>
        private void PopulateStatsList()
        {
            if (!string.IsNullOrEmpty(ManagerSettings.DefaultStatisticsCounters))
            {
                // Assignment replaces the list outright, while the else branch appends to whatever
                // the list already holds.
                DefaultStatsList = JsonConvert.DeserializeObject<List<string>>(ManagerSettings.DefaultStatisticsCounters);
            }
            else
            {
                JArray counters = Helper.ParseJsonArray(StatisticsHandler.DEFAULT_CLUSTERED_COUNTERS_PATH);

                foreach (var counter in counters)
                {
                    DefaultStatsList.Add(counter[StatisticsHandler.CounterKey].ToString());
                }
            }
        }
        /// <summary>
        /// Builds all view state for the page: the return address, monitor settings, default
        /// counters, the node address, the security profile, counter screens and path defaults.
        /// </summary>
        public ActionResult OnGet()
        {
            // A stored referrer takes precedence over the current Referer header, so reloading or
            // posting back to this page does not overwrite the address the user first came from.
            if (HttpContext.Session.TryGetValue(KeyReferrerPage, out var value))
            {
                ReferrerAddress = Encoding.UTF8.GetString(value);
            }
            else
            {
                // With no Referer header, falls back to the app-relative clustered caches page.
                if (!HttpContext.Request.Headers.TryGetValue("Referer", out var referrer))
                    referrer = Url.Content("~/ClusteredCaches");
                // StringValues converts implicitly to string, and several header values would be
                // joined with commas.
                ReferrerAddress = referrer;
                HttpContext.Session.Set(KeyReferrerPage, Encoding.UTF8.GetBytes(referrer));
            }

            // Every setting is read as a string. Convert.ToInt32 and Convert.ToBoolean turn a
            // missing (null) setting into 0 and false, but a non-numeric or non-boolean string
            // throws FormatException. SecurityEnabled is always false here.
            ManagerSettings = new WebManagerSettings()
            {
                SecurityEnabled = false,
                MonitorDuration = DataContext.GetManagerSettings("MonitorDuration"),
                EventLogsSources = DataContext.GetManagerSettings("EventLogsSources"),
                NCacheManagementPort = DataContext.GetManagerSettings("NCacheManagementPort"),
                MonitorUpdateInterval = DataContext.GetManagerSettings("MonitorUpdateInterval"),
                MonitorAPILoggingFilePath = DataContext.GetManagerSettings("MonitorAPILoggingFilePath"),
                EventLogsMaxEntries = Convert.ToInt32(DataContext.GetManagerSettings("EventLogsMaxEntries")),
                MonitorAPILoggingMaxEntries = Convert.ToInt32(DataContext.GetManagerSettings("MonitorAPILoggingMaxEntries")),
                MonitorAPILoggingMaxDuration = Convert.ToInt32(DataContext.GetManagerSettings("MonitorAPILoggingMaxDuration")),
                MonitorAPILoggingFileEnabled = Convert.ToBoolean(DataContext.GetManagerSettings("MonitorAPILoggingFileEnabled")),
                PerfmonLogsPath = DataContext.GetManagerSettings("PerfmonLogsPath"),
                DisplayNodeNameEnabled = Convert.ToBoolean(DataContext.GetManagerSettings("DisplayNodeNameEnabled"))
            };

            // Appends to the default counter lists; the lists start empty because a fresh page
            // model is built for each request.
            ReadDefaultCounters();

            SecurityModel securityModel = null;

            NodeIp = Helper.GetBindedIPAddress();

            isSecurityConfigured = false;
            // Looks in the session first, then in stored settings. A profile found in storage is
            // cached into the session, so later handlers read it from there.
            if (HttpContext.Session.TryGetValue("GetSecurityModel", out byte[] buffer))
            {
                securityModel = Helper.DeSerialize(buffer) as SecurityModel;
                isSecurityConfigured = true;
            }
            else
            {
                securityModel = GetDataFromDb();
                if (securityModel != null)
                {
                    HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(securityModel));
                    isSecurityConfigured = true;
                }
                else
                {
                    // No stored profile: an all-empty placeholder keeps the form bindings
                    // non-null, and isSecurityConfigured stays false.
                    securityModel = new SecurityModel()
                    {
                        Port = string.Empty,
                        UserName = string.Empty,
                        Password = string.Empty,
                        DomainController = string.Empty,
                        SecondaryPort = string.Empty,
                        SecondaryDomainController = string.Empty,
                        SearchBase = string.Empty,
                        DistinguishedName = string.Empty,
                    };
                }
            }

            SecurityModel = securityModel;
            CounterScreens = Helper.ParseJsonObject(StatisticsHandler.SERVER_JSON_SCREEN_PATH);

            // Copies the fallback paths and their placeholder texts from Constants into public
            // fields for the page to render.
            DEFAULT_PERFMON_PATH = Constants.PERFMON_DUMP_PATH;
            DEFAULT_PERFMON_PATH_PLACEHOLDER = Constants.PERFMON_DUMP_PATH_PLACEHOLDER;
            DEFAULT_APILOGS_PATH = Constants.APILOGS_DUMP_PATH;
            DEFAULT_APILOGS_PATH_PLACEHOLDER = Constants.APILOGS_DUMP_PATH_PLACEHOLDER;
            return null;
        }

        /// <summary>
        /// Makes up to three attempts. The first uses the ports the user entered. If that failure's
        /// message says a more secure authentication method is required or the server is not
        /// operational, it retries with the plain ports from configuration. If that attempt also
        /// throws, it tries the secure ports. Any other first failure is returned as its message in
        /// a JsonResult.
        /// </summary>
        public JsonResult OnPostVerifySecurityCredentials(string domainController, string domainPort, string secondaryDomainController, string secondaryPort, string username, string password, string userDn, string searchBase)
        {
            var userInfo = new UserInfo { UserId = username, Password = password, UserDn = searchBase };

            // Each fallback port comes from configuration under Ports. When the key is missing or
            // empty, the default is 389 for plain connections or 636 for secure ones, the standard
            // LDAP and LDAPS ports.
            string primaryPort = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:primaryPort")) ? "389" : _configuration.GetValue<string>("Ports:primaryPort");
            string secondaryPortDefault = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:secondaryPort")) ? "389" : _configuration.GetValue<string>("Ports:secondaryPort");
            string primaryPortSecure = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:primaryPortSecure")) ? "636" : _configuration.GetValue<string>("Ports:primaryPortSecure");
            string secondaryPortSecure = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:secondaryPortSecure")) ? "636" : _configuration.GetValue<string>("Ports:secondaryPortSecure");

            try
            {
                // VerifyUserCredentials turns most failures into a JsonResult; only the exceptions
                // that escape it reach the catch below and decide whether to retry.
                return VerifyUserCredentials(userInfo, domainController, domainPort, secondaryDomainController, secondaryPort, searchBase, _logger);
            }
            catch(Exception ex)
            {
                if (ex.Message != null)
                {
                    // Because retries are limited to these two texts, a wrong password or a bad
                    // search base is reported at once rather than tried again on other ports.
                    if (ex.Message.Contains("A more secure authentication method is required for this server") || ex.Message.Contains("The server is not operational."))
                    {
                        try
                        {
                            // Second attempt: the same hosts with the plain ports from
                            // configuration.
                            return VerifyUserCredentials(userInfo, domainController, primaryPort, secondaryDomainController, secondaryPortDefault, searchBase);
                        }
                        catch
                        {
                            if (ex.Message != null)
                            {
                                if (ex.Message.Contains("A more secure authentication method is required for this server") || ex.Message.Contains("The server is not operational."))
                                {
                                    try
                                    {
                                        // Third attempt with the secure ports; if it fails, its
                                        // message is what the user sees.
                                        return VerifyUserCredentials(userInfo, domainController, primaryPortSecure, secondaryDomainController, secondaryPortSecure, searchBase);
                                    }
                                    catch (Exception e)
                                    {
                                        return new JsonResult(e.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when the first failure's text was not one of the retryable ones.
                return new JsonResult(ex.Message);
            }
        }

        /// <summary>
        /// Connects through SecurityHelper and requires at least one active domain user under the
        /// search base; off Linux, the Gmsa lookup results are added to that set. It then asks the
        /// helper to verify the credentials. Results come back as message strings in a JsonResult.
        /// The two retryable texts, and directory errors other than a bad password, are rethrown
        /// for the caller to handle.
        /// </summary>
        private JsonResult VerifyUserCredentials(UserInfo userInfo, string domainController, string domainPort, string secondaryDomainController, string secondaryPort, string searchBase, ILogger logger = null)
        {
            try
            {
                var securityHelper = SecurityHelper.GetSecurityHelper(domainController, domainPort, secondaryDomainController, secondaryPort, userInfo, searchBase, true, _logger);
                if (!securityHelper.IsConnected)
                {
                    return new JsonResult("Either Domain Controller settings or user credentials specified are incorrect.");
                }
                // .Result blocks the request thread until the lookup finishes. A failure inside
                // the task arrives wrapped in AggregateException, which is why the generic catch
                // prefers the inner message.
                var users = securityHelper.GetActiveDomainUsers(CancellationToken.None).Result;
                if(!IsLinux)
                    users.AddRange(securityHelper.GetActiveDomainGmsaUsers(CancellationToken.None).Result);

                // An empty result is taken as a wrong search base; this throw lands in the generic
                // catch below and is returned as its message.
                if (users.Count < 1)
                {
                    throw new Exception("Search Base specified is invalid.");
                }

                if (securityHelper.VerifyAndUpdateModelDomainUser())
                {
                    return new JsonResult("The provided credentials have been successfully authenticated with domain controller settings.");
                }

                return new JsonResult("Security credentials are not correct.");
            }

            catch (System.DirectoryServices.DirectoryServicesCOMException directoryServicesCOMException)
            {
                // Only the bad-password text is translated. Any other directory error is rethrown
                // to OnPostVerifySecurityCredentials, whose catch returns the message unless it
                // matches a retryable text.
                if (directoryServicesCOMException.Message.Contains("The user name or password is incorrect."))
                {
                    return new JsonResult("The supplied credential is invalid.");
                }

                throw;
            }

            catch(Exception ex)
            {
                // Logs the full exception text, including the stack trace, before deciding whether
                // to rethrow or return a message.
                if (_logger != null)
                    _logger.LogError("Error while verify the credential:" + ex.ToString());
                if (ex.Message != null)
                {
                    // Rethrows these two texts so the post handler can retry the connection with
                    // other ports.
                    if (ex.Message.Contains("A more secure authentication method is required for this server") || ex.Message.Contains("The server is not operational."))
                    {
                        throw;
                    }
                }

                // Prefers the inner message, which holds the underlying cause when the failure
                // came wrapped from a blocked task.
                if (ex.InnerException != null)
                {
                    return new JsonResult(ex.InnerException.Message);
                }

                return new JsonResult(ex.Message);
            }
        }

        /// <summary>
        /// Checks a node using the session's domain credentials. It returns a tuple of the
        /// availability result, a table with the node's security enabled flag and administrator
        /// list, and the domain users or groups offered for selection. Security errors give an
        /// access-denied pair; other errors return their message under the key "exception".
        /// </summary>
        public JsonResult OnPostCheckNode(string ip)
        {
            try
            {
                string username = string.Empty;
                string password = string.Empty;
                var sessionSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
                // A missing profile, or one without a user name such as the blank placeholder
                // built by GetSessionValue, stops here with a message and no connection is
                // attempted.
                if (sessionSecurity != null && !string.IsNullOrEmpty(sessionSecurity.UserName))
                {
                    username = sessionSecurity.UserName;
                    password = sessionSecurity.Password;
                }
                else
                {
                    return new JsonResult(new KeyValuePair<string, string>("exception", "Error: Failed to fetch security details because the Domain Controller settings are not configured."));
                }
                _nodeManager.CreateSecureConnection(ip, sessionSecurity);
                CacheNode cacheNode = _nodeManager.CreateOrGet(ip, null, 60);
                var result = QuaroTix.Handler.CacheHandler.CheckServerNodeAvailability(cacheNode, _logger, sessionSecurity);
                // Blocks on the node's security map. Its administrator users and groups are then
                // flattened into (id, kind) pairs, with kind set to "User" or "Group", users
                // first.
                var securityConfig = cacheNode.GetSecurityMap(cancellationToken).Result;

                Hashtable hashtable = new Hashtable();
                ArrayList arrayList = new ArrayList();
                List<Tuple<string, string>> adminList = new List<Tuple<string, string>>();
                foreach (var item in securityConfig.Administrator.Users)
                {
                    arrayList.Add(item.Id);
                    adminList.Add(Tuple.Create(item.Id, "User"));
                }
                foreach (var item in securityConfig.Administrator.Groups)
                {
                    arrayList.Add(item.Id);
                    adminList.Add(Tuple.Create(item.Id, "Group"));
                }
                // These two keys become the property names of the serialized second item of the
                // result.
                hashtable["enabled"] = securityConfig.Enabled;
                hashtable["administrators"] = adminList;

                JArray availableUsersOrGroups = new JArray();
                try
                {
                    // Round-trips the LdapUser list through a JSON string to obtain a JArray. Any
                    // failure is rethrown with a hint and ends in the generic catch, which returns
                    // that combined message.
                    availableUsersOrGroups = JArray.Parse(JsonConvert.SerializeObject(GetAvailableDomainUsersOrGroups()));
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to load domain please verify security manager is configured" + " " + e.Message);
                }

                // JsonResult serializes the Tuple as an object with the properties Item1, Item2
                // and Item3.
                return new JsonResult(new Tuple<string, Hashtable, JArray>(result, hashtable, availableUsersOrGroups));
            }
            catch (SecurityException securityException)
            {
                _logger.LogError(securityException.Message + "\"Operation not authorized with the present credentials.\"", ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Access Denied: You do not have permission to view details for this node"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", ex.Message));
            }
        }

        /// <summary>
        /// Asks TreeHelper for the domain users or groups reachable with the session profile,
        /// passing the flags true and false; with no profile, returns an empty list.
        /// </summary>
        private List<LdapUser> GetAvailableDomainUsersOrGroups()
        {
            var treeHelper = new TreeHelper();
            var sessionSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
            if (sessionSecurity != null)
            {
                return treeHelper.GetUserOrGroup(sessionSecurity, true, false);
            }

            return new List<LdapUser>();
        }

        /// <summary>
        /// Forgets the stored referrer, so the next visit to the page takes its return address from
        /// the new Referer header.
        /// </summary>
        public JsonResult OnPostCancel()
        {
            HttpContext.Session.Remove(KeyReferrerPage);
            return new JsonResult(true);
        }

        /// <summary>
        /// Writes the bound profile to the session first and then to stored settings. If storing
        /// throws, the session still holds the new profile for the rest of the session.
        /// </summary>
        public ActionResult OnPostApplyManagerSecurityForm()
        {
            try
            {
                HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(SecurityModel));
                SetDataToDb(SecurityModel);

                return RedirectSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return RedirectFailure(ex, "ManagerSecurity");
            }
        }

        /// <summary>
        /// Rebuilds a node's security configuration and sends it to the node. It uses the selected
        /// domain users and groups, the session's two domain controllers and the enabled flag.
        /// domainUsers is a JSON array of LdapUser objects whose Type is "User" or "Group"; entries
        /// of any other type are dropped. The node's current administrators and the selection go to
        /// GetUpdatedUsers and GetUpdatedGroups, and their results become the new administrator
        /// arrays.
        /// </summary>
        public JsonResult OnPostApplyNodeLevelSecurityForm(string ip, string domainUsers, bool securityEnabled)
        {
            try
            {
                var sessionSecurity = GetSessionValue<SecurityModel>("GetSecurityModel"); 
                if (sessionSecurity == null)
                {
                    // Thrown directly rather than wrapped, so the catch below reports it as
                    // "Operation Failed"; only an inner SecurityException gets the access-denied
                    // message.
                    throw new SecurityException("An authorized domain user not set up.");
                }
                var userInfo = new UserInfo()
                {
                    UserId = sessionSecurity.UserName,
                    Password = sessionSecurity.Password,
                    UserDn = sessionSecurity.SearchBase
                };
                var securityHelper = SecurityHelper.GetSecurityHelper(sessionSecurity.DomainController, sessionSecurity.Port, sessionSecurity.SecondaryDomainController, sessionSecurity.SecondaryPort, userInfo, sessionSecurity.SearchBase, false, _logger);

                var cacheNode = _nodeManager.CreateOrGet(ip, null, 60);
                var securityConfig = cacheNode.GetSecurityMap(CancellationToken.None).Result;

                var existingUsers = securityConfig.Administrator.Users;
                var existingGroups = securityConfig.Administrator.Groups;

                List<LdapUser> domainUserObjects = null;
                // A null or "[]" value leaves the selection null, and in that case both update
                // calls receive empty arrays.
                if (domainUsers != null && !domainUsers.Equals(EmptyArray))
                {
                    domainUserObjects = JsonConvert.DeserializeObject<List<LdapUser>>(domainUsers);
                }
                string[] users = null;
                string[] groups = null;
                if (domainUserObjects != null)
                {
                    // Type matching is exact and case-sensitive, so "user" would be dropped.
                    users = domainUserObjects.Where(user => user.Type == "User").Select(user => user.UserName).ToArray();
                    groups = domainUserObjects.Where(user => user.Type == "Group").Select(user => user.UserName).ToArray();
                }

                var updatedAdmins = securityHelper.GetUpdatedUsers(sessionSecurity, existingUsers, users == null ? new string[] { } : users);
                var updatedGroups = securityHelper.GetUpdatedGroups(sessionSecurity, existingGroups, users == null ? new string[] { } : groups);

                // Int32.Parse throws on an empty or non-numeric port, so a profile without a
                // secondary port ends here with "Operation Failed".
                var activeDomainController = new DomainController() { DomainControllerName = sessionSecurity.DomainController, Port = Int32.Parse(sessionSecurity.Port) };
                var secondaryDomainController = new DomainController() { DomainControllerName = sessionSecurity.SecondaryDomainController, Port = Int32.Parse(sessionSecurity.SecondaryPort) };

                var securityInfo = new SecurityConfig() { DomainController = activeDomainController, SecondaryDomainController = secondaryDomainController, Enabled = securityEnabled };

                // The session flag records the value last applied from this page. It is set before
                // the node update, so it changes even if that update fails.
                if (securityEnabled == true)
                {
                    HttpContext.Session.Set("SecurityEnabled", Helper.Serialize(securityEnabled));
                }
                else
                {
                    HttpContext.Session.Remove("SecurityEnabled");
                }


                int pos = 0;

                // Copies each updated collection into an array by casting every item; an item of
                // another type throws InvalidCastException.
                User[] securityRequestUsers = new User[updatedAdmins.Count];

                foreach (var user in updatedAdmins)
                {
                    securityRequestUsers[pos] = (User)user;
                    pos++;
                }

                pos = 0;

                Group[] securityRequestGroups = new Group[updatedGroups.Count];

                foreach (var group in updatedGroups)
                {
                    securityRequestGroups[pos] = (Group)group;
                    pos++;
                }

                securityInfo.Administrator.Users = securityRequestUsers;
                securityInfo.Administrator.Groups = securityRequestGroups;
                // .Wait() blocks until the node finishes the update. A failure surfaces as
                // AggregateException, which is why the catch inspects InnerException.
                cacheNode.UpdateNodeSecurity(securityInfo, sessionSecurity.UserName, sessionSecurity.Password, false, cancellationToken, securityEnabled).Wait();

                return new JsonResult("Node security applied successfully. Auto-start has been disabled for all caches on this node.");
            }
            catch (Exception exception)
            {
                if (exception.InnerException is Alachisoft.NCache.Runtime.Exceptions.SecurityException)
                {
                    _logger.LogError(exception.InnerException.Message + "\"Operation not authorized with the present credentials or lost connection.\"", ip);
                    return new JsonResult(new KeyValuePair<string, string>("exception", "Access Denied: Either you do not have permission to view details for this node or lost connection"));
                }

                _logger.LogError(exception, exception.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Operation Failed: " + exception.Message));
            }

        }


        /// <summary>
        /// Reads the security map of the node at ip and, through that node's object, applies it
        /// with the session profile to each address in the comma-separated IPsToApplySetting. The
        /// (address, result) pairs are collected in input order. Unlike the node-level form, UserDn
        /// prefers the stored distinguished name and uses the search base only when that name is
        /// blank.
        /// </summary>
        public JsonResult OnPostApplySameSettingToOtherNodes(string ip, string IPsToApplySetting)
        {
            try
            {
                var sessionSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
                if (sessionSecurity == null)
                {
                    throw new SecurityException("An authorized domain user not set up.");
                }
                var userInfo = new UserInfo()
                {
                    UserId = sessionSecurity.UserName,
                    Password = sessionSecurity.Password,
                    UserDn = string.IsNullOrWhiteSpace(sessionSecurity.DistinguishedName)
                        ? sessionSecurity.SearchBase
                        : sessionSecurity.DistinguishedName
                };

                var securityHelper = SecurityHelper.GetSecurityHelper(sessionSecurity.DomainController, sessionSecurity.Port, sessionSecurity.SecondaryDomainController, sessionSecurity.SecondaryPort, userInfo, sessionSecurity.SearchBase, false, _logger);

                var cacheNode = _nodeManager.CreateOrGet(ip, null, 60);
                var securityConfig = cacheNode.GetSecurityMap(CancellationToken.None).Result;
                var existingUsers = securityConfig.Administrator.Users;
                // Split keeps spaces and empty entries, so "a, b," yields "a", " b" and "", and
                // each is passed on as given.
                string[] IPsArray = IPsToApplySetting?.Split(',');
                List<Tuple<string, string>> ipResultPairList = new List<Tuple<string, string>>();
                for (int i = 0; i < IPsArray.Length; i++)
                {
                    string result = cacheNode.ApplySecurityOnNode(cancellationToken, sessionSecurity, securityConfig, IPsArray[i]);
                    ipResultPairList.Add(new Tuple<string, string>(IPsArray[i], result));

                }
                return new JsonResult(ipResultPairList);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Operation Failed" + exception.Message));
            }
        }

        /// <summary>
        /// Validates the perfmon path, then stores each monitor setting as a string. Integers and
        /// booleans are written with ToString, so OnGet can read them back with Convert.
        /// </summary>
        public ActionResult OnPostApplyMonitorSettingsForm()
        {
            try
            {
                // An empty path is allowed and leaves the stored PerfmonLogsPath unchanged. A
                // relative path such as "logs" is rejected before anything is saved.
                if (!string.IsNullOrEmpty(ManagerSettings.PerfmonLogsPath) && !Path.IsPathRooted(ManagerSettings.PerfmonLogsPath))
                {
                    var exception = new Exception("Please provide an absolute path for perfmon logs");
                    return RedirectFailure(exception, "MonitorSettings");
                }

                DataContext.InsertManagerSettings("MonitorDuration", ManagerSettings.MonitorDuration);
                DataContext.InsertManagerSettings("EventLogsSources", ManagerSettings.EventLogsSources);
                DataContext.InsertManagerSettings("NCacheManagementPort", ManagerSettings.NCacheManagementPort);
                DataContext.InsertManagerSettings("MonitorUpdateInterval", ManagerSettings.MonitorUpdateInterval);
                DataContext.InsertManagerSettings("EventLogsMaxEntries", ManagerSettings.EventLogsMaxEntries.ToString());
                DataContext.InsertManagerSettings("MonitorAPILoggingFilePath", ManagerSettings.MonitorAPILoggingFilePath);
                DataContext.InsertManagerSettings("MonitorAPILoggingMaxEntries", ManagerSettings.MonitorAPILoggingMaxEntries.ToString());
                DataContext.InsertManagerSettings("MonitorAPILoggingMaxDuration", ManagerSettings.MonitorAPILoggingMaxDuration.ToString());
                DataContext.InsertManagerSettings("MonitorAPILoggingFileEnabled", ManagerSettings.MonitorAPILoggingFileEnabled.ToString());
                DataContext.InsertManagerSettings("DisplayNodeNameEnabled", ManagerSettings.DisplayNodeNameEnabled.ToString());

                if (!string.IsNullOrEmpty(ManagerSettings.PerfmonLogsPath))
                {
                    // The directory is created before its path is stored. A path that cannot be
                    // created throws and is not saved, though the settings written above are
                    // already kept.
                    if (!Directory.Exists(ManagerSettings.PerfmonLogsPath.ToString()))
                        Directory.CreateDirectory(ManagerSettings.PerfmonLogsPath.ToString());    
                    DataContext.InsertManagerSettings("PerfmonLogsPath", ManagerSettings.PerfmonLogsPath.ToString());
                }

                return RedirectSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return RedirectFailure(ex, "ManagerSecurity");
            }
        }


        /// <summary>
        /// Returns true when the node at ip exists and accepts the session profile. Otherwise it
        /// returns an error text, or a "securityException" pair whose message comes from
        /// ErrorMessages.GetErrorMessage with the quoted user name and the address.
        /// </summary>
        public JsonResult OnPostCheckNodeIP(string ip)
        {
            // Read outside the try, so the security catch can put the user name into its message.
            var sessionSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
            try
            {
                var cacheNode = _nodeManager.CreateOrGet(ip, null, 60);
                if (cacheNode == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(10014, ip));
                }
                // Blocks on the authorization check, and a refusal becomes SecurityException to
                // share the catch below. A SecurityException thrown inside the task arrives
                // wrapped in AggregateException and goes to the generic catch instead.
                if (!cacheNode.IsNodeAuthorizedAsync(sessionSecurity, cancellationToken).Result)
                {
                    throw new SecurityException();
                }
            }
            catch (SecurityException)
            {
                var exception = ErrorMessages.GetErrorMessage(10012, sessionSecurity == null ? "" : "'" + sessionSecurity.UserName + "'", ip);
                _logger.LogError(exception);

                return new JsonResult(new KeyValuePair<string, string>("securityException", exception));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ip);
                return new JsonResult(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Rebuilds all five default counter lists from the checked boxes and saves each as JSON
        /// text, replacing what was stored. Every checkbox value has the form
        /// category:counter:type, and the checked values arrive as one comma-joined form value.
        /// </summary>
        public ActionResult OnPostApplyStatisticsSettingsForm()
        {
            #region MyRegion
            JArray defaultClusteredCounters = new JArray();
            JArray defaultLuceneCounters = new JArray();
            JArray defaultPersistenceCounters = new JArray();
            JArray defaultBridgeCounters = new JArray();
            JArray defaultPubSubCounters = new JArray();

            var myArray = Request.Form["counterCheckBox"];

            foreach (string counter in myArray.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {

                // Each value needs at least three colon-separated parts, or the indexing below
                // throws.
                string[] counter_parts = counter.Split(':');

                string catName = counter_parts[0];
                string counterKey = counter_parts[1];
                string counterDataType = counter_parts[2];


                // The persistence, lucene and bridge categories each go to their own list. The
                // base category is split further by words found in the type part; for example, a
                // type containing "pub/sub" goes to the pub/sub list. Any other category counts as
                // clustered.
                switch (catName)
                {
                    case "NCache Persistence":
                        defaultPersistenceCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        break;
                    case "NCache Lucene":
                        defaultLuceneCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        break;
                    case "NCache":
                        catName = "NCache";
                        if (counterDataType.ToLower().Contains("pub/sub"))
                        {
                            defaultPubSubCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        }
                        else if (counterDataType.ToLower().Contains("persistence"))
                        {
                            defaultPersistenceCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        }
                        else if (counterDataType.ToLower().Contains("lucene"))
                        {
                            defaultLuceneCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        }
                        else
                        {
                            defaultClusteredCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        }
                        break;

                    case "NCache Bridge":
                        defaultBridgeCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        break;
                    default:
                        defaultClusteredCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                        break;
                }
                // Besides the switch above, a counter whose type mentions "general" is also added
                // to the persistence, clustered and pub/sub lists. It goes into the lucene list as
                // well, unless the counter is Requests/sec.
                if (counterDataType.ToLower().Contains("general"))
                {
                    defaultPersistenceCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                    defaultClusteredCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                    if (!counterKey.Equals("Requests/sec"))
                        defaultLuceneCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));
                    defaultPubSubCounters.Add(StatisticsHandler.CreateJObject(catName, counterKey));

                }
            }
            #endregion
            try
            {
                // JArray.ToString produces indented JSON text, which is what gets stored.
                string defaultCountersStr = defaultClusteredCounters.ToString();
                string defaultLuceneCountersStr = defaultLuceneCounters.ToString();
                string defaultPersistenceCountersStr = defaultPersistenceCounters.ToString();
                string defaultPubSubCountersStr = defaultPubSubCounters.ToString();
                string defaultBridgeCountersStr = defaultBridgeCounters.ToString();

                // Every category is written, even as "[]", so an empty selection is saved instead
                // of reverting to the file defaults on the next GET.
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_DIST_COUNTERS_KEY, defaultCountersStr);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_KEY, defaultLuceneCountersStr);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_KEY, defaultPubSubCountersStr);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_KEY, defaultPersistenceCountersStr);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY, defaultBridgeCountersStr);

                return RedirectSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return RedirectFailure(ex, "ManagerSecurity");
            }
        }

        #region Utilities

        /// <summary>
        /// Returns the session value for key, deserialized to T. On a miss, it loads the security
        /// profile from stored settings and caches it under "GetSecurityModel" when found. When
        /// nothing is stored, it returns an all-empty placeholder without caching it.
        /// Convert.ChangeType hands the profile back unchanged when T is SecurityModel, which is
        /// the type every call on this page uses.
        /// </summary>
        private T GetSessionValue<T>(string key)
        {
            T session = default(T);
            if (HttpContext.Session.TryGetValue(key, out byte[] value))
            {
                session = (T)Helper.DeSerialize(value);
            }
            else
            {
                var result = GetDataFromDb();
                if (result != null)
                {
                    HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(result));
                }
                else
                {
                    result = new SecurityModel()
                    {
                        Port = string.Empty,
                        UserName = string.Empty,
                        Password = string.Empty,
                        DomainController = string.Empty,
                        SecondaryPort = string.Empty,
                        SecondaryDomainController = string.Empty,
                        SearchBase = string.Empty,
                        DistinguishedName = string.Empty,
                    };
                }
                session = (T)Convert.ChangeType(result, typeof(T));
            }
            return session;
        }

        /// <summary>
        /// The stored password setting decides whether a profile exists at all. The password is
        /// kept as Base64 of the EncryptionUtil.OldEncrypt output and is decoded and decrypted
        /// here; null means no profile was ever saved.
        /// </summary>
        private SecurityModel GetDataFromDb()
        {
            SecurityModel securityModel;
            if (DataContext.GetManagerSettings("SecurityModelPassword") != null)
            {
                securityModel = new SecurityModel()
                {
                    Port = DataContext.GetManagerSettings("Port"),
                    UserName = DataContext.GetManagerSettings("SecurityModelUserName"),
                    Password = EncryptionUtil.OldDecrypt(
                    Convert.FromBase64String(
                    DataContext.GetManagerSettings("SecurityModelPassword"))),
                    DomainController = DataContext.GetManagerSettings("DomainController"),
                    SecondaryPort = DataContext.GetManagerSettings("SecondaryPort"),
                    SecondaryDomainController = DataContext.GetManagerSettings("SecondaryDomainController"),
                    SearchBase = DataContext.GetManagerSettings("SearchBase"),
                    DistinguishedName = DataContext.GetManagerSettings("DistinguishedName")
                };
            }
            else
            {
                securityModel = null;
            }
            return securityModel;
        }


        /// <summary>
        /// Writes the profile under the same keys GetDataFromDb reads. Port, UserName,
        /// DomainController, SecondaryPort and SearchBase must be non-null, since ToString is
        /// called on them directly. A missing secondary controller is saved as empty, and a missing
        /// distinguished name falls back to the search base.
        /// </summary>
        private void SetDataToDb(SecurityModel securityModel)
        {
            DataContext.InsertManagerSettings("Port", securityModel.Port.ToString());
            DataContext.InsertManagerSettings("SecurityModelUserName", securityModel.UserName.ToString());
            DataContext.InsertManagerSettings("SecurityModelPassword",
            Convert.ToBase64String(
                EncryptionUtil.OldEncrypt(securityModel.Password))
            );
            DataContext.InsertManagerSettings("DomainController", securityModel.DomainController.ToString());
            DataContext.InsertManagerSettings("SecondaryPort", securityModel.SecondaryPort.ToString());
            DataContext.InsertManagerSettings("SecondaryDomainController", securityModel.SecondaryDomainController != null ? securityModel.SecondaryDomainController.ToString() : string.Empty);
            DataContext.InsertManagerSettings("SearchBase", securityModel.SearchBase.ToString());
            DataContext.InsertManagerSettings("DistinguishedName", securityModel.DistinguishedName != null ? securityModel.DistinguishedName.ToString() : securityModel.SearchBase.ToString());
        }

        /// <summary>
        /// When a RedirectUri was posted, goes to that page with success and redirected flags, the
        /// config ids, the tab and a message. Otherwise it reloads this page on the submitted tab
        /// with the success message.
        /// </summary>
        private ActionResult RedirectSuccess()
        {
            if (!string.IsNullOrEmpty(Request.Form["RedirectUri"]))
            {                
                return RedirectToPage(Request.Form["RedirectUri"], new { success = "success", redirected = "true", configId = Request.Form["configId"], currentTabName = Request.Form["CurrentTabName"], successMessage = "Settings Saved Successfully", clientCacheConfigId = Request.Form["clientCacheConfigId"] });
            }
            return RedirectToPage(new { success = "success", currentTabName = Request.Form["CurrentTabName"], successMessage = "Settings Saved Successfully" });
        }

        /// <summary>
        /// Always redirects back to this page with the error message and tab. When a RedirectUri
        /// was posted, it is passed along as a route value, together with the config ids, rather
        /// than being followed.
        /// </summary>
        private ActionResult RedirectFailure(Exception exception, string currentTab = "ManagerSecurity")
        {
            if (!string.IsNullOrEmpty(Request.Form["RedirectUri"])) 
            {
                return RedirectToPage(new { fail = "fail", errorMessage = exception.Message, configId = Request.Form["configId"], redirectUri = Request.Form["RedirectUri"], clientCacheConfigId = Request.Form["clientCacheConfigId"], currentTabName = currentTab });
            }

            return RedirectToPage(new { fail = "fail", errorMessage = exception.Message, currentTabName = currentTab});
        }
        #endregion
    }
}
