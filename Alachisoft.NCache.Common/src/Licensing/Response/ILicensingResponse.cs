using System.Net;

namespace Alachisoft.NCache.Common.Licensing.Response
{
    /// <summary>A licensing service reply: its HTTP status and, when it refused, the error it gave.</summary>
    public interface ILicensingResponse
    {
        HttpStatusCode StatusCode { get; set; }
        string StatusDescription { get; set; }
        string Error { get; set; }
        string ErrorCode { get; set; }
        string Message { get; set; }
    }
}
