/*
 * Razor page model for evaluating a node license or extending its evaluation. OnGet chooses the
 * given IP, or the bound local address when none is given, and prefills fields from the node's
 * license info. OnPostEvaluation takes the extension path when an extension key is given and the
 * evaluation path otherwise. Each path uses user info built from the key, name, email and company,
 * and returns the result string, or the error message, as JSON.
 */
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Threading;

namespace Alachisoft.NCache.WebManager.Pages.Licensing
{
    public class extendevaluationModel : PageModel
    {
        NodeManager nodeManager = NodeManager.Instance;
        /// <summary>
        /// Same as CancellationToken.None, so calls given it are never cancelled.
        /// </summary>
        private CancellationToken cancellationToken = new CancellationToken();
        public string IPAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string TrialKey { get; set; }
        public string Company { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }

        public void OnGet(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                IPAddress = Helper.GetBindedIPAddress();
            else
                IPAddress = ip;

            FetchServerLicenseInfo(nodeManager.CreateOrGet(IPAddress));
        }

        [HttpPost]
        public IActionResult OnPostEvaluation(string installKey, string extensionKey, string firstName,string lastName,string email,string company,string ipAddress)
        {
            try
            {
                // If CreateOrGet returns null, the Extension or Evaluation call throws
                // NullReferenceException and the catch returns its message as JSON.
                var node = nodeManager.CreateOrGet(ipAddress);
                string res = "";
                // An extension key, when present, takes precedence over installKey. The address
                // fields are passed as empty strings in both branches.
                if(!string.IsNullOrEmpty(extensionKey))
                {
                    var userInfo = Helper.GetUserInfoObject(extensionKey, firstName, lastName, email, company, "", "", "", "", "", "");
                    res = Extension(userInfo, node);
                }
                else
                {
                    var userInfo = Helper.GetUserInfoObject(installKey, firstName, lastName, email, company, "", "", "", "", "", "");
                    res = Evaluation(userInfo, node);
                }

                return new JsonResult(res);
            }
            catch (Exception ex)
            {
                return new JsonResult(ex.Message);
            }
        }

        string Extension(Alachisoft.NCache.Licensing.DOM.UserInfo userInfo,CacheNode cacheNode)
        {
            // Registers with isExtension set, an empty environment and a client count of zero.
            return cacheNode.RegisterNodeLicense(cancellationToken, string.Empty,0, userInfo,isExtension:true);
        }
        string Evaluation(Alachisoft.NCache.Licensing.DOM.UserInfo userInfo, CacheNode cacheNode)
        {
            return cacheNode.EvaluateNodeLicense(cancellationToken, userInfo);
        }
        void FetchServerLicenseInfo(CacheNode cacheNode)
        {
            if (cacheNode == null)
                return;
            try
            {
                // Blocks on the async call. Any exception is swallowed, leaving every field unset,
                // including Version.
                var serverLicenseInfo = cacheNode.GetServerLicenseInfoAsync(cancellationToken, false).Result;

                FirstName = serverLicenseInfo.FirstName;

                LastName = serverLicenseInfo.LastName;

                Email = serverLicenseInfo.Email;

                Company = serverLicenseInfo.CompanyName;

                TrialKey = serverLicenseInfo.TrialKey;

                Edition = serverLicenseInfo.EditionID;

                // Version is a fixed string rather than a value read from the license info.
                Version = "5.3.1";
            }
            catch (Exception)
            {// no handling required here, it will be shown in ongoing requests when we call license info.
            }
        }
    }
}
