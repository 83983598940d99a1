using System;
using System.Net.Http;
using System.Text;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>
    /// Client of the cloud licensing service (JSON over HTTP under /acs/ of the cloud host) and of the
    /// cloud instance metadata services. Metadata requests keep their path but go to the host that
    /// <see cref="AppUtil.GetCloudMetadataHost"/> names; with none set they are not made.
    /// </summary>
    public class RemoteCloudWebService
    {
        private readonly string _host;

        public RemoteCloudWebService() : this(AppUtil.GetCloudHost())
        {
        }

        public RemoteCloudWebService(string host)
        {
            _host = (host ?? string.Empty).TrimEnd('/');
        }

        public IActivationResponse SendActivateCloudMachineRequest(ActivateCloudMachineRequest request)
        {
            return Post<ActivateCloudMachineResponse>(_host + "/acs/activate", request);
        }

        public ILicensingResponse SendDeactivateCloudMachineRequest(DeactivateCloudMachineRequest request)
        {
            return Post<ActivateCloudMachineResponse>(_host + "/acs/deactivate", request);
        }

        public EvaluationResponse SendEvaluateCloudMachineRequest(EvaluateCloudMachineRequest request, string host)
        {
            return Post<EvaluationResponse>((host ?? string.Empty).TrimEnd('/') + "/acs/evaluate", request);
        }

        /// <summary>Asks the Azure instance metadata service about this VM; throws when it cannot be asked or does not answer.</summary>
        public AzureMetaDataServiceRequest AzureMetaServiceRequest(string url, int timeoutMilliseconds)
        {
            return GetMetadata<AzureMetaDataServiceRequest>(url, timeoutMilliseconds, true);
        }

        /// <summary>Reads the AWS instance identity document; throws when it cannot be asked or does not answer.</summary>
        public DynamicInstanceIdentityDocument GetAwsMetaServiceInstanceIdentityRequest(string url, int timeoutMilliseconds)
        {
            return GetMetadata<DynamicInstanceIdentityDocument>(url, timeoutMilliseconds, false);
        }

        /// <summary>Posts the request as JSON; the reply's body is read as JSON whatever its status.</summary>
        private static T Post<T>(string url, WebRequestBase request) where T : new()
        {
            using (var client = new HttpClient())
            using (var content = new StringContent(request.Serialize(), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage reply = client.PostAsync(url, content).GetAwaiter().GetResult())
            {
                string body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                T response = string.IsNullOrWhiteSpace(body) ? new T() : JsonConvert.DeserializeObject<T>(body);
                if (response is ILicensingResponse licensing)
                {
                    licensing.StatusCode = reply.StatusCode;
                    licensing.StatusDescription = reply.ReasonPhrase;
                }
                return response;
            }
        }

        private static T GetMetadata<T>(string url, int timeoutMilliseconds, bool azureHeader)
        {
            string host = AppUtil.GetCloudMetadataHost();
            if (string.IsNullOrEmpty(host))
                throw new InvalidOperationException("No cloud metadata host is set (NCACHE_CLOUD_METADATA_HOST).");

            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) })
            using (var message = new HttpRequestMessage(HttpMethod.Get, host + new Uri(url).PathAndQuery))
            {
                if (azureHeader)
                    message.Headers.Add("Metadata", "true");
                using (HttpResponseMessage reply = client.SendAsync(message).GetAwaiter().GetResult())
                {
                    reply.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<T>(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
    }
}
