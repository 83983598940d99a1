/*
 * Checks bridge nodes before they are used or registered. Both methods block on the node's
 * asynchronous checks and return either the text "Success" or an error message. The authorization
 * check also logs its error; the existence check returns its message without logging.
 */
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Microsoft.Extensions.Logging;

using System.Threading;

namespace QuaroTix.Handler
{
    public class BridgeHandler
    {
        #region Public Methods 

        public static string CheckServerNodeAvailability(BridgeNode node, ILogger logger, string bridgeName = null)
        {
            string retVal = string.Empty;
            CancellationToken ct = default;

            string nodeIp = node.IP;
            // Result blocks until the check finishes. A fault surfaces as an AggregateException
            // instead of a message.
            if (!node.IsNodeAuthorizedAsync(ct).Result)
            {
                // The first message argument is empty and the second is the node name.
                retVal = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[2] { "", node.Name });
            }

            if (!string.IsNullOrEmpty(retVal))
            {
                logger.LogError(retVal);
                return retVal;
            }


            return "Success";
        }

        public static string CheckNodeAvailabilityForNewBridge(BridgeNode node, ILogger logger, string bridgeName = null)
        {
            CancellationToken ct = default;
            string retVal = string.Empty;


            // With a null bridgeName the existence lookup is skipped and the method returns
            // "Success".
            if (bridgeName != null && node.IsBridgeAlreadyExistAsync(bridgeName, ct).Result)
            {
                return ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_ALREADY_REGISTERED, new string[] { node.IP });
            }

            return "Success";
        }
        #endregion

    }


}
