/*
 * Razor page model for activating a node license. OnGet picks the requested IP, or the bound local
 * address when none is given, and prefills name, email and company from that node's license info.
 * OnPostActivation builds user info from the form and registers the license on the node for the
 * given environment and client count. It returns the result, or the error message, as JSON.
 */
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Threading;

namespace Alachisoft.NCache.WebManager.Pages.Licensing
{
    public class activateModel : PageModel
    {
        NodeManager nodeManager = NodeManager.Instance;
        /// <summary>
        /// A new CancellationToken is equivalent to CancellationToken.None, so calls given it are
        /// never cancelled.
        /// </summary>
        private CancellationToken cancellationToken = new CancellationToken();

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string TrialKey { get; set; }
        public string Company { get; set; }
        public string IPAdress { get; set; }

        public void OnGet(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                IPAdress = Helper.GetBindedIPAddress();
            else
                IPAdress = ip;

            FetchServerLicenseInfo(nodeManager.CreateOrGet(IPAdress));
        }

        [HttpPost]
        public IActionResult OnPostActivation(string key, string firstName, string lastName, string email, string company, string address,
            string city, string state, string country, string phone, string zipCode, string environment, string clients, string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                ipAddress = IPAdress;
            var userInfo = Helper.GetUserInfoObject(key, firstName, lastName, email, company, address, city, state, country, phone, zipCode);
            try
            {
                var node = nodeManager.CreateOrGet(ipAddress);
                // int.Parse throws on a non-numeric or empty clients value, which the catch turns
                // into a JSON error message. When no node is returned, res is null and JSON null
                // is sent.
                var res = node?.RegisterNodeLicense(cancellationToken, environment, int.Parse(clients), userInfo);
                return new JsonResult(res);
            }
            catch (Exception ex)
            {
                return new JsonResult(ex.Message);
            }
        }
        void FetchServerLicenseInfo(CacheNode cacheNode)
        {
            if (cacheNode == null)
                return;
            try
            {
                // Blocks on the async call. Any failure, including one wrapped by .Result, is
                // swallowed and leaves the fields empty.
                var serverLicenseInfo = cacheNode.GetServerLicenseInfoAsync(cancellationToken, false).Result;

                FirstName = serverLicenseInfo.FirstName;

                LastName = serverLicenseInfo.LastName;

                Email = serverLicenseInfo.Email;

                Company = serverLicenseInfo.CompanyName;
            }
            catch (Exception)
            {// no handling required here, it will be shown in ongoing requests when we call license info.
            }
        }
    }
}
