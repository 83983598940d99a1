/*
 * Page model for starting or extending an evaluation license on a cache node. OnGet picks the node
 * address, using the bound IP when none is given. It then fills the trial key, edition and
 * unregistered flag from the node's license info, and derives the installation type shown on the
 * page. That order matters, because the type check reads the unregistered flag. OnPostEvaluation
 * registers an extension when an extension key is posted, and otherwise starts an evaluation with
 * the install key. It returns the node's result, or the exception message, as JSON. Nodes come
 * from the shared NodeManager, and async node calls are waited on synchronously.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Statistics;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.PremiseProvider;
using global::Alachisoft.NCache.Management.Management;
using System.Threading;

namespace Alachisoft.NCache.WebManager.Pages.Licensing
{
    public class extendevaluationModel : AbstractPageModel
    {
        public string IPAddress { get; set; }
        public string TrialKey { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }
        public string instalType { get; set; }
        /// <summary>
        /// Fetched from the node at IPAddress and null until InitializeInstallationProvider runs.
        /// </summary>
        private Common.InstallationTypeProvider _installprovider;
        /// <summary>
        /// A default token that is never cancelled, passed to every node call.
        /// </summary>
        private CancellationToken cancellationToken = default;

        /// <summary>
        /// "true" when the node reports itself as unregistered, otherwise "false".
        /// </summary>
        [BindProperty]
        public string IsMachineUnRegister { get; set; }
        /// <summary>
        /// Singleton manager; CreateOrGet returns a node handle for the given address.
        /// </summary>
        NodeManager nodeManager = NodeManager.Instance;

        public extendevaluationModel(IDependencyInverter inverter) : base(inverter)
        { }

        public void OnGet(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                IPAddress = Helper.GetBindedIPAddress();
            else
                IPAddress = ip;

            // Must run before GetRegistrationType, which reads the IsMachineUnRegister value set
            // here.
            FetchServerLicenseInfo(nodeManager.CreateOrGet(IPAddress));

            GetRegistrationType();

        }

        [HttpPost]
        public IActionResult OnPostEvaluation(string installKey, string extensionKey, string ipAddress,
            string registerAs)
        {
            try
            {
                CacheNode cacheNode = nodeManager.CreateOrGet(ipAddress);

                string result = "";
                // The extension key takes precedence: when both keys are posted, the install key
                // is ignored.
                if (!string.IsNullOrEmpty(extensionKey))
                {
                    UserInfo userInfo = Helper.GetUserInfoObject(extensionKey);
                    result = Extension(userInfo, cacheNode, registerAs);
                }
                else
                {
                    UserInfo userInfo = Helper.GetUserInfoObject(installKey);
                    result = Evaluation(userInfo, cacheNode, registerAs);
                }
                return new JsonResult(result);
            }
            catch (System.Exception ex)
            {
                // Errors go back as JSON text with the default success status, so the page script
                // receives them the same way as a normal result.
                return new JsonResult(ex.Message);
            }
        }

        public bool IsInstallCodeRequired()
        {
            try
            {
                // After OnGet the provider is already filled by GetRegistrationType; on other
                // paths it is fetched here from the node at IPAddress.
                if (_installprovider == null)
                {
                    InitializeInstallationProvider();
                }

                return _installprovider.IsClientInstallation;
            }
            catch (System.Exception)
            {
                // Any failure while fetching or reading the provider reports that no install code
                // is required.
                return false;
            }
        }

        private string Extension(UserInfo userInfo, CacheNode cacheNode, string registerAs)
        {
            string licenseduration = "standard";
            bool recurring = false;
            // An extension is registered with an empty string and 0 as the second and third
            // arguments, the extension flag set to true, and a "standard", non-recurring duration.
            return cacheNode.RegisterNodeLicense(cancellationToken, string.Empty, 0,userInfo, true, registerAs, licenseduration, recurring);
        }

        private string Evaluation(UserInfo userInfo, CacheNode cacheNode, string registerAs)
        {
            return cacheNode.EvaluateNodeLicense(cancellationToken, userInfo, registerAs);
        }

        private void FetchServerLicenseInfo(CacheNode cacheNode)
        {
            // A null node leaves all license fields unset.
            if (cacheNode == null) return;
            try
            {
                // Result blocks the request thread until the node answers; any exception is
                // swallowed below, so the fields keep their defaults.
                ServerLicenseInfo serverLicenseInfo = cacheNode.GetServerLicenseInfoAsync(cancellationToken).Result;
                TrialKey = serverLicenseInfo.TrialKey;
                Edition = serverLicenseInfo.EditionID;
                // Set to a fixed string, not taken from the node's license info.
                Version = "5.3.1";
                // Stored as the string "true" or "false" because it is a bound string property
                // that the page reads back.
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

                // An unregistered node counts as a cache server whatever its installation. After
                // that, the checks run server, client, developer in that order, so a provider
                // reporting several types gets the first match.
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
                else if (_installprovider.IsDeveloperInstallation)
                {
                    instalType = "developer";
                }
                else
                {
                    instalType = "cacheserver";
                }
            }
            catch (System.Exception)
            { 
                // Any failure, such as the node not answering, falls back to "cacheserver", the
                // same value as the final else.
                instalType = "cacheserver";
            }
        }
       
        private void InitializeInstallationProvider()
        {
            // Always fetches a new provider from the node at IPAddress, replacing any earlier one,
            // and blocks on the async call.
            _installprovider = nodeManager.CreateOrGet(IPAddress).GetInstallProvider(cancellationToken).Result;
        }
    }
}
