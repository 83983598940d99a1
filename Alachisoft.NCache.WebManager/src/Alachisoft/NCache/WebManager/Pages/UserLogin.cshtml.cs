using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management.ServiceControl;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using Alachisoft.NCache.WebManager;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using System.Threading;
using Alachisoft.NCache.WebManager.Cloud.Identity;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.WebManager.Pages
{
    public class UserLoginModel : PageModel
    {
        private readonly CancellationToken cancellationToken = default;
        private readonly NodeManager _nodeManager = NodeManager.Instance;
        private readonly ICloudAuthService _cloudAuth;
        public ILogger _logger;

        /// <summary>
        /// Route used for the cloud sign-in button. Switched to the re-login
        /// route when a login error is shown.
        /// </summary>
        public string CloudSignInUrl { get; private set; } = "~/cloud/auth/login";

        public UserLoginModel(ILogger<UserLoginModel> logger, ICloudAuthService cloudAuth)
        {
            _logger = logger;
            _cloudAuth = cloudAuth;
        }

        /// <summary>
        /// Whether cloud sign-in is enabled. When true the username/password
        /// prompt is not used.
        /// </summary>
        public bool CloudLoginEnabled { get; private set; }

        /// <summary>
        /// Display name of the cloud identity provider, shown on the
        /// sign-in button.
        /// </summary>
        public string CloudProviderName { get; private set; }

        [BindProperty]
        public string UserName { get; set; }
        [BindProperty]
        public string Password { get; set; }

        /// <summary>
        /// Shows the login page. In cloud mode a valid token goes straight to
        /// the caches page; otherwise the user is sent to the cloud sign-in,
        /// unless a login error is to be shown. In the on-premises mode an
        /// existing session skips the login page.
        /// </summary>
        /// <param name="loginError">
        /// Optional failure code from the cloud sign-in callback, shown as an
        /// error on the page.
        /// </param>
        public async Task<ActionResult> OnGetAsync(string loginError = null)
        {
            CloudLoginEnabled = await _cloudAuth.IsEnabledAsync();
            CloudProviderName = _cloudAuth.ProviderDisplayName;

            // Show the sign-in error and point the button at the re-login route.
            if (!string.IsNullOrEmpty(loginError))
            {
                ViewData["showerror"] = "true";
                ViewData["error"] = loginError;
                CloudSignInUrl = "~/cloud/auth/relogin";
            }

            // Cloud mode: a valid token skips the login page; otherwise start
            // the cloud sign-in unless an error is to be shown.
            if (CloudLoginEnabled)
            {
                if (_cloudAuth.IsTokenValid(HttpContext.Session.GetString("AzureIdToken")))
                {
                    return Redirect("~/ClusteredCaches");
                }

                if (string.IsNullOrEmpty(loginError))
                {
                    return Redirect("~/cloud/auth/login");
                }

                return null;
            }

            // Premise path: keep the existing concrete-session behavior.
            if (HttpContext.Session.TryGetValue("SecurityEnabled", out byte[] isSecured) &&
                HttpContext.Session.TryGetValue("GetSecurityModel", out byte[] securitymodel))
            {
                // Session already has both SecurityEnabled and GetSecurityModel,
                // so the user has a valid session – skip the login page.
                return RedirectToPage("/index");
            }

            // Read the node's security map when the session does not know yet
            // whether security is enabled.
            if (!HttpContext.Session.TryGetValue("SecurityEnabled", out isSecured))
            {
                try
                {
                    string bindIp = Common.Util.ServiceConfiguration.LoadBindToClusterIp().ToString();
                    CacheNode cacheNode = _nodeManager.CreateOrGet(bindIp, null);
                    SecurityConfig securityConfig = cacheNode.GetSecurityMap(cancellationToken).Result;
                    if (securityConfig.Enabled)
                    {
                        HttpContext.Session.Set("SecurityEnabled", Helper.Serialize(securityConfig.Enabled));
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning($"Could not read the node security map: {ex.Message}");
                }
            }

            // Re-read in case we just set SecurityEnabled from the map fallback.
            if (HttpContext.Session.TryGetValue("SecurityEnabled", out isSecured) &&
                HttpContext.Session.TryGetValue("GetSecurityModel", out securitymodel))
            {
                return RedirectToPage("/index");
            }

            // Stay on the login page.
            return null;
        }

        public String ExtractSearchBase(String dnString)
        {
            int commaIndex = dnString.IndexOf(',');
            if (commaIndex != -1)
            {
                return dnString.Substring(commaIndex + 1).TrimStart();
            }
            return dnString;
        }


        /// <summary>
        /// Verifies the posted credentials against the directory for the
        /// configured administrator users and groups, and stores the security
        /// model in the session on success.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            CloudLoginEnabled = await _cloudAuth.IsEnabledAsync();
            CloudProviderName = _cloudAuth.ProviderDisplayName;

            string error = "";
            try
            {
                string bindIp = Common.Util.ServiceConfiguration.LoadBindToClusterIp().ToString();
                CacheNode cacheNode = _nodeManager.CreateOrGet(bindIp, null);

                SecurityConfig securityConfig = cacheNode.GetSecurityMap(cancellationToken).Result;
                string returnPageUrl = HttpContext.Request.Path;

                if (securityConfig.Administrator.Users != null && securityConfig.Administrator.Users.Length > 0)
                {
                    foreach (var user in securityConfig.Administrator.Users)
                    {
                        if (user.Id == this.UserName)
                        {

                            Common.Util.UserInfo userInfo = new Common.Util.UserInfo
                            {
                                UserId = this.UserName,
                                Password = this.Password,
                                UserDn = user.DN,
                            };

                            SecurityHelper helper = new SecurityHelper(securityConfig.DomainController.DomainControllerName,
                                securityConfig.DomainController.Port.ToString(),
                                securityConfig.SecondaryDomainController.DomainControllerName,
                                securityConfig.SecondaryDomainController.Port.ToString(),
                                userInfo, user.DN, true, _logger);

                            helper.VerifyUsers(out error);
                            if (String.IsNullOrEmpty(error))
                            {
                                string search_base = global::QuaroTix.DataSource.Models.DataContext.GetManagerSettings("SearchBase");
                                SecurityModel model = new SecurityModel();
                                model.UserName = this.UserName;
                                model.Password = this.Password;
                                model.Port = securityConfig.DomainController.Port.ToString();
                                model.SecondaryDomainController = securityConfig.SecondaryDomainController.DomainControllerName;
                                model.SecondaryPort = securityConfig.SecondaryDomainController.Port.ToString();
                                model.SearchBase = ExtractSearchBase(user.DN);
                                model.DistinguishedName = user.DN;
                                model.SearchBase = !String.IsNullOrEmpty(search_base) ? search_base : ExtractSearchBase(user.DN);
                                model.DomainController = securityConfig.DomainController.DomainControllerName;

                                this.HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(model));
                                this.HttpContext.Session.Set("SecurityEnabled", Helper.Serialize(securityConfig.Enabled));
                                return RedirectToPage(returnPageUrl);
                            }
                            else if (error.Contains("AuthenticationFailed"))
                            {
                                ViewData["showerror"] = "true";
                                ViewData["error"] = $"Invalid username or password. Please check your credentials.";
                                return Page();
                            }
                        }
                    }
                }
                if (securityConfig.Administrator.Groups != null && securityConfig.Administrator.Groups.Length > 0)
                {
                    Common.Util.UserInfo userInfo = new Common.Util.UserInfo
                    {
                        UserId = this.UserName,
                        Password = this.Password,
                        UserDn = "",
                    };

                    SecurityHelper helper = new SecurityHelper(securityConfig.DomainController.DomainControllerName,
                        securityConfig.DomainController.Port.ToString(),
                        securityConfig.SecondaryDomainController.DomainControllerName,
                        securityConfig.SecondaryDomainController.Port.ToString(),
                        userInfo, "", true, _logger);

                    Alachisoft.NCache.Common.Group group = helper.VerifyUserInGroup(securityConfig.Administrator.Groups, out error);
                    if (String.IsNullOrEmpty(error))
                    {
                        string search_base = global::QuaroTix.DataSource.Models.DataContext.GetManagerSettings("SearchBase");
                        SecurityModel model = new SecurityModel
                        {
                            UserName = this.UserName,
                            Password = this.Password,
                            Port = securityConfig.DomainController.Port.ToString(),
                            SecondaryDomainController = securityConfig.SecondaryDomainController.DomainControllerName,
                            SecondaryPort = securityConfig.SecondaryDomainController.Port.ToString(),
                            SearchBase = ExtractSearchBase(group.DN),
                            DomainController = securityConfig.DomainController.DomainControllerName,
                            DistinguishedName = group.DN,
                        };
                        model.SearchBase = !String.IsNullOrEmpty(search_base) ? search_base : ExtractSearchBase(group.DN);

                        this.HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(model));
                        this.HttpContext.Session.Set("SecurityEnabled", Helper.Serialize(securityConfig.Enabled));
                        return RedirectToPage(returnPageUrl);
                    }
                    else if (error.Contains("AuthenticationFailed"))
                    {
                        ViewData["showerror"] = "true";
                        ViewData["error"] = $"Invalid username or password. Please check your credentials.";
                        return Page();
                    }
                    else
                    {
                        ViewData["showerror"] = "true";
                        ViewData["error"] = $"Access denied. You are not authorized to access NCache Management Center on this server.";
                        return Page();
                    }
                }
                else
                {
                    ViewData["showerror"] = "true";
                    ViewData["error"] = $"Access denied. You are not authorized to access NCache Management Center on this server.";
                    return Page();
                }
            }
            catch (Exception)
            {
                ViewData["showerror"] = "true";
                ViewData["error"] = $"Invalid username or password. Please check your credentials.";
                if (_logger != null)
                    _logger.LogInformation("Invalid username or password. Please check your credentials.");

            }

            return Page();
        }


        /// <summary>
        /// Clears the local session and, when a cloud id token was present,
        /// returns the cloud sign-out URL for the page's script to navigate to.
        /// </summary>
        public async Task<JsonResult> OnPostLogoutAsync()
        {
            // Remember the id token before the session is cleared; it is
            // passed to the sign-out endpoint.
            var idToken = HttpContext.Session.GetString("AzureIdToken");

            HttpContext.Session.Remove("SecurityEnabled");
            HttpContext.Session.Remove("GetSecurityModel");
            HttpContext.Session.Remove("AzureAccessToken");
            HttpContext.Session.Remove("AzureIdToken");
            HttpContext.Session.Remove("AzureRefreshToken");

            if (!string.IsNullOrEmpty(idToken))
            {
                var settings = await _cloudAuth.GetAuthSettingsAsync();
                if (settings != null)
                {
                    string publicBase = PublicOrigin.Resolve(settings.RedirectUri, $"{Request.PathBase}/")
                                        ?? $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";

                    string logoutUrl = _cloudAuth.BuildLogoutUrl(settings, idToken, publicBase);
                    return new JsonResult(new { logoutUrl = logoutUrl });
                }
            }

            return new JsonResult(new { });
        }

        /// <summary>
        /// Returns the signed-in user's name and icon letter when a session
        /// exists.
        /// </summary>
        public JsonResult OnGetLoginUserCredentials()
        {
            if (HttpContext.Session.TryGetValue("SecurityEnabled", out byte[] isSecured) &&
                HttpContext.Session.TryGetValue("GetSecurityModel", out byte[] securitymodel))
            {

                SecurityModel model = (SecurityModel)Helper.DeSerialize(securitymodel);
                string UserName = model.UserName.ToUpper();
                string User_IconTxt = model.UserName.ToUpper().Substring(0, 1);

                return new JsonResult(new { present = "true", UserName, User_IconTxt });
            }
            return new JsonResult("false");
        }
    }
}
