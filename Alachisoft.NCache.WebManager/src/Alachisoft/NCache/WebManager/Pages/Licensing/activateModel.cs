/*
 * Serves the license activation page for one cache node. OnGet picks the node address from the
 * argument, or else the machine's bound IP. It reads that node's license info to set
 * IsMachineUnRegister and then derives instalType, so these two steps must run in that order.
 * OnPostActivation registers a license on the chosen node and returns the outcome, or an exception
 * message, as JSON. The install provider fetched from the node is kept in a field and reused by
 * IsInstallCodeRequired.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.Licensing.DOM;
using System.Threading;

namespace Alachisoft.NCache.WebManager.Pages.Licensing
{
    public class activateModel : AbstractPageModel
    {
        /// <summary>
        /// Fetched from the node by InitializeInstallationProvider; GetRegistrationType always
        /// refetches it, while IsInstallCodeRequired fetches it only when it is null.
        /// </summary>
        private Common.InstallationTypeProvider _installprovider;
        /// <summary>
        /// The default token can never be cancelled, so every node call here runs until it
        /// completes or fails.
        /// </summary>
        private CancellationToken cancellationToken = default;

        public string TrialKey { get; set; }
        public string Company { get; set; }
        public string IPAdress { get; set; }
        public string instalType { get; set; }

        /// <summary>
        /// "true" when the node reports itself as unregistered, otherwise "false".
        /// </summary>
        [BindProperty]
        public string IsMachineUnRegister { get; set; }

        NodeManager nodeManager = NodeManager.Instance;

        public activateModel(IDependencyInverter inverter) : base(inverter)
        { }

        public void OnGet(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                IPAdress = Helper.GetBindedIPAddress();
            else
                IPAdress = ip;

            // Must run before GetRegistrationType, which reads the IsMachineUnRegister value set
            // here.
            FetchServerLicenseInfo(nodeManager.CreateOrGet(IPAdress));

            GetRegistrationType();
        }

        [HttpPost]
        public IActionResult OnPostActivation(string key, string environment, string clients, string ipAddress,
            string registerAs, string licenseDuration = "standard", bool recurring = false)
        {
            // An empty or whitespace address falls back to the IPAdress property.
            if (string.IsNullOrWhiteSpace(ipAddress))
                ipAddress = IPAdress;

            UserInfo userInfo = Helper.GetUserInfoObject(key);

            try
            {
                // A null node yields a JSON null. The duration is lowercased before the call, and
                // a non-numeric clients value makes int.Parse throw, which returns its message as
                // JSON.
                return new JsonResult(nodeManager.CreateOrGet(ipAddress)?.RegisterNodeLicense(cancellationToken, environment,
                                                                                       int.Parse(clients),
                                                                                       userInfo, false, registerAs,
                                                                                       licenseDuration.ToLower(),
                                                                                       recurring));

            }
            catch (System.Exception ex)
            {
                return new JsonResult(ex.Message);
            }
        }

        public bool IsInstallCodeRequired()
        {
            try
            {
                if (_installprovider == null)
                {
                    InitializeInstallationProvider();
                }
                // Any failure, including a failed provider fetch, answers false.
                return _installprovider.IsClientInstallation;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private void FetchServerLicenseInfo(CacheNode cacheNode)
        {
            // A null node, or a failed license read below, leaves IsMachineUnRegister as it was.
            if (cacheNode == null) return;
            try
            {
                ServerLicenseInfo serverLicenseInfo = cacheNode.GetServerLicenseInfoAsync(cancellationToken).Result;
                IsMachineUnRegister = (serverLicenseInfo.LicenseType == global::Alachisoft.NCache.Licensing.LicenseManager.LicenseType.UNREGISTERED_ACTIVATED) ? "true" : "false";
            }
            catch (System.Exception)
            { }
        }

        private void GetRegistrationType()
        {
            try
            {
                InitializeInstallationProvider();

                // An unregistered machine counts as a cache server before the installation type is
                // looked at. Only a client installation that is not also a server installation
                // gives remoteclient, and any failure falls back to cacheserver.
                if (IsMachineUnRegister == "true")
                {
                    instalType = "cacheserver";
                }
                else if (_installprovider.IsServerInstallation)
                {
                    instalType = "cacheserver";
                }
                else if (_installprovider.IsClientInstallation)
                {
                    instalType = "remoteclient";
                }
                else
                {
                    instalType = "cacheserver";
                }
            }
            catch (System.Exception)
            { 
                instalType = "cacheserver";
            }
        }
        private void InitializeInstallationProvider()
        {
            _installprovider = nodeManager.CreateOrGet(IPAdress).GetInstallProvider(cancellationToken).Result;
        }
    }
}
