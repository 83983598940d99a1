/*
 * Serves the environment settings page: OnGet fills the bound properties with monitor settings,
 * default statistics counters, the domain security model and the OpenTelemetry settings, and the
 * other handlers save those settings or act on cache server nodes. Domain security settings are
 * kept in the manager settings store and cached in the HTTP session under "GetSecurityModel". Most
 * node handlers read that model through GetSessionValue and pass it to
 * NodeManager.CreateSecureConnection before calling CreateOrGet. Node handlers answer with
 * JsonResult for the page's scripts, while form handlers answer with a redirect from
 * RedirectSuccess or RedirectFailure. Counter choices saved by the statistics form are read back
 * by ReadDefaultCounters on the next GET.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using QuaroTix.DataSource.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StatisticsHandler = Alachisoft.NCache.WebManager.Handler.StatisticsHandler;

namespace QuaroTix.Pages.Environment
{
    /// <summary>
    /// Razor page model whose handler methods are picked by name (OnGet, OnPost&lt;Name&gt;); its
    /// state lives only for one request, so anything that must outlive it goes through the session
    /// or the settings store.
    /// </summary>
    public class IndexModel : AbstractIndexModel
    {
        /// <summary>
        /// Session key under which OnGet keeps the first referrer it sees, so the page can offer a
        /// way back even after it posts back to itself.
        /// </summary>
        private const string KeyReferrerPage = "Page.Environment.ReferrerPage";
        /// <summary>
        /// Every node call in this class gets this token, so none of them is cancelled from here.
        /// </summary>
        private readonly CancellationToken cancellationToken = CancellationToken.None;
        /// <summary>
        /// Shared NodeManager instance; connections created through it by one request are used
        /// again by later ones through CreateOrGet.
        /// </summary>
        private readonly NodeManager _nodeManager = NodeManager.Instance;
        [BindProperty] public string ViewSecurityInfo { get; set; }
        [BindProperty] public bool isSecurityConfigured { get; set; }
        private IDictionary<string, List<string>> storeDefaultCounters = new Dictionary<string, List<string>>();
        public JObject CounterScreens { get; set; }
        public string ReferrerAddress { get; private set; }
        /// <summary>
        /// Decided once per page model; on Linux, VerifyUserCredentials leaves out the gMSA user
        /// lookup.
        /// </summary>
        public bool IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        /// <summary>
        /// The five counter lists are filled by ReadDefaultCounters during OnGet, one per
        /// statistics category, for the page to pre-select.
        /// </summary>
        public List<string> DefaultStatsList = new List<string>();
        public List<string> DefaultBridgeStatsList = new List<string>();
        public List<string> PersistenceDefaultStatsList = new List<string>();
        public List<string> LuceneDefaultStatsList = new List<string>();
        public List<string> PubSubDefaultStatsList = new List<string>();

        [BindProperty] public string NodeIp { get; set; }
        [BindProperty] public SecurityModel SecurityModel { get; set; }
        [BindProperty] public WebManagerSettings ManagerSettings { get; set; }
        [BindProperty] public OpenTelemeteryModel OpenTelemetryModel { get; set; }

        /// <summary>
        /// These four are copied from Constants at the end of OnGet and stay null until then.
        /// </summary>
        public string DEFAULT_PERFMON_PATH;
        public string DEFAULT_PERFMON_PATH_PLACEHOLDER;
        public string DEFAULT_APILOGS_PATH;
        public string DEFAULT_APILOGS_PATH_PLACEHOLDER;
        /// <summary>
        /// JSON text of an empty array; OnPostApplyNodeLevelSecurityForm treats a domainUsers value
        /// equal to this the same as no list.
        /// </summary>
        private const string EmptyArray = "[]";

        private ILogger _logger;
        private IConfiguration _configuration;

        public IndexModel(ILogger<IndexModel> logger, IConfiguration iconfig)
        {
            _logger = logger;
            _configuration = iconfig;
        }

        /// <summary>
        /// Reads JSON in the form the statistics form stores: an array of objects, each holding the
        /// counter name under StatisticsHandler.CounterKey. For example, an array of two such
        /// objects yields a list of two names. An object without that key makes the ToString call
        /// throw, and "[]" yields an empty list.
        /// </summary>
        private List<string> getCounterNameFromDeserializedJsonObject(string json)
        {
            List<string> list = new List<string>();
            List<JObject> jsonObjects = JsonConvert.DeserializeObject<List<JObject>>(json);

            foreach (var screen in jsonObjects)
            {
                list.Add(screen[StatisticsHandler.CounterKey].ToString());
            }

            return list;
        }

        /// <summary>
        /// For each of the five categories, counters saved by OnPostApplyStatisticsSettingsForm
        /// win, and the bundled default JSON file is read only when nothing is stored. A stored
        /// "[]" is not empty text, so it gives an empty list and no fallback. Lists are appended
        /// to, so calling this twice in one request would duplicate entries.
        /// </summary>
        private void ReadDefaultCounters()
        {
            string ClusterStatsJson = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_DIST_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(ClusterStatsJson))
            {
                DefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(ClusterStatsJson));
            }
            else
            {
                // The category string passed here picks which list ReadStringListFromJson appends
                // to; it must match one of that method's case labels exactly.
                ReadStringListFromJson(StatisticsHandler.DEFAULT_CLUSTERED_COUNTERS_PATH, "NCache");
            }

            string luceneJson = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(luceneJson))
            {
                LuceneDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(luceneJson));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_PATH, "NCache Lucene");
            }

            string persistenceJson = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(persistenceJson))
            {
                PersistenceDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(persistenceJson));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_PATH, "NCache Persistence");
            }

            string pubSubJson = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(pubSubJson))
            {
                PubSubDefaultStatsList.AddRange(getCounterNameFromDeserializedJsonObject(pubSubJson));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_PATH, "PubSub");
            }

            string bridgeJson = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY);
            if (!string.IsNullOrEmpty(bridgeJson))
            {
                DefaultBridgeStatsList.AddRange(getCounterNameFromDeserializedJsonObject(bridgeJson));
            }
            else
            {
                ReadStringListFromJson(StatisticsHandler.BRIDGE_JSON_SCREEN_PATH, "NCache Bridge");
            }
        }


        /// <summary>
        /// Appends the counter name of every screen entry in the file at path to the list chosen by
        /// catName. Any unmatched category falls back to DefaultStatsList, the same list as the
        /// base category.
        /// </summary>
        private void ReadStringListFromJson(string path, string catName)
        {
            JArray screens = Helper.ParseJsonArray(path);
            foreach (JToken screen in screens)
            {
                switch (catName)
                {
                    case "NCache Persistence":
                        PersistenceDefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache Lucene":
                        LuceneDefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache":
                        DefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "NCache Bridge":
                        DefaultBridgeStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                    case "PubSub":
                        PubSubDefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                    default:
                        DefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                        break;
                }
            }

        }

        /// <summary>
        /// For example, "abc", an empty string or null all give defaultValue, while "250" gives
        /// 250.
        /// </summary>
        private static int ParseIntOrDefault(string value, int defaultValue)
        {
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any letter case, so values written by
        /// bool.ToString in OnPostApplyMonitorSettingsForm read back correctly; anything else gives
        /// defaultValue.
        /// </summary>
        private static bool ParseBoolOrDefault(string value, bool defaultValue = false)
        {
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Unlike ReadDefaultCounters, this expects a JSON array of plain strings and replaces
        /// DefaultStatsList instead of appending to it. Only when the setting is empty does it read
        /// counter names from the bundled clustered-counters file.
        /// </summary>
        private void PopulateStatsList()
        {
            if (!string.IsNullOrEmpty(ManagerSettings.DefaultStatisticsCounters))
            {
                DefaultStatsList = JsonConvert.DeserializeObject<List<string>>(ManagerSettings.DefaultStatisticsCounters);
            }
            else
            {
                JArray screens = Helper.ParseJsonArray(StatisticsHandler.DEFAULT_CLUSTERED_COUNTERS_PATH);
                foreach (JToken screen in screens)
                {
                    DefaultStatsList.Add(screen[StatisticsHandler.CounterKey].ToString());
                }
            }
        }

        public ActionResult OnGet()
        {
            // The referrer is stored only once: the first GET saves it and later GETs reuse it,
            // even after the page has posted back to itself, until OnPostCancel removes it.
            if (HttpContext.Session.TryGetValue(KeyReferrerPage, out byte[] byteArrayReferrer))
            {
                ReferrerAddress = Encoding.UTF8.GetString(byteArrayReferrer);
            }
            else
            {
                if (!HttpContext.Request.Headers.TryGetValue("Referer", out StringValues Referrer))
                {
                    // With no Referer header, the clustered caches page becomes the way back.
                    Referrer = Url.Content("~/ClusteredCaches");
                }
                ReferrerAddress = Referrer;
                HttpContext.Session.Set(KeyReferrerPage, Encoding.UTF8.GetBytes(Referrer));
            }


            // Each setting comes as text from the store; the numeric and boolean ones fall back to
            // fixed defaults when missing or unparsable, for example an empty EventLogsMaxEntries
            // gives 10000.
            ManagerSettings = new WebManagerSettings
            {
                SecurityEnabled = false,
                MonitorDuration = DataContext.GetManagerSettings("MonitorDuration"),
                EventLogsSources = DataContext.GetManagerSettings("EventLogsSources"),
                NCacheManagementPort = DataContext.GetManagerSettings("NCacheManagementPort"),
                MonitorUpdateInterval = DataContext.GetManagerSettings("MonitorUpdateInterval"),
                MonitorAPILoggingFilePath = DataContext.GetManagerSettings("MonitorAPILoggingFilePath"),
                EventLogsMaxEntries = ParseIntOrDefault(DataContext.GetManagerSettings("EventLogsMaxEntries"), 10000),
                MonitorAPILoggingMaxEntries = ParseIntOrDefault(DataContext.GetManagerSettings("MonitorAPILoggingMaxEntries"), 1000),
                MonitorAPILoggingMaxDuration = ParseIntOrDefault(DataContext.GetManagerSettings("MonitorAPILoggingMaxDuration"), 30),
                MonitorAPILoggingFileEnabled = ParseBoolOrDefault(DataContext.GetManagerSettings("MonitorAPILoggingFileEnabled"), false),
                PerfmonLogsPath = DataContext.GetManagerSettings("PerfmonLogsPath"),
                DisplayNodeNameEnabled = ParseBoolOrDefault(DataContext.GetManagerSettings("DisplayNodeNameEnabled"), false)
            };
            // Must run after the settings store is reachable; it fills the five default counter
            // lists used by the statistics tab.
            ReadDefaultCounters();            

            SecurityModel securityStateInfo = null;
            NodeIp = Helper.GetBindedIPAddress();
            // isSecurityConfigured ends up true only when a model came from the session or from
            // the store. When neither has one, an all-empty model is bound so the form renders
            // with blank fields.
            isSecurityConfigured = false;
            if (HttpContext.Session.TryGetValue("GetSecurityModel", out byte[] byteArray))
            {
                securityStateInfo = Helper.DeSerialize(byteArray) as SecurityModel;
                isSecurityConfigured = true;
            }
            else
            {
                securityStateInfo = GetDataFromDb();
                if (securityStateInfo != null)
                {
                    // Caches the stored model in the session so later handlers in this session do
                    // not read the store again.
                    HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(securityStateInfo));
                    isSecurityConfigured = true;
                }
                else
                {
                    securityStateInfo = new SecurityModel
                    {
                        Port = string.Empty,
                        UserName = string.Empty,
                        Password = string.Empty,
                        DomainController = string.Empty,
                        SecondaryPort = string.Empty,
                        SecondaryDomainController = string.Empty,
                        SearchBase = string.Empty,
                        DistinguishedName = string.Empty
                    };
                }
            }
            SecurityModel = securityStateInfo;
            // Without a configured model, null is passed so the OpenTelemetry lookup goes out
            // without credentials.
            SetOtelConfiguration(isSecurityConfigured ? securityStateInfo : null);


            CounterScreens = Helper.ParseJsonObject(StatisticsHandler.SERVER_JSON_SCREEN_PATH);
            DEFAULT_PERFMON_PATH = Constants.PERFMON_DUMP_PATH;
            DEFAULT_PERFMON_PATH_PLACEHOLDER = Constants.PERFMON_DUMP_PATH_PLACEHOLDER;
            DEFAULT_APILOGS_PATH = Constants.APILOGS_DUMP_PATH;
            DEFAULT_APILOGS_PATH_PLACEHOLDER = Constants.APILOGS_DUMP_PATH_PLACEHOLDER;
            return null;
        }

        /// <summary>
        /// Puts protocol defaults in place first, so the page always has a model even when the node
        /// address is blank or the node call fails. A failure is only logged and leaves those
        /// defaults.
        /// </summary>
        private void SetOtelConfiguration(SecurityModel securityModel)
        {
            OpenTelemetryModel = new OpenTelemeteryModel
            {
                LogsProtocol = "HttpProtobuf",
                MetricsProtocol = "HttpProtobuf"
            };

            var nodeIp = Helper.GetBindedIPAddress();
            if (string.IsNullOrWhiteSpace(nodeIp))
            {
                return;
            }

            try
            {
                // A secure connection is set up before CreateOrGet, which then returns the
                // connection for this address; the call is blocked on with Result because this
                // method is synchronous.
                _nodeManager.CreateSecureConnection(nodeIp, securityModel);
                var node = _nodeManager.CreateOrGet(nodeIp, null, 60);
                var config = node
                    .GetOpenTelemetryConfiguration(securityModel?.UserName, securityModel?.Password, cancellationToken).Result;

                if (config != null)
                {
                    // Protocols go through ProtocolOrDefault, so a missing protocol on the node
                    // shows as the default instead of an empty choice.
                    OpenTelemetryModel = new OpenTelemeteryModel
                    {
                        EnableOpenTelemetry = config.Enabled,
                        EnableOpenTelemetryForClient = config.ClientEnabled,
                        LogsEndpoint = config.Logs?.Endpoint,
                        LogsProtocol = OpenTelemeteryModel.ProtocolOrDefault(config.Logs?.Protocol),
                        MetricsEndpoint = config.Metrics?.Endpoint,
                        MetricsProtocol = OpenTelemeteryModel.ProtocolOrDefault(config.Metrics?.Protocol)
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to read OpenTelemetry configuration for {NodeIp}", nodeIp);
            }
        }

        /// <summary>
        /// When OpenTelemetry is enabled, this validates the posted endpoints and builds a full
        /// configuration from the form. When it is disabled, it reads the node's current
        /// configuration, clears only Enabled and saves that back, so the endpoints the node holds
        /// are kept. Validation failures and save errors come back as JSON with isValid false.
        /// </summary>
        public async Task<IActionResult> OnPostSaveOpenTelemetry(string ip)
        {
            if (OpenTelemetryModel == null)
                throw new Exception("OpenTelemetryModel is null");

            OpenTelemetryConfig config = null;
            if (OpenTelemetryModel.EnableOpenTelemetry)
            {
                // Metrics is checked before Logs, so when both are invalid only the metrics
                // message is shown. When neither is invalid, FirstOrDefault returns the default
                // tuple, whose Item2 is null, which the next check relies on.
                var invalidEndpoint = new[]
                    {
                        ("MetricsEndpoint", OpenTelemeteryModel.ValidateEndpoint(OpenTelemetryModel.MetricsEndpoint)),
                        ("LogsEndpoint", OpenTelemeteryModel.ValidateEndpoint(OpenTelemetryModel.LogsEndpoint))
                    }
                    .FirstOrDefault(v => v.Item2 != null);

                if (invalidEndpoint.Item2 != null)
                {
                    return new JsonResult(new
                    {
                        isValid = false,
                        isResultVisible = true,
                        field = invalidEndpoint.Item1,
                        message = invalidEndpoint.Item2
                    });
                }

                // Checked after the per-field checks, so it only runs once each given endpoint is
                // well formed.
                var anyEndpointError = OpenTelemetryModel.ValidateAnyEndpoint();
                if (anyEndpointError != null)
                {
                    return new JsonResult(new { isValid = false, isResultVisible = true, message = anyEndpointError });
                }

                config = new OpenTelemetryConfig();
                config.Enabled = true;
                config.ClientEnabled = OpenTelemetryModel.EnableOpenTelemetryForClient;
                config.Logs = new OpenTelemetryEndpointConfig
                {
                    Endpoint = OpenTelemetryModel.LogsEndpoint?.Trim(),
                    Protocol = OpenTelemeteryModel.ProtocolOrDefault(OpenTelemetryModel.LogsProtocol)
                };
                config.Metrics = new OpenTelemetryEndpointConfig
                {
                    Endpoint = OpenTelemetryModel.MetricsEndpoint?.Trim(),
                    Protocol = OpenTelemeteryModel.ProtocolOrDefault(OpenTelemetryModel.MetricsProtocol)
                };
            }

            try
            {
                // A blank ip means the node this manager is bound to.
                if (string.IsNullOrWhiteSpace(ip))
                    ip = Helper.GetBindedIPAddress();

                var securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");
                _nodeManager.CreateSecureConnection(ip, securityModel);
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                if (config == null)
                {
                    // A node that returns no configuration gets a new empty one, so disabling
                    // still saves a configuration with Enabled false.
                    config = await node.GetOpenTelemetryConfiguration(securityModel?.UserName, securityModel?.Password, cancellationToken)
                             ?? new OpenTelemetryConfig();
                    config.Enabled = false;
                }
                await node.SaveOpenTelemetryConfiguration(config, securityModel?.UserName, securityModel?.Password, cancellationToken);

                return new JsonResult(new { isValid = true, message = "OpenTelemetry configuration saved successfully." });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { isValid = false, message = "Error: Failed to save OpenTelemetry configuration. " + ex.Message });
            }
        }
        /// <summary>
        /// Fetches or creates the connection to ip first, so an unreachable node is reported
        /// through the same JSON error path as a bad path. The path is then checked on the web
        /// server's own file system, not on the node.
        /// </summary>
        public JsonResult OnPostVerifyCollectorPath(string ip, string path)
        {
            try
            {
                _nodeManager.CreateOrGet(ip, null, 60);
                VerifyCollectorExecutable(path);

                return new JsonResult(new
                {
                    isValid = true,
                    message = "Collector executable verified successfully."
                });
            }
            catch (Exception ex)
            {
                return new JsonResult(new
                {
                    isValid = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Checks run in order (blank path, missing file, wrong file name), and the first failure's
        /// message reaches the user through OnPostVerifyCollectorPath. The file name is compared
        /// without regard to letter case, so "OTELCOL-CONTRIB.EXE" passes.
        /// </summary>
        public void VerifyCollectorExecutable(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new Exception("Collector executable path is required.");

            if (!System.IO.File.Exists(path))
                throw new Exception("Collector executable was not found.");

            if (!Path.GetFileName(path).Equals("otelcol-contrib.exe", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Please select otelcol-contrib.exe.");
        }

        /// <summary>
        /// Tries the ports as entered first. If the error says a more secure method is needed or
        /// the server is not operational, it retries with the non-SSL ports from configuration (389
        /// when unset), and if that attempt throws, with the SSL ports (636 when unset). userDn is
        /// not used; searchBase goes into the user's UserDn. Each port pair is read once here so
        /// every retry uses the same values.
        /// </summary>
        public JsonResult OnPostVerifySecurityCredentials(string domainController, string domainPort, string secondaryDomainController, string secondaryPort, string username, string password, string userDn, string searchBase)
        {
            UserInfo userInfo = new UserInfo
            {
                UserId = username,
                Password = password,
                UserDn = searchBase
            };
            // A configured value that is empty falls back as well, so a configuration entry of ""
            // still gives 389.
            string NON_SSL_PRIMARY_PORT = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:primaryPort")) ? "389" : _configuration.GetValue<string>("Ports:primaryPort");
            string NON_SSL_SECONDARY_PORT = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:secondaryPort")) ? "389" : _configuration.GetValue<string>("Ports:secondaryPort");
            string SSL_PRIMARY_PORT = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:primaryPortSecure")) ? "636" : _configuration.GetValue<string>("Ports:primaryPortSecure");
            string SSL_SECONDARY_PORT = string.IsNullOrEmpty(_configuration.GetValue<string>("Ports:secondaryPortSecure")) ? "636" : _configuration.GetValue<string>("Ports:secondaryPortSecure");

            try
            {
                return VerifyUserCredentials(userInfo, domainController, domainPort, secondaryDomainController, secondaryPort, searchBase, _logger);
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                {
                    if (ex.Message.Contains("A more secure authentication method is required for this server") || ex.Message.Contains("The server is not operational."))
                    {
                        try
                        {
                            // VerifyUserCredentials rethrows only errors with the two messages
                            // above, so every other failure has already become a JsonResult before
                            // reaching the retry logic.
                            return VerifyUserCredentials(userInfo, domainController, NON_SSL_PRIMARY_PORT, secondaryDomainController, NON_SSL_SECONDARY_PORT, searchBase);

                        }
                        catch
                        {
                            // This tests ex, the first attempt's error, which already matched the
                            // same messages, so any failure of the non-SSL attempt leads on to the
                            // SSL attempt.
                            if (ex.Message != null)
                            {
                                if (ex.Message.Contains("A more secure authentication method is required for this server") ||
                                    ex.Message.Contains("The server is not operational."))
                                {
                                    try
                                    {
                                        return VerifyUserCredentials(userInfo, domainController, SSL_PRIMARY_PORT, secondaryDomainController, SSL_SECONDARY_PORT, searchBase);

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
                // Reached when the first error does not match either message; its text goes back
                // to the page as is.
                return new JsonResult(ex.Message);
            }
        }


        /// <summary>
        /// Connects to the domain controllers, lists active domain users (plus gMSA users on
        /// Windows) under the search base, and then verifies the user. An empty result counts as an
        /// invalid search base. Errors about needing a more secure method or the server not being
        /// operational are rethrown for the caller's port retry; every other error becomes a JSON
        /// message.
        /// </summary>
        private JsonResult VerifyUserCredentials(UserInfo userInfo, string domainController, string domainPort, string secondaryDomainController, string secondaryPort, string searchBase, ILogger logger = null)
        {
            try
            {                
                var securityHelper = SecurityHelper.GetSecurityHelper(domainController, domainPort, secondaryDomainController, secondaryPort, userInfo, searchBase, true, _logger);
                if (!securityHelper.IsConnected)
                    return new JsonResult("Either Domain Controller settings or user credentials specified are incorrect.");

                // Blocks on the asynchronous lookup with Result, so its failures arrive wrapped in
                // an AggregateException and reach the general catch, where the inner message is
                // preferred.
                var activeUsers = securityHelper.GetActiveDomainUsers(CancellationToken.None).Result;
                if (!IsLinux)
                {
                    activeUsers.AddRange(securityHelper.GetActiveDomainGmsaUsers(CancellationToken.None).Result);
                }
                // Thrown on purpose so the general catch turns it into the JSON message below.
                if (activeUsers.Count < 1)
                    throw new Exception("Search Base specified is invalid.");


                if (securityHelper.VerifyAndUpdateModelDomainUser())
                    return new JsonResult("The provided credentials have been successfully authenticated with domain controller settings.");
                return new JsonResult("Security credentials are not correct.");
            }
            catch (DirectoryServicesCOMException dirCOMEx)
            {
                // A wrong password is told apart by the directory error text; any other directory
                // error is rethrown to the caller.
                if (dirCOMEx.Message.Contains("The user name or password is incorrect."))
                {
                    return new JsonResult("The supplied credential is invalid.");
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.LogError("Error while verify the credential:" + e.ToString());
                }
                if (e.Message != null)
                {
                    if (e.Message.Contains("A more secure authentication method is required for this server") || e.Message.Contains("The server is not operational."))
                    {
                        // Rethrown unchanged so OnPostVerifySecurityCredentials can match the
                        // message and retry on other ports.
                        throw;
                    }
                }
                if (e.InnerException != null)
                {
                    return new JsonResult(e.InnerException.Message);
                }

                return new JsonResult(e.Message);
            }
        }

        /// <summary>
        /// Needs a security model with a user name in the session or store, and otherwise answers
        /// with an "exception" pair at once. On success the JSON is a tuple of the node
        /// availability message, a table with "enabled" and "administrators" (each entry an id
        /// paired with "User" or "Group"), and the domain users or groups available to pick from.
        /// </summary>
        public JsonResult OnPostCheckNode(string ip)
        {
            try
            {
                string Username = string.Empty;
                string Password = string.Empty;
                SecurityModel securityInfo = GetSessionValue<SecurityModel>("GetSecurityModel");
                if (securityInfo != null && !string.IsNullOrEmpty(securityInfo.UserName))
                {
                    Username = securityInfo.UserName;
                    Password = securityInfo.Password;
                }
                else
                {
                    return new JsonResult(new KeyValuePair<string, string>("exception", "Error: Failed to fetch security details because the Domain Controller settings are not configured."));
                }

                _nodeManager.CreateSecureConnection(ip, securityInfo);
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                string message = QuaroTix.Handler.CacheHandler.CheckServerNodeAvailability(node, _logger, securityInfo, null);
                
                // Administrators are read from the node's own security map, so the list shows what
                // the node enforces, not what the form last posted.
                SecurityConfig securityMap = node.GetSecurityMap(cancellationToken).Result;
                
                Hashtable data = new Hashtable();
                ArrayList administratorsList = new ArrayList();
                List<Tuple<string, string>> administratorsListWithType = new List<Tuple<string, string>>();
                foreach (User user in securityMap.Administrator.Users)
                {
                    administratorsList.Add(user.Id);
                    administratorsListWithType.Add(Tuple.Create(user.Id, "User"));

                }
                foreach (Group group in securityMap.Administrator.Groups)
                {
                    administratorsList.Add(group.Id);
                    administratorsListWithType.Add(Tuple.Create(group.Id, "Group"));
                }

                data["enabled"] = securityMap.Enabled;
                data["administrators"] = administratorsListWithType;
                JArray jarr = new JArray();
                // Any failure to list the domain is rethrown with a hint about the security
                // manager and reaches the general catch, which returns its message.
                try
                {
                    jarr = JArray.Parse(JsonConvert.SerializeObject(GetAvailableDomainUsersOrGroups()));
                }
                catch (Exception er)
                {
                    throw new Exception("Unable to load domain please verify security manager is configured " + er.Message);
                }

                return new JsonResult(Tuple.Create(message, data, jarr));
            }
            catch (SecurityException ex)
            {
                _logger.LogError(ex.Message + "\"Operation not authorized with the present credentials.\"", ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Access Denied: You do not have permission to view details for this node"));
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", e.Message));
            }
        }

        /// <summary>
        /// Uses the session security model to list domain users or groups; without a model it
        /// returns an empty list instead of failing.
        /// </summary>
        private List<LdapUser> GetAvailableDomainUsersOrGroups()
        {
            TreeHelper treeHelper = new TreeHelper();
            SecurityModel securityInfo = GetSessionValue<SecurityModel>("GetSecurityModel");
            if (securityInfo != null)
            {
                return treeHelper.GetUserOrGroup(securityInfo, true, false);
            }
            return new List<LdapUser>();
        }

        /// <summary>
        /// Dropping the stored referrer lets the next GET record a fresh one.
        /// </summary>
        public JsonResult OnPostCancel()
        {
            HttpContext.Session.Remove(KeyReferrerPage);
            return new JsonResult(true);
        }

        /// <summary>
        /// The model is put in the session before it is written to the store, so if the store write
        /// throws, this session already uses the new model while the store keeps the old one.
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
                return RedirectFailure(ex);
            }
        }


        /// <summary>
        /// Merges the posted domain users and groups with the administrators already on the node
        /// through SecurityHelper, then sends a new security configuration with both domain
        /// controllers and the enabled flag to the node. Ports come from the global model through
        /// int.Parse, so an empty or non-numeric secondary port fails the whole call with
        /// "Operation Failed". Enabling also sets a SecurityEnabled flag in the session and
        /// disabling removes it.
        /// </summary>
        public JsonResult OnPostApplyNodeLevelSecurityForm(string ip, string domainUsers, bool securityEnabled)
        {
            try
            {
                var globalSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
                if (globalSecurity == null)                
                    throw new SecurityException("An authorized domain user not set up.");
                

                UserInfo userInfo = new UserInfo
                {
                    UserId = globalSecurity.UserName,
                    Password = globalSecurity.Password,
                    UserDn = globalSecurity.SearchBase
                };
                SecurityHelper securityHelper = SecurityHelper.GetSecurityHelper(globalSecurity.DomainController, globalSecurity.Port, globalSecurity.SecondaryDomainController, globalSecurity.SecondaryPort, userInfo, globalSecurity.SearchBase, false, _logger);
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                SecurityConfig securityMap = node.GetSecurityMap(CancellationToken.None).Result;
                User[] Users = securityMap.Administrator.Users;
                Group[] Groups = securityMap.Administrator.Groups;

                List<LdapUser> list = null;
                // A null value or the literal "[]" both leave list null, and empty arrays are
                // passed on below instead.
                if (domainUsers != null && !domainUsers.Equals(EmptyArray))
                {
                    list = JsonConvert.DeserializeObject<List<LdapUser>>(domainUsers);
                }
                var userNamesFromList = list != null ? list.Where(user => user.Type == "User").Select(user => user.UserName).ToArray() : null;
                var groupNamesFromList = list != null ? list.Where(user => user.Type == "Group").Select(user => user.UserName).ToArray() : null;
                //if securityInfo list and users\groups list are null just set up security with empty values
                ArrayList newUsers = securityHelper.GetUpdatedUsers(globalSecurity, Users, userNamesFromList==null? new string[0]: userNamesFromList);
                ArrayList newGroups = securityHelper.GetUpdatedGroups(globalSecurity, Groups, userNamesFromList==null ? new string[0] : groupNamesFromList);

                DomainController primaryDC = new DomainController
                {
                    DomainControllerName = globalSecurity.DomainController,
                    Port = int.Parse(globalSecurity.Port)
                };
                DomainController secondaryDC = new DomainController
                {
                    DomainControllerName = globalSecurity.SecondaryDomainController,
                    Port = int.Parse(globalSecurity.SecondaryPort)
                };
                SecurityConfig domainSecurity = new SecurityConfig
                {
                    DomainController = primaryDC,
                    SecondaryDomainController = secondaryDC,
                    Enabled = securityEnabled
                };

                if (securityEnabled)
                {
                    HttpContext.Session.Set("SecurityEnabled", Helper.Serialize(securityEnabled));
                }
                else
                {
                    HttpContext.Session.Remove("SecurityEnabled");
                }

                int count = 0;
                // GetUpdatedUsers and GetUpdatedGroups return untyped ArrayLists, so they are
                // copied into typed arrays for the security configuration; a non-User entry would
                // make the cast throw.
                User[] currentUsers = new User[newUsers.Count];
                foreach (var user in newUsers)
                {
                    currentUsers[count] = (User)user;
                    count++;
                }
                int groupCount = 0;
                Group[] currentGroups = new Group[newGroups.Count];
                foreach (var group in newGroups)
                {
                    currentGroups[groupCount] = (Group)group;
                    groupCount++;
                }
                 
                domainSecurity.Administrator.Users = currentUsers;
                domainSecurity.Administrator.Groups = currentGroups;
                // Wait blocks until the node has applied the change, and wraps its failures in an
                // AggregateException, which is why the catch looks at InnerException.
                node.UpdateNodeSecurity(domainSecurity, globalSecurity.UserName, globalSecurity.Password, true, cancellationToken, securityEnabled).Wait();
                if(securityEnabled)
                return new JsonResult("Node security applied successfully. Auto-start has been disabled for all caches on this node.");
                else return new JsonResult("Node security applied successfully.");
            }
            catch (Exception ex)
            {
                // Node calls made through Wait or Result surface a SecurityException as the inner
                // exception, so this check separates access problems from other failures.
                if (ex.InnerException is SecurityException)
                {
                    _logger.LogError(ex.InnerException.Message + "\"Operation not authorized with the present credentials or lost connection.\"", ip);
                    return new JsonResult(new KeyValuePair<string, string>("exception", "Access Denied: Either you do not have permission to view details for this node or lost connection"));
                }

                _logger.LogError(ex, ex.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Operation Failed: " + ex.Message));

            }
        }


        /// <summary>
        /// Takes a comma-separated list of addresses and has the node at ip apply its own security
        /// map, together with the global model, to each of them in turn. The answer is a list of
        /// address and status-message pairs, in input order.
        /// </summary>
        public JsonResult OnPostApplySameSettingToOtherNodes(string ip, string IPsToApplySetting)
        {
            try
            {
                var globalSecurity = GetSessionValue<SecurityModel>("GetSecurityModel");
                if (globalSecurity == null)                
                    throw new SecurityException("An authorized domain user not set up.");
                

                UserInfo userInfo = new UserInfo
                {
                    UserId = globalSecurity.UserName,
                    Password = globalSecurity.Password,
                    UserDn = string.IsNullOrWhiteSpace(globalSecurity.DistinguishedName) ? globalSecurity.SearchBase : globalSecurity.DistinguishedName
                };
                SecurityHelper securityHelper = SecurityHelper.GetSecurityHelper(globalSecurity.DomainController, globalSecurity.Port, globalSecurity.SecondaryDomainController, globalSecurity.SecondaryPort, userInfo, globalSecurity.SearchBase, false, _logger);
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                SecurityConfig securityMap = node.GetSecurityMap(CancellationToken.None).Result;

                User[] Users = securityMap.Administrator.Users;
                string[] IPstoSetSecurity = (IPsToApplySetting)?.Split(',');

                var statusTable = new List<Tuple<string, string>>();
                for (int i = 0; i < IPstoSetSecurity.Length; i++)
                {
                    string statusMessage = node.ApplySecurityOnNode(cancellationToken, globalSecurity, securityMap, IPstoSetSecurity[i]);
                    statusTable.Add(Tuple.Create(IPstoSetSecurity[i], statusMessage));
                }
                return new JsonResult(statusTable);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message, ip);
                return new JsonResult(new KeyValuePair<string, string>("exception", "Operation Failed" + ex.Message));
            }
        }

        /// <summary>
        /// Answers with the string "true" when the node is reachable, licensed and authorizes the
        /// session user. Otherwise it returns a message: the license text for a node without valid
        /// key information, an authorization error, a TLS or authentication error found in the
        /// exception chain, or a generic node-not-available message.
        /// </summary>
        public JsonResult OnPostCheckNodeforTls(string ip)
        {
            SecurityModel securityObj = GetSessionValue<SecurityModel>("GetSecurityModel");
            try
            {                
                _nodeManager.CreateSecureConnection(ip, securityObj);
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                LicenseManager.LicenseType licenseType = node.GetServerLicenseInfoAsync(cancellationToken, false).Result.LicenseType;
                if (licenseType == LicenseManager.LicenseType.VALIDATION)
                {
                    return new JsonResult(
                        "The machine '" + ip +
                        "' does not have a valid evaluation or activation information. Please register this machine with a FREE evaluation key. You can get free evaluation key from https://www.vendor.example/get-trial-key.php");
                }

                bool nodeAvailable = node.IsNodeAuthorizedAsync(securityObj,cancellationToken).Result;
                if (!nodeAvailable)
                {
                    // The user name is quoted only when a model exists; without one the message
                    // leaves the user out.
                    return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                       securityObj == null ? "" : "'" + securityObj.UserName + "'", node.GetNodeIpAndName()));
                }
            }
            catch (Exception e)
            {
                _logger?.LogError(e, "Node {0} could not be added for TLS configuration. {1}", ip, e.GetBaseException().Message);

                // TLS problems are reported with their own text because the generic not-available
                // message would hide that the connection failed during the handshake.
                string tlsMessage = GetTlsFailureMessage(e);
                if (tlsMessage != null)
                {
                    return new JsonResult(tlsMessage);
                }

                return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE,
                    new[] { ip }));
            }

            return new JsonResult("true");
        }

        /// <summary>
        /// Walks the whole inner-exception chain and keeps the last match, so the innermost TLS or
        /// authentication message wins. For example, an AggregateException wrapping an
        /// AuthenticationException that wraps a TLSException gives the TLSException's message; with
        /// no match it returns null.
        /// </summary>
        private static string GetTlsFailureMessage(Exception e)
        {
            string message = null;
            for (var current = e; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException || current is TLSException)
                {
                    message = current.Message;
                }
            }

            return message;
        }

        /// <summary>
        /// Reads the TLS settings of the node this manager is bound to and returns them for the TLS
        /// dialog. A missing configuration or any failure gives a 500 response with an "error" text
        /// instead of the settings.
        /// </summary>
        public async Task<JsonResult> OnGetTlsConfigurationAsync()
        {
            // The response can carry the certificate password, so it must not be cached by the
            // browser or proxies.
            Response.Headers["Cache-Control"] = "no-store";

            SecurityModel securityObj = GetSessionValue<SecurityModel>("GetSecurityModel");
            string nodeIp = Helper.GetBindedIPAddress();

            try
            {                
                _nodeManager.CreateSecureConnection(nodeIp, securityObj);
                var node = _nodeManager.CreateOrGet(nodeIp, null, 60);
                var tlsInfo = await node.GetTLSConfigurationAsync(securityObj, cancellationToken);
                if (tlsInfo == null)
                {
                    throw new InvalidOperationException("The server did not return a TLS configuration.");
                }

                // The password is returned only when a certificate path is configured; with no
                // path, both the file and the password go back empty.
                bool hasCertificatePath = SslConfiguration.IsConfiguredPath(tlsInfo.LeafCertPath);
                string certificatePassword = string.Empty;
                if (hasCertificatePath)
                {
                    certificatePassword = tlsInfo.Password ?? string.Empty;
                }

                return new JsonResult(new
                {
                    ip = nodeIp,
                    enabled = tlsInfo.Enable,
                    mutual = tlsInfo.IsMutualTls,
                    certificateFile = hasCertificatePath ? tlsInfo.LeafCertPath.Trim() : string.Empty,
                    certificatePassword = certificatePassword,
                    protocolVersion = string.IsNullOrWhiteSpace(tlsInfo.ProtocolVersion) ? "auto" : tlsInfo.ProtocolVersion.Trim().ToLowerInvariant()
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read TLS configuration for {NodeIp}", nodeIp);
                return new JsonResult(new
                {
                    error = "Could not load TLS settings from " + nodeIp + ". " + ex.GetBaseException().Message
                })
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
        }

        /// <summary>
        /// Both TLS handlers read the request from the JSON body, while the node list comes from
        /// the query or form; they share ApplyTlsConfiguration.
        /// </summary>
        public JsonResult OnPostApplyTls(string[] ip, [FromBody] TlsConfigurationRequest request)
        {
            return ApplyTlsConfiguration(ip, request);
        }

        /// <summary>
        /// Forces Enabled on before the shared path runs; a null request is passed on untouched so
        /// the shared null check reports it.
        /// </summary>
        public JsonResult OnPostEnableTls(string[] ip, [FromBody] TlsConfigurationRequest request)
        {
            if (request != null)
            {
                request.Enabled = true;
            }
            return ApplyTlsConfiguration(ip, request);
        }

        /// <summary>
        /// Checks that at least one non-blank node and a valid request were given, then applies the
        /// settings node by node, collecting a status per node. Reconnection is done only after
        /// every node has been tried, and only for the nodes that succeeded, so a node whose
        /// reconnect fails keeps its applied settings but has its status replaced with a reconnect
        /// message.
        /// </summary>
        private JsonResult ApplyTlsConfiguration(string[] ip, TlsConfigurationRequest request)
        {
            var securityObj = GetSessionValue<SecurityModel>("GetSecurityModel");
            // Blank entries are tolerated as long as at least one real address is present.
            if (ip == null || !ip.Any(node => !string.IsNullOrWhiteSpace(node)))
            {
                return new JsonResult("No nodes were selected.");
            }
            if (request == null)
            {
                return new JsonResult("No TLS configuration was supplied.");
            }

            try
            {
                // Validate throws ArgumentException for an incomplete request, and its message is
                // returned before any node is touched.
                request.Validate();
            }
            catch (ArgumentException ex)
            {
                return new JsonResult(ex.Message);
            }

            Dictionary<string, string> statusTable = new Dictionary<string, string>();
            List<string> successfulNodes = new List<string>();

            // Duplicates are removed without regard to letter case, which also keeps
            // statusTable.Add from throwing on a repeated address. The order comes from
            // TLSRegistrationHelper.OrderLocalNodeLast.
            foreach (string rawNode in TLSRegistrationHelper.OrderLocalNodeLast(ip).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                try
                {
                    _nodeManager.CreateSecureConnection(rawNode, securityObj);
                    var node = _nodeManager.CreateOrGet(rawNode, null, 60);
                    node.ApplyTLSConfigurationAsync(request.Enabled, request.UseMutualTls, request.LeafCertificatePath,
                        request.LeafCertificatePassword, securityObj, request.ProtocolVersion, cancellationToken).Wait();
                    // Only nodes recorded here are reconnected in the second loop.
                    successfulNodes.Add(rawNode);
                    statusTable.Add(rawNode, "true");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to apply TLS configuration on {NodeIp}", rawNode);
                    statusTable.Add(rawNode, ex.GetBaseException().Message);
                }
            }

            foreach (string node in successfulNodes)
            {
                try
                {
                    _nodeManager.ReconnectNode(node, null);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "TLS configuration was applied on {NodeIp}, but reconnecting to it failed", node);
                    // The indexer overwrites the earlier "true" entry for this node.
                    statusTable[node] = "TLS applied, but reconnecting failed: " + ex.GetBaseException().Message;
                }
            }

            return new JsonResult(statusTable);
        }

        /// <summary>
        /// Sends a disable request (no mutual TLS, no certificate, no protocol) to each listed node
        /// and reconnects to it right away. Unlike the apply path, any failure is reported as the
        /// generic node-not-available message for that node.
        /// </summary>
        public JsonResult OnPostDisableTls(string[] ip)
        {
            var securityObj = GetSessionValue<SecurityModel>("GetSecurityModel");
            if (ip == null || ip.Length == 0)
            {
                return new JsonResult("No nodes were selected.");
            }

            Dictionary<string, string> statusTable = new Dictionary<string, string>();

            foreach (string rawNode in ip)
            {
                try
                {
                    var node = _nodeManager.CreateOrGet(rawNode, null, 60);
                    node.ApplyTLSConfigurationAsync(false, false, null, null, securityObj, null, cancellationToken).Wait();
                    _nodeManager.ReconnectNode(rawNode, null);
                    statusTable.Add(rawNode, "true");
                }
                catch (Exception)
                {
                    statusTable.Add(rawNode, ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { rawNode }));
                }
            }

            return new JsonResult(statusTable);
        }

        /// <summary>
        /// Rejects a relative perfmon path before saving anything, then writes every monitor
        /// setting to the store as text. The perfmon directory is created when missing and its path
        /// is saved only when given, so an empty field leaves the stored path as it was.
        /// </summary>
        public ActionResult OnPostApplyMonitorSettingsForm()
        {
            try
            {
                if (!string.IsNullOrEmpty(ManagerSettings.PerfmonLogsPath) && !Path.IsPathRooted(ManagerSettings.PerfmonLogsPath))
                {
                    var ex = new Exception("Please provide an absolute path for perfmon logs");
                    // Sends the user back to the MonitorSettings tab instead of the default
                    // security tab.
                    return RedirectFailure(ex, "MonitorSettings");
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
                    if (!Directory.Exists(ManagerSettings.PerfmonLogsPath.ToString()))
                        Directory.CreateDirectory(ManagerSettings.PerfmonLogsPath.ToString());
                    DataContext.InsertManagerSettings("PerfmonLogsPath", ManagerSettings.PerfmonLogsPath.ToString());
                }
                return RedirectSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return RedirectFailure(ex);
            }
        }

        /// <summary>
        /// Answers true when the node connection can be made and the session user is authorized on
        /// it. An unauthorized node comes back as a "securityException" pair, and any other error
        /// as its inner or own message.
        /// </summary>
        public JsonResult OnPostCheckNodeIP(string ip)
        {
            SecurityModel securityObj = GetSessionValue<SecurityModel>("GetSecurityModel");

            try
            {
                var node = _nodeManager.CreateOrGet(ip, null, 60);
                if (node == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE,
                        new[] { ip }));
                }

                bool nodeAvailable = node.IsNodeAuthorizedAsync(securityObj, cancellationToken).Result;
                if (!nodeAvailable)
                {                    
                    // Thrown with no message so the catch below builds the authorization message
                    // with the user name.
                    throw new SecurityException();
                }
            }
            catch (SecurityException)
            {
                string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                    securityObj == null ? "" : "'" + securityObj.UserName + "'", ip);
                _logger.LogError(message);
                return new JsonResult(new KeyValuePair<string, string>("securityException", message));
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message, ip);
                return new JsonResult(e.InnerException != null
                    ? e.InnerException.Message
                    : e.Message);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Each checked box posts a "screen:counter:tab" value, and the boxes arrive as one
        /// comma-joined string. Counters are sorted into five JSON arrays, one per category, which
        /// are stored for ReadDefaultCounters. For example, a base-category counter on a "Pub/Sub"
        /// tab goes only to the pub/sub array. Any counter on a "General" tab is also added to the
        /// persistence, standard and pub/sub arrays, and to the Lucene array unless it is
        /// "Requests/sec".
        /// </summary>
        public ActionResult OnPostApplyStatisticsSettingsForm()
        {
            JArray standardScreens = new JArray();
            JArray persistenceScreens = new JArray();
            JArray luceneScreens = new JArray();
            JArray pubsubScreens = new JArray();
            JArray bridgeScreens = new JArray();

            StringValues Counters = Request.Form["counterCheckBox"];
            // RemoveEmptyEntries drops empty pieces, for example from a trailing comma. Each piece
            // must still contain two colons or the indexing below throws before the try block.
            foreach (var counterInfo in Counters.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] data = counterInfo.Split(':');
                string screenName = data[0];
                string counterName = data[1];
                string tab = data[2];
                switch (screenName)
                {
                    case "NCache Persistence":
                        persistenceScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        break;
                    case "NCache Lucene":
                        luceneScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        break;
                    case "NCache":
                        screenName = "NCache";
                        // Tab names are matched as lowercase substrings, so the order of these
                        // checks decides where a tab whose name holds more than one keyword ends
                        // up.
                        if (tab.ToLower().Contains("pub/sub"))
                        {
                            pubsubScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        }
                        else if (tab.ToLower().Contains("persistence"))
                        {
                            persistenceScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        }
                        else if (tab.ToLower().Contains("lucene"))
                        {
                            luceneScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        }
                        else
                        {
                            standardScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        }
                        break;
                    case "NCache Bridge":
                        bridgeScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        break;
                    default:
                        standardScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                        break;
                }
                if (tab.ToLower().Contains("general"))
                {
                    persistenceScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                    standardScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                    if (!counterName.Equals("Requests/sec"))
                    {
                        luceneScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                    }
                    pubsubScreens.Add(StatisticsHandler.CreateJObject(screenName, counterName));
                }
            }
            try
            {
                string DefaultStandardScreen = standardScreens.ToString();
                string DefaultLuceneScreen = luceneScreens.ToString();
                string DefaultPubsubScreen = pubsubScreens.ToString();
                string DefaultPersistenceScreen = persistenceScreens.ToString();
                string DefaultBridgeScreen = bridgeScreens.ToString();


                // Each array is stored even when empty, and a stored "[]" means no defaults for
                // that category rather than a fallback to the bundled file.
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_DIST_COUNTERS_KEY, DefaultStandardScreen);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_LUCENE_COUNTERS_KEY, DefaultLuceneScreen);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_PUBSUB_COUNTERS_KEY, DefaultPubsubScreen);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_PERSISTENCE_COUNTERS_KEY, DefaultPersistenceScreen);
                DataContext.InsertManagerSettings(StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY, DefaultBridgeScreen);

                return RedirectSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return RedirectFailure(ex);
            }
        }

        /// <summary>
        /// On a session hit, the bytes stored under key are deserialized and cast to T. On a miss,
        /// the security model is loaded from the store and cached under "GetSecurityModel" whatever
        /// key was asked for, and an all-empty model is returned when the store holds none, so the
        /// miss path does not return null.
        /// </summary>
        private T GetSessionValue<T>(string key)
        {
            T obj = default(T);
            if (HttpContext.Session.TryGetValue(key, out byte[] securitydataBytes))
            {
                obj = (T)Helper.DeSerialize(securitydataBytes);
            }
            else
            {
                var securityModel = GetDataFromDb();
                if (securityModel != null)
                {
                    HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(securityModel));
                }
                else
                {
                    securityModel = new SecurityModel
                    {
                        Port = string.Empty,
                        UserName = string.Empty,
                        Password = string.Empty,
                        DomainController = string.Empty,
                        SecondaryPort = string.Empty,
                        SecondaryDomainController = string.Empty,
                        SearchBase = string.Empty,
                        DistinguishedName = string.Empty
                    };
                }
                // ChangeType returns the same object when T is SecurityModel; this path only makes
                // sense for that type.
                obj = (T)Convert.ChangeType(securityModel, typeof(T));
            }
            return obj;
        }

        /// <summary>
        /// A stored password is taken as the sign that security settings exist; without one the
        /// method returns null even if other fields are stored. The password is kept as Base64 of
        /// encrypted bytes and is decoded and decrypted here, the reverse of SetDataToDb.
        /// </summary>
        private SecurityModel GetDataFromDb()
        {
            SecurityModel securityModel;
            if (!string.IsNullOrEmpty(DataContext.GetManagerSettings("SecurityModelPassword")))
            {

                securityModel = new SecurityModel
                {
                    Port = DataContext.GetManagerSettings("Port"),
                    UserName = DataContext.GetManagerSettings("SecurityModelUserName"),
                    Password = EncryptionUtil.OldDecrypt(Convert.FromBase64String(DataContext.GetManagerSettings("SecurityModelPassword"))),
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
        /// Writes each field under the same keys GetDataFromDb reads. Fields other than the
        /// secondary controller and distinguished name are converted with ToString, so a null one
        /// throws before the later keys are written. A missing distinguished name is stored as the
        /// search base.
        /// </summary>
        private void SetDataToDb(SecurityModel securityModel)
        {
            DataContext.InsertManagerSettings("Port", securityModel.Port.ToString());
            DataContext.InsertManagerSettings("SecurityModelUserName", securityModel.UserName.ToString());
            DataContext.InsertManagerSettings("SecurityModelPassword", Convert.ToBase64String(EncryptionUtil.OldEncrypt(securityModel.Password)));
            DataContext.InsertManagerSettings("DomainController", securityModel.DomainController.ToString());
            DataContext.InsertManagerSettings("SecondaryPort", securityModel.SecondaryPort.ToString());
            DataContext.InsertManagerSettings("SecondaryDomainController", securityModel.SecondaryDomainController != null? securityModel.SecondaryDomainController.ToString():string.Empty);
            DataContext.InsertManagerSettings("SearchBase", securityModel.SearchBase.ToString());
            DataContext.InsertManagerSettings("DistinguishedName", securityModel.DistinguishedName != null? securityModel.DistinguishedName.ToString() : securityModel.SearchBase.ToString());
        }

        /// <summary>
        /// With a RedirectUri in the form, it redirects to that page and carries the config ids and
        /// current tab along. Otherwise it redirects back to this page with a success message.
        /// </summary>
        private ActionResult RedirectSuccess()
        {
            if (!string.IsNullOrEmpty((string)Request.Form["RedirectUri"]))
            {
                return RedirectToPage(
                    (string)Request.Form["RedirectUri"],
                    new { success = "true", name = Request.Form["configId"], CurrentTabName = Request.Form["CurrentTabName"], msg = "Settings Saved Successfully", CachingConfigId = Request.Form["clientCacheConfigId"] }
                );
            }

            return RedirectToPage(new { success = "true", CurrentTabName = Request.Form["CurrentTabName"], msg = "Settings Saved Successfully" });
        }

        /// <summary>
        /// Unlike RedirectSuccess, the RedirectUri goes along as the "action" route value while the
        /// redirect itself targets this page. The tab defaults to UserSecurity, and the exception
        /// message is shown to the user.
        /// </summary>
        private ActionResult RedirectFailure(Exception exception, string currentTab = "UserSecurity")
        {
            if (!string.IsNullOrEmpty((string)Request.Form["RedirectUri"]))
            {
                return RedirectToPage(
                    new { success = "fail", msg = exception.Message, name = Request.Form["configId"], action = Request.Form["RedirectUri"], CachingConfigId = Request.Form["clientCacheConfigId"], CurrentTabName = currentTab }
                );
            }

            return RedirectToPage(new { success = "fail", msg = exception.Message, CurrentTabName = currentTab });
        }

    }
}
