/*
 * Handles a form that creates a cache. GET supplies an empty request. POST normalizes the name,
 * checks it with CheckValidations, creates the cache with AddOrUpdateCache, and redirects to the
 * local caches index on success. Every failure path (failed validation, a failed creation result,
 * leftover messages or an exception) returns the same page with error messages and a fresh empty
 * request, so the form comes back cleared.
 */
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.SocketServer.ClusterImpl;
using Alachisoft.NCache.Web;
using Alachisoft.NCache.Web.Caching;
using Alachisoft.NCache.Web.Command;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using ncmdashboard.Web;
using NCacheDotNetCore.Managers;
using QuaroTix.ExceptionHandling;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace QuaroTix.Pages.LocalCaches
{
    public class NewModel : BaseRolePage
    {
        public NewModel(ILogger<BaseRolePage> logger) : base(logger)
        {
        }

        /// <summary>
        /// Form fields bind into this property on POST only, because BindProperty does not bind on
        /// GET unless SupportsGet is set.
        /// </summary>
        [BindProperty]
        public AddCacheRequest AddCacheRequest { get; set; }
        public List<ErrorMessages> ErrorMessages { get; set; } = new List<ErrorMessages>();

        public void OnGet()
        {
            AddCacheRequest = new AddCacheRequest();
        }

        public async Task<IActionResult> OnPost()
        {
            try
            {
                // Throws if CacheName is null; the catch below turns that into a page error. Both
                // validation and creation use the trimmed, lowercased name.
                var cacheName = AddCacheRequest.CacheName.Trim().ToLower();

                (bool isValid, List<ErrorMessages> addCacheErrors) = CheckValidations(cacheName);

                if (!isValid)
                {
                    ErrorMessages = addCacheErrors;
                    AddCacheRequest = new AddCacheRequest();
                    return Page();
                }

                // Clearing here means the count check after creation sees only messages added
                // while AddOrUpdateCache ran.
                ErrorMessages.Clear();

                // The stored name is the normalized form, so "  MyCache " is saved as "mycache".
                AddCacheRequest.CacheName = cacheName;
                var addCacheResult = AddOrUpdateCache(AddCacheRequest, false);

                if (!addCacheResult.Success)
                {
                    ErrorMessages = addCacheResult.ErrorMessages;
                    AddCacheRequest = new AddCacheRequest();
                    return Page();
                }
                else if (ErrorMessages.Count > 0)
                {
                    AddCacheRequest = new AddCacheRequest();
                    return Page();
                }

                ResetModel();

                return Redirect(Locations.LocalCachesIndexPage);
            }
            catch (Exception ex)
            {
                // The logged name may be the raw form value, because the exception can occur
                // before the normalized name is written back.
                _logger.LogError(ex, $"Failed to create cache: {AddCacheRequest.CacheName}. StorageType: {AddCacheRequest.StorageType}");

                AddCacheRequest = new AddCacheRequest();

                // The message is added after the reset, which clears only the request, so the
                // error still shows on the returned page.
                ErrorMessages.Add(new ErrorMessages()
                {
                    ErrorMessage = CoreErrorHandler.GetUIFriendlyExceptionMessage(ex)
                });

                return Page();
            }
        }

        protected void ResetModel()
        {
            AddCacheRequest = new AddCacheRequest();
        }
    }
}
