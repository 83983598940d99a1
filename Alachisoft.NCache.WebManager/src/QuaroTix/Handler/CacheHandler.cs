/*
 * Validates cache nodes before caches are created or clients are added. Each check blocks on the
 * node's asynchronous calls through Result. A node that fails authorization raises
 * SecurityException instead of returning a message. Otherwise a method returns "Success", an error
 * message, or a success flag paired with text. CheckNodeAvailabilityForNewCache runs the server
 * check first and asks whether the cache already exists only when that check returns "Success".
 */
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Runtime.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace QuaroTix.Handler
{
    public class CacheHandler
    {
        #region Public Methods 

        public static string CheckServerNodeAvailability(CacheNode node, ILogger logger, SecurityModel securityModel, string cacheName = null)
        {
            CancellationToken ct = default;
            string retVal = string.Empty;

            // A true result means the node accepted the security model; false leads to the throw
            // below.
            bool itIsNotAuthorizedMsg = node.IsNodeAuthorizedAsync(securityModel, ct).Result;
            if (!itIsNotAuthorizedMsg)
            {
                throw new SecurityException();
            }
            Alachisoft.NCache.Management.Management.ServerLicenseInfo serverLicenseInfo = node.GetServerLicenseInfoAsync(ct, false).Result;
            // An evaluation license returns "Success" straight away, so the edition check below
            // never runs for it.
            if (serverLicenseInfo.LicenseType == Alachisoft.NCache.Licensing.LicenseManager.LicenseType.InEvaluation)
            {
                return "Success"; // No license 30 days trial
            }

            // The edition id is searched for either marker, at any position. A match produces
            // error 10013 with the node's IP and name.
            if (serverLicenseInfo._editionID.IndexOf("NC-CNT", 0) >= 0 || serverLicenseInfo._editionID.IndexOf("NC-PCNT", 0) >= 0)
            {
                retVal = ErrorMessages.GetErrorMessage(10013, new string[1] { node.GetNodeIpAndName() });
            }

            if (!string.IsNullOrEmpty(retVal))
            {
                logger.LogError(retVal);
                return retVal;
            }

            return "Success";
        }

        public static string CheckNodeAvailabilityForNewCache(CacheNode node, ILogger logger, SecurityModel securityModel, string cacheName = null)
        {
            CancellationToken ct = default;
            string retVal = string.Empty;
            // A SecurityException thrown by the server check propagates out of this method.
            if (CheckServerNodeAvailability(node, logger, securityModel, cacheName) == "Success")
            {
                // A null cacheName skips the existence lookup.
                if (cacheName != null && node.IsCacheAlreadyExistAsync(cacheName, ct).Result)
                {
                    return ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_ALREADY_REGISTERED, new string[1] { node.GetNodeIpAndName() });
                }
            }
            return "Success";
        }

        /// <summary>
        /// Callers read Key as pass or fail and Value as the message. An unauthorized node throws
        /// instead of returning false.
        /// </summary>
        internal static KeyValuePair<bool, string> CheckClientNodeAvailability(CacheNode node, string cacheName, ILogger logger, SecurityModel securityModel)
        {
            CancellationToken ct = default;
            var retVal = string.Empty;
            bool itIsNotAuthorizedMsg = node.IsNodeAuthorizedAsync(securityModel, ct).Result;
            if (!itIsNotAuthorizedMsg)
            {
                throw new SecurityException();
            }

            if (!string.IsNullOrEmpty(retVal))
            {
                logger.LogError(retVal);
                return new KeyValuePair<bool, string>(false, retVal);
            }

            return new KeyValuePair<bool, string>(true, "Success");
        }

        #endregion


    }
}
