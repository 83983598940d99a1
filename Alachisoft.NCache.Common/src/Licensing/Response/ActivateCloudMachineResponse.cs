/*
 * Carries the licensing service's reply to a cloud activation. JsonIgnore keeps the HTTP status
 * and its description out of any JSON this type is read from or written to. Every other property
 * maps to a JSON field of the same name.
 */
using System.Net;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Response
{
    /// <summary>Reply to a cloud activation or deactivation; an activation also carries the cloud activation's record.</summary>
    public class ActivateCloudMachineResponse : WebResponseBase, ILicensingResponse, IActivationResponse
    {
        /// <summary>
        /// Excluded from JSON, so a StatusCode field in a reply body can't set it.
        /// </summary>
        [JsonIgnore]
        public HttpStatusCode StatusCode { get; set; }

        [JsonIgnore]
        public string StatusDescription { get; set; }

        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string AuthCode { get; set; }
        public string ActivationId { get; set; }
        public string ActivationTTL { get; set; }
        public string MachineUID { get; set; }
        public bool HeartbeatEnabled { get; set; }
        public LicenseKind LicenseKind { get; set; }
    }
}
