/*
 * Backs the new-bridge page, which gathers up to two bridge nodes before a bridge is created.
 * OnGet clears the session keys "BridgeNodesIP" and "MaxBridgePort". Each OnPostCheckNode call
 * validates one node, appends its IP to the list and stores the highest next bridge port seen,
 * both serialized in session. OnPostRemoveNode edits that list, and OnPostIsPortAvailable checks a
 * chosen port on the listed servers. OnPostAsync combines the bound form with the session node
 * list into a BridgeConfiguration, which it hands to a session bridge manager to create.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.Bridging.Configuration;
using System.Threading;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;

namespace QuaroTix.Pages.Bridges
{
    public class NewModel : AbstractPageModel
    {
        /// <summary>
        /// Its message names the unreachable IP; it is also used when a caught exception carries no
        /// message.
        /// </summary>
        private const int NodeUnavailableErrorCode = ErrorCodes.Communication.BRIDGE_NODE_NOT_AVAILABLE;

        /// <summary>
        /// Passed to ErrorMessages with the bridge name and IP when the node reports a dev or
        /// client installation.
        /// </summary>
        private const int DevOrClientInstallationErrorCode = 11009;

        private ILogger _logger;

        /// <summary>
        /// Computed per request in OnPostCheckNode and written to session; the field itself does
        /// not carry over between requests.
        /// </summary>
        private int maxBridgePort;

        /// <summary>
        /// A default token, which can never be canceled.
        /// </summary>
        private CancellationToken cancellationToken = new CancellationToken();

        private readonly BridgeNodeManager _nodeManager = BridgeNodeManager.Instance;

        public NewModel(ILogger<NewModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }

        /// <summary>
        /// Both properties deserialize from session on every read and ignore writes, so a changed
        /// list must be saved back with Session.Set. They yield null or 0 when the key is absent.
        /// </summary>
        public ArrayList BridgeNodesIP { get => GetSerializedValue<ArrayList>("BridgeNodesIP"); set { } }

        public int MaxBridgePort { get => GetSerializedValue<int>("MaxBridgePort"); set { } }

        [BindProperty]
        public BridgeConfiguration NewBridge { get; set; }

        public void OnGet()
        {
            // Clearing both keys makes each visit to the page start with no nodes and no port.
            HttpContext.Session.Remove("BridgeNodesIP");
            HttpContext.Session.Remove("MaxBridgePort");
        }

        /// <summary>
        /// Retrieves values from the session
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private T GetSerializedValue<T>(string value)
        {
            byte[] result;
            bool hasAnything = HttpContext.Session.TryGetValue(value, out result);
            if (hasAnything)
            {
                // The result of Helper.DeSerialize is cast to T, so the stored object must be of
                // that type.
                return (T)Helper.DeSerialize(result);
            }

            return default;

        }
        
        /// <summary>
        /// Onpost event
        /// </summary>
        /// <returns>route to the next page</returns>
        public async Task<ActionResult> OnPostAsync()
        {
            // Without a name nothing is created and the user is sent back to the list.
            if (string.IsNullOrEmpty(NewBridge.ID))
                return RedirectToPage("./index");

            // A fresh GUID gives each created bridge a distinct config ID. Example: " my bridge "
            // becomes "mybridge" on the next step.
            NewBridge.ConfigID = Guid.NewGuid().ToString();
            // removing "space" character from bridge name 
            NewBridge.ID = Regex.Replace(NewBridge.ID, @"\s", "");
            // Needs at least one checked node in session; without one there is nothing to create.
            if (BridgeNodesIP == null || BridgeNodesIP.Count == 0)
                return RedirectToPage("./index");
            // Example: the session list [A, B] gives BridgeNodes "A,B", NumberOfBridgeNodes 2 and
            // BridgeActive A. Only the first two entries are used, matching the two-node cap in
            // OnPostCheckNode.
            NewBridge.BridgeNodes = BridgeNodesIP[0].ToString();

            if (BridgeNodesIP.Count == 2)
            {
                NewBridge.BridgeNodes += "," + BridgeNodesIP[1].ToString();
            }
            NewBridge.NumberOfBridgeNodes = BridgeNodesIP.Count;
            NewBridge.BridgeActive = BridgeNodesIP[0].ToString();
            NewBridge.TargetCacheConfigList = new List<TargetCacheCofiguration>();
            var sessionBridgeManager = SessionBridgeManager;
            sessionBridgeManager.CreateOrGetBridgeManager(NewBridge, _logger).CreateBridgeAsync(cancellationToken);
           
            return RedirectToPage("./index");
        }

        /// <summary>
        /// OnPost event for nodes checking.
        /// </summary>
        /// <param name="ip">IP of the node</param>
        /// <returns></returns>
        public JsonResult OnPostCheckNode(string ip, string bridgeName)
        {
            string result;
            try
            {
                // A null node and a dev or client install are both raised as exceptions, so the
                // shared catch below builds the response.
                var node = _nodeManager.CreateOrGet(ip);
                if (node is null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(NodeUnavailableErrorCode, ip));
                }
                if(node.IsDevOrClientInstallation(cancellationToken).Result)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(DevOrClientInstallationErrorCode, bridgeName, ip));
                }
                // The check's text becomes the response unless it contains "Success", in which
                // case the node is recorded.
                result = Handler.BridgeHandler.CheckNodeAvailabilityForNewBridge(node, _logger, bridgeName);
                var bridgeNodesIP = BridgeNodesIP;
                var maxBridgePort = MaxBridgePort;
                if (bridgeNodesIP == null)
                    bridgeNodesIP = new ArrayList();

                // With two nodes already stored, the new node is refused before anything is
                // recorded.
                if (bridgeNodesIP.Count == 2)
                {
                    return new JsonResult("Max two nodes can be added in bridge");
                }

                if (result.Contains("Success"))
                {
                    bool nodeIsNew = false;
                    // A node already in the list is not added again, but the port is still
                    // recomputed and stored.
                    if (!bridgeNodesIP.Contains(node.IP))
                    {
                        bridgeNodesIP.Add(node.IP);
                        nodeIsNew = true;
                    }
                    // Port rule: keep the stored maximum if it is at least the node's next free
                    // port; otherwise ask the node again and take the larger answer. Then add one.
                    // Example: no stored value (0) and an answer of 8710 both times gives 8710,
                    // stored as 8711.
                    var tcpPort = node.GetNextAvailableBridgePortAsync(this.cancellationToken).Result;
                    if (maxBridgePort >= tcpPort)
                        this.maxBridgePort = maxBridgePort;
                    else
                    {
                        var tlsPort = node.GetNextAvailableBridgePortAsync(this.cancellationToken).Result;
                        if (tcpPort < tlsPort)
                            tcpPort = tlsPort;
                        this.maxBridgePort = tcpPort;
                    }

                    this.maxBridgePort++;
                    HttpContext.Session.Set("MaxBridgePort", Helper.Serialize(this.maxBridgePort));
                    HttpContext.Session.Set("BridgeNodesIP", Helper.Serialize(bridgeNodesIP));
                    if (nodeIsNew)
                    {
                        string ipPlusServerName = node.IP + " (" + node.Name + ")";
                        // MaxBridgePort is re-read from session, so the returned pair carries the
                        // incremented port, keyed by "IP (Name)" as the page displays it.
                        return new JsonResult(new KeyValuePair<string, int>(ipPlusServerName, MaxBridgePort));
                    }

                    return new JsonResult("Node already added.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Bridge node {0} could not be added. {1}", ip, ex.Message);
                // Blocking .Result calls wrap failures in AggregateException, so the inner message
                // is shown instead.
                string message = ex is AggregateException ? ex.GetBaseException().Message : ex.Message;
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = ErrorMessages.GetErrorMessage(NodeUnavailableErrorCode, ip);
                }
                return new JsonResult(message);
            }
            return new JsonResult(result); 
        }

        /// <summary>
        /// OnPost event to remove IP from list
        /// </summary>
        /// <param name="ip">IP of the node</param>
        /// <returns></returns>
        public void OnPostRemoveNode(string ip)
        {
            // Accepts the display form "IP (Name)" and keeps only the text before the first space.
            if (ip.Contains('('))
            {
                string[] str = ip.Split(' ');
                ip = str[0].Trim();
            }
            var gatewayServerIP = BridgeNodesIP;
            if (gatewayServerIP != null)
            {
                for (int i = 0; i < gatewayServerIP.Count; i++)
                {
                    // Removes only the first match. The list is then stored back because the
                    // property's setter ignores writes.
                    if (gatewayServerIP[i].Equals(ip))
                    {
                        gatewayServerIP.RemoveAt(i);
                        break;
                    }
                }
                HttpContext.Session.Set("BridgeNodesIP", Helper.Serialize(gatewayServerIP));
            }
        }
        /// <summary>
        /// OnPost event to check whether the bridge port is available on the given servers
        /// </summary>
        /// <param name="serverIPs"></param>
        /// <param name="bridgePort"></param>
        /// <returns></returns>
        public JsonResult OnPostIsPortAvailable(string[] serverIPs, int bridgePort)
        {
            var token = new CancellationToken();
            // Stops at the first server that reports the port as taken and returns the warning. An
            // empty string means every server accepted the port. Server names are stripped from
            // the display form in place.
            for (int i = 0; i < serverIPs.Length; i++)
            {
                if (serverIPs[i].Contains('('))
                {
                    string[] str = serverIPs[i].Split(' ');
                    serverIPs[i] = str[0].Trim();
                }
                var node = _nodeManager.CreateOrGet(serverIPs[i]);
                if (!node.IsBridgePortAvailableAsync(bridgePort, token).Result)
                {
                    return new JsonResult("This port is already registered on another cluster.\nSpecifying a preregistered port may cause port conflict problems in future.");
                }
            }
            return new JsonResult("");
        }
    }
}
