/*
 * Sends on-premises license activation and deactivation requests as URL-encoded form posts and
 * turns the reply into an ActivateOnPremMachineResponse. Activate and DeActivate build the form
 * fields. ExecuteRequestAsync picks the URL, posts and waits for the reply. PopulateResponseAsync
 * reads the status and body, using ExtaractFromXML to pull the text between a tag and its closing
 * tag by plain string search.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Licensing.RegistryUtil;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Alachisoft.NCache.Activate
{
   

    public class PremiseLicensingServer :  ILicenseServer
    {
        public ActivateOnPremMachineResponse Activate(ActivateOnPremMachineRequest request)
        {
            // Form fields are AuthCode, carrying the request's ActivationText, and ProductType,
            // carrying its Edition.
            Dictionary<string, string> data = new Dictionary<string, string>()
            {
                {"AuthCode" , request.ActivationText },
                {"ProductType" , request.Edition }
            };

            return ExecuteRequestAsync(data);
        }

        public ActivateOnPremMachineResponse DeActivate(ActivateOnPremMachineRequest request)
        {
            // Same fields as Activate plus Action=DisActivate, which is what tells the two
            // requests apart on the same endpoint.
            Dictionary<string, string> data = new Dictionary<string, string>()
            {
                {"AuthCode" , request.ActivationText },
                {"ProductType" , request.Edition },
                {"Action","DisActivate"}
            };
                 
            return ExecuteRequestAsync(data);

        }

        #region Authentication methods
        /// <summary>
        /// Although named async, it waits synchronously on PostAsync through Result. Any exception
        /// from building the content, reading the URL or sending is caught, and its message is
        /// stored in Error of an otherwise empty response.
        /// </summary>
        public ActivateOnPremMachineResponse ExecuteRequestAsync(IDictionary<string, string> requestData)
        {
            FormUrlEncodedContent content = default(FormUrlEncodedContent);
            string cloudUrl = default(string);
            bool UrlIsNull = default(bool);
            ActivateOnPremMachineResponse result = new ActivateOnPremMachineResponse();
            try
            {
                var myClient = new HttpClient();


                content = new FormUrlEncodedContent(requestData);
                // The endpoint is read from the stored license user info on every call.
                cloudUrl = RegUtil.LicenseProperties.UserInfo.CloudUrl;
                UrlIsNull = string.IsNullOrEmpty(cloudUrl);

                // if Url is null user HardCoded URL else Cloud URl
                if (UrlIsNull)
                    cloudUrl = AppUtil.GetHost() + "/license";

                var serverResponse = myClient.PostAsync(cloudUrl, content).Result;

                result = PopulateResponseAsync(serverResponse);
            }
            catch (Exception e)
            {
                result.Error = e.Message;
            }

            return result;
        }

        private ActivateOnPremMachineResponse PopulateResponseAsync(HttpResponseMessage serverResponse)
        {
            ActivateOnPremMachineResponse license = new ActivateOnPremMachineResponse();

            // Status code and reason phrase are copied for every reply, but the body is read only
            // on a 2xx status, so a failed reply carries nothing else.
            license.StatusCode = serverResponse.StatusCode;
            license.StatusDescription = serverResponse.ReasonPhrase;

            if (serverResponse.IsSuccessStatusCode)
            {
                string resultString = serverResponse.Content.ReadAsStringAsync().Result;

                StringBuilder message = new StringBuilder("");
                ExtaractFromXML("<AuthCode>", resultString, message);
                string messageText = message.ToString();

                // A body containing AuthCode anywhere is treated as an error reply, with the
                // ErrorCode element text going to ErrorCode. Otherwise the Details element text
                // becomes AuthCode.
                if (resultString.Contains("AuthCode"))
                {
                    license.Error = messageText;
                    StringBuilder errorCode = new StringBuilder("");
                    ExtaractFromXML("<ErrorCode>", resultString, errorCode);

                    license.ErrorCode = errorCode.ToString();
                }
                else
                {
                    license.Message = messageText;
                    StringBuilder authCode = new StringBuilder("");
                    ExtaractFromXML("<Details>", resultString, authCode);
                    license.AuthCode = authCode.ToString();
                }
            }

            return license;
        }

        private static bool ExtaractFromXML(string szTag, string szSource, System.Text.StringBuilder szDestination)
        {
            // returns false if either the tag or the data is missing
            if (szSource == null || szDestination == null)
            {
                return false;
            }

            string szClosingTag = szTag;
            int nStartPos = 0;
            int nEndPos = 0;

            // Inserting a slash after the first character turns <AuthCode> into </AuthCode>.
            szClosingTag = szClosingTag.Insert(1, @"/");

            // Only the first occurrence is used. For <AuthCode>ABC</AuthCode>, start is 0+10=10,
            // end is 13, and ABC is appended.
            nStartPos = szSource.IndexOf(szTag) + szTag.Length;

            if (nStartPos == -1)
            {
                return false;
            }

            nEndPos = szSource.IndexOf(szClosingTag);

            // A missing closing tag returns false and leaves the destination untouched, so callers
            // then read an empty string.
            if (nEndPos == -1)
            {
                return false;
            }

            szDestination.Clear();
            szDestination.Append(szSource.Substring(nStartPos, nEndPos - nStartPos));

            return true;
        }
        #endregion
    }
}
