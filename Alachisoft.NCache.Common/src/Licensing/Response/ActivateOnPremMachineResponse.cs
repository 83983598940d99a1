/*
 * Reply to an on-premises activation. Unlike the cloud reply, no property here is marked
 * JsonIgnore, so StatusCode and StatusDescription take part in JSON like the rest.
 */
using System.Net;

namespace Alachisoft.NCache.Common.Licensing.Response
{
    /// <summary>Reply to an on-premises activation or deactivation.</summary>
    public class ActivateOnPremMachineResponse : WebResponseBase, ILicensingResponse, IActivationResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string AuthCode { get; set; }
    }
}
