/*
 * Drives license key activation and deactivation for a machine, either online through a licensing
 * controller that may hand off to a cloud licensing web service, or offline through URLs and
 * pasted authentication codes. Online activation encodes ActData into activation text and sends it
 * to the controller. When that first response carries HTTP 302 Found, it sends a second request
 * with virtual machine details to the cloud service. Online activation and ManualActivateStep2
 * both end in ValidateAndSaveActivationResponse, which verifies the auth code, saves it,
 * initializes the stub and marks the product activated. ManualActivateStep1 assigns the activation
 * id, saves actData and returns an offline URL, while ManualActivateStep2 validates the code
 * entered afterwards. Both deactivation paths clear local activation through Common.Deactivate and
 * set the Deactivated status.
 */
using System;
using System.Globalization;
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Logging;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing.Crypto;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.NActivateCommon;
using Alachisoft.NCache.StubDll;

namespace Alachisoft.NCache.Activate
{
    using Common = Alachisoft.NCache.NActivateCommon.Common;

    /// <summary>
    /// Instances hold only the logger and endpoint prefixes, so all other state lives in ActData,
    /// the registry helpers and static MachineInfo, and one instance can serve repeated calls.
    /// </summary>
    public class Activation
    {
        /// <summary>
        /// member variables
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Offline URL prefixes are built once per instance from AppUtil hosts, and the Base64
        /// request payload is appended straight after the trailing slash.
        /// </summary>
        private readonly String OFFLINEACTIVATIONAPI = AppUtil.GetHost() + "/server/offline/activate/api/";
        private readonly String OFFLINEDEACTIVATIONAPI = AppUtil.GetHost() + "/server/offline/deactivate/api/";
        private readonly String CLOUDOFFLINEACTIVATIONAPI = AppUtil.GetCloudHost() + "/acs/offline/activate/api/";
        private readonly String CLOUDOFFLINEDEACTIVATIONAPI = AppUtil.GetCloudHost() + "/acs/offline/deactivate/api/";

        /// <summary>
        /// Activation Class Constructor
        /// </summary>
        /// <param name="logger"></param>
        public Activation(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Calls the premises licensing controller in-process rather than over HTTP. Callers
        /// inspect the returned StatusCode and treat 302 Found as the signal to repeat the request
        /// against the cloud service.
        /// </summary>
        private ActivateOnPremMachineResponse SendActivateMachineRequestDirect(ActivateOnPremMachineRequest activationRequest)
        {
            PremiseLicensingController licserver = new PremiseLicensingController();
            ActivateOnPremMachineResponse activateMachineResponse = licserver.ActivateMachine(activationRequest);

            return activateMachineResponse;
        }

        #region IActivation

        /// <summary>
        /// Activate function that calls Licensing Server
        /// </summary>
        /// <param name="actData">Activation Data for License Server</param>
        /// <param name="errorCode">Errocode if activation failed</param>
        /// <returns>Activation Status</returns>
        public bool Activate(ActData actData, out string errorCode)
        {
            /// Initialize member data
            errorCode = string.Empty;

            string message = string.Empty;
            IActivationResponse activateMachineResponse = null;


            // MachineInfo.Error is a static flag. When it is set, activation returns false at
            // once, with nothing logged and errorCode left empty.
            if (!MachineInfo.Error)
            {
                /// Log activation data
                _logger.LogInformation("Attempting key activation...." + Environment.NewLine);

                // ActivationId is assigned before ToLinearText because the id becomes part of the
                // encoded activation text. Reactivation and auto-renewal reuse the id stored in
                // the registry, while a first activation gets a new GUID.
                try
                {
                    /// Update ActivationId in actData
                    if (actData.LicenseProperties.Product.Reactivation || actData.LicenseProperties.Product.AutoRenewal)
                        actData.LicenseProperties.Product.ActivationId =
                            Common.GetActivationIdFromRegistry();
                    /// Actually it was already added during generate and saved in file system,
                    /// but because of registery issue server program, It is added again here
                    else
                        actData.LicenseProperties.Product.ActivationId = Guid.NewGuid().ToString();

                    /// Create activation code
                    string activateCode = NCCryptoCode.Encode(actData.ToLinearText());

                    /// Prepare request
                    ActivateOnPremMachineRequest activationRequest = new ActivateOnPremMachineRequest
                    {
                        Action = ActivationAction.Activate,
                        ActivationText = activateCode,
                        Edition = actData.LicenseProperties.Product.Edition
                    };

                    /// Send activation request
                    activateMachineResponse = SendActivateMachineRequestDirect(activationRequest);

                    /// Validate the response
                    bool isFound = ((ILicensingResponse)activateMachineResponse).StatusCode == System.Net.HttpStatusCode.Found;

                    // A 302 Found switches to the cloud path: VM info is fetched, the install type
                    // is stored, and the cloud response replaces the first one, so every later
                    // check reads the cloud result.
                    if (isFound)
                    {
                        RemoteCloudWebService webService = new RemoteCloudWebService();
                        CloudService _cloudService = new CloudService();
                        // The returned VM info goes on without a null check and is stored as the
                        // request's VirtualMachine.
                        var vmInfo = _cloudService.FetchCloudVirtualMachineInfo(_logger);

                        _logger.LogInformation("Step1: Successfully fetched machine info from cloud.");
                        Common.StoreInstallTypeForSaaSInstallation();
                        /// Prepare request
                        activateMachineResponse = CreateAndSendCloudActivationRequest(actData, vmInfo, activateCode, webService);
                    }
                        
                    message = string.Empty;

                    System.Net.HttpStatusCode result = ((ILicensingResponse)activateMachineResponse).StatusCode;

                    // Statuses 400 through 505 inclusive count as failure and stop here, before
                    // any validation. For example, 404 yields a message with code 404 and the
                    // status description, while 200 goes on to validation.
                    if ((int)result >= 400 && (int)result <= 505)
                    {
                        message += "Key Activation Failed. Error Code: ";
                        message += ((int)result).ToString();
                        message += Environment.NewLine;
                        message = message + " Status code:" + ((ILicensingResponse)activateMachineResponse).StatusDescription;
                        message += Environment.NewLine;
                        // Failures are logged only when the run is not an auto-renewal, so an
                        // auto-renewal failure returns false with nothing logged and errorCode
                        // empty.
                        bool isRenewed = !actData.LicenseProperties.Product.AutoRenewal ? true : false;
                        if (isRenewed)
                            _logger.LogError(message);
                        return false;
                    }
                    else
                    {
                        message += "Key Activation Failed.";
                    }
                    // Any status outside that range is logged at information level, again skipped
                    // for auto-renewal. Success is then decided by the response content rather
                    // than by the status.
                    message += ((int)result).ToString();
                    message += Environment.NewLine;
                    message = message + " Status code:" + ((ILicensingResponse)activateMachineResponse).StatusDescription;
                    message += Environment.NewLine;
                    if (!actData.LicenseProperties.Product.AutoRenewal)
                        _logger.LogInformation(message);

                    /// Validate and save activation response
                    return ValidateAndSaveActivationResponse(activateMachineResponse, actData, out errorCode);
                }
                catch (IOException)
                {
                    // An IOException from any step in the try is reported with the error-table
                    // text for that code instead of the exception message.
                    message += ErrorMessages.GetErrorMessage(15003);
                    /// Log activation data
                    _logger.LogError(message);
                    return false;
                }
                catch (Exception e)
                {
                    // Any other exception is logged with its message and yields false. errorCode
                    // stays empty, because only ValidateAndSaveActivationResponse sets it.
                    message = string.Empty;
                    message = "Key Activation Failed." + Environment.NewLine;
                    message = message + e.Message;

                    /// Log activation data
                    _logger.LogError(message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the cloud request from license properties, static MachineInfo counts and memory,
        /// and the fetched VM info. It reuses the activation text already encoded by the caller.
        /// </summary>
        private static IActivationResponse CreateAndSendCloudActivationRequest(ActData actData, VirtualMachineInfo vmInfo, string activationText, RemoteCloudWebService webService)
        {
            IActivationResponse activateMachineResponse;

            ActivateCloudMachineRequest activationRequest = new ActivateCloudMachineRequest
            {
                ActivationText = activationText,
                Edition = actData.LicenseProperties.Product.Edition,
                ActivationKey = actData.LicenseProperties.UserInfo.LicenseKey,
                EnvironmentName = actData.LicenseProperties.DeploymentInfo.Name,
                NCacheVersion = Common.GetNCacheVersion(actData.LicenseProperties.Product),
                ServerLicenses = MachineInfo.Licenses,
                ClientLicenses = actData.LicenseProperties.DeploymentInfo.ClientCpus,
                NumServerPhysicalCores = MachineInfo.PhysicalCores,
                NumServerLogicalCores = MachineInfo.LogicalCores,
                VirtualMachine = vmInfo,
                Memory = MachineInfo.Memory
            };
            // Reactivation and auto-renewal send the registry id. Otherwise ActivationId is null,
            // even though a new GUID is already embedded in the activation text.
            if (actData.LicenseProperties.Product.Reactivation || actData.LicenseProperties.Product.AutoRenewal)
                activationRequest.ActivationId = Common.GetActivationIdFromRegistry();
            else
                activationRequest.ActivationId = null;
            activateMachineResponse = webService.SendActivateCloudMachineRequest(activationRequest);
            return activateMachineResponse;
        }

        /// <summary>
        /// Dectivate function that calls Licensing Server
        /// </summary>
        /// <param name="activationData">Activation Data for License Server</param>
        /// <returns>Deactivation Status</returns>
        public bool Deactivate(ActData activationData)
        {

            // Follows the same sequence as Activate: encode, send to the controller, switch to the
            // cloud service on 302, reject 400 to 505, then verify the auth code before clearing
            // local state. Unlike Activate, it does not check MachineInfo.Error and it logs every
            // failure.
            string message = string.Empty;
            ILicensingResponse dereactivateMachineResponse = null;

            /// Log activation data
            _logger.LogInformation("Attempting key deactivation...." + Environment.NewLine);

            try
            {
                /// Create activation code
                string deActivateCode = NCCryptoCode.Encode(activationData.ToLinearText());

                /// Prepare request
                ActivateOnPremMachineRequest webRequestBase = new ActivateOnPremMachineRequest
                {
                    Action = ActivationAction.Deactivate,
                    ActivationText = deActivateCode,
                    Edition = activationData.LicenseProperties.Product.Edition
                };

                /// Send deactivation request
                dereactivateMachineResponse = SendActivateMachineRequestDirect(webRequestBase);

                bool isFound = ((ILicensingResponse)dereactivateMachineResponse).StatusCode == System.Net.HttpStatusCode.Found;

                if (isFound)
                {
                    RemoteCloudWebService webService = new RemoteCloudWebService();
                    CloudService _cloudService = new CloudService();
                    var vmInfo = _cloudService.FetchCloudVirtualMachineInfo(_logger);
                    _logger.LogInformation("Step1: Successfully fetched machine info from cloud.");

                    dereactivateMachineResponse = CreateAndSendCloudDeactivationRequest(activationData, vmInfo, deActivateCode, webService);
                }

                // Statuses 400 through 505 end the call with false before any local license state
                // changes.
                System.Net.HttpStatusCode result = dereactivateMachineResponse.StatusCode;
                if ((int)result >= 400 && (int)result <= 505)
                {
                    message += "Key Deactivation Failed. Error Code: ";
                    message += ((int)result).ToString();
                    message += Environment.NewLine;
                    message = message + " Status code:" + dereactivateMachineResponse.StatusDescription;
                    message += Environment.NewLine;
                    _logger.LogError(message);
                    return false;
                }
                else
                {
                    message += "Key Deactivation Failed.";
                }
                message += ((int)result).ToString();
                message += Environment.NewLine;
                message = message + " Status code:" + dereactivateMachineResponse.StatusDescription;
                message += Environment.NewLine;
                _logger.LogInformation(message);

                message = string.Empty;
                message += "Deactivation response received.";
                message += Environment.NewLine;
                message += "Verifying deactivation response.";
                _logger.LogInformation(message);
            }
            catch (Exception ex)
            {
                message = string.Empty;
                message = "Key Deactivation Failed." + Environment.NewLine;
                message += ex.Message;
                _logger.LogError(message);
                return false;
            }
            // The steps below run outside the try block, so exceptions they raise reach the caller
            // instead of becoming a false result.
            message = string.Empty;
            // A non-empty Error from the server ends deactivation with false and leaves local
            // license state untouched.
            if (!string.IsNullOrEmpty(dereactivateMachineResponse.Error))
            {
                message += dereactivateMachineResponse.Error;

                /// Log activation data
                _logger.LogError(message);
                return false;
            }

            // A null or empty auth code becomes an empty string, so VerifyDeactivateAuthKey always
            // receives a value and decides the outcome.
            string authCode =
                (string.IsNullOrEmpty(((ActivateOnPremMachineResponse)dereactivateMachineResponse).AuthCode)
                     ? ""
                     : ((ActivateOnPremMachineResponse)dereactivateMachineResponse).AuthCode);

            // Only VerifyResult.Ok lets deactivation proceed. Any other result is logged with the
            // text from GetErrorMessage.
            VerifyResult verifyResult = Common.VerifyDeactivateAuthKey(authCode, activationData);
            if (verifyResult != VerifyResult.Ok)
            {
                message = message + Environment.NewLine + GetErrorMessage(verifyResult);

                /// Log activation data
                _logger.LogError(message);
                return false;
            }

            // Local deactivation and the Deactivated status happen only after the server response
            // passes verification.
            Common.Deactivate(activationData);
            bool versionDowngraded = StubDll.Common.ModifyActivationStatus(activationData.LicenseProperties.Product.VersionId, NCEvaluation.ActivationStatus.Deactivated);

            /// Log activation data
            message += Environment.NewLine;
            if (!string.IsNullOrEmpty(dereactivateMachineResponse.Message))
                message += dereactivateMachineResponse.Message;
            _logger.LogInformation(message);

            return true;
        }

        /// <summary>
        /// ResourceId is read from virtualMachineInfo directly, so this path relies on the VM info
        /// fetched in Deactivate being present. The cloud key comes from UserInfo.DeactivateCode.
        /// </summary>
        private static ILicensingResponse CreateAndSendCloudDeactivationRequest(ActData activationData, VirtualMachineInfo virtualMachineInfo, string activationText, RemoteCloudWebService webService)
        {
            ILicensingResponse dereactivateMachineResponse;
            // create request
            DeactivateCloudMachineRequest deactivationRequest = new DeactivateCloudMachineRequest
            {
                ActivationText = activationText,
                Edition = activationData.LicenseProperties.Product.Edition,
                CloudActivationKey = activationData.LicenseProperties.UserInfo.DeactivateCode,
                ResourceId = virtualMachineInfo.ResourceId
            };

            // send request
            dereactivateMachineResponse = webService.SendDeactivateCloudMachineRequest(deactivationRequest);
            return dereactivateMachineResponse;
        }

        /// <summary>
        /// Manual acitvation succesful if activation code is valid
        /// </summary>
        /// <param name="activationCode">Activation Code supplied by custmer</param>
        /// <param name="actData">Activation Data for License Server</param>
        /// <returns>Activation Status</returns>
        public bool ManualActivateStep2(string activationCode, ActData actData)
        {
            // Only an empty code is rejected here. A whitespace-only code passes this check and is
            // trimmed afterwards.
            if (activationCode.Length == 0)
            {
                _logger.LogError(Environment.NewLine + "Please Enter Authentication Code");

                return false;
            }

            // Trimming both ends before decoding keeps pasted whitespace out of the decoded text
            // and out of the AuthCode saved later.
            activationCode = activationCode.TrimStart();
            activationCode = activationCode.TrimEnd();

            string datUnEncoded = NCCryptoCode.Decode(activationCode).ToString();

            IActivationResponse activateResp = null;
            // No server is called here. The pasted code itself becomes the AuthCode of a locally
            // built response, so ValidateAndSaveActivationResponse verifies it the same way as an
            // online reply.
            activateResp = new ActivateOnPremMachineResponse() { AuthCode = activationCode };

            // The expiry string selects one of three message branches: evaluation extension, no
            // expiry (empty or Never) or a dated license. Each branch only builds message text,
            // and any parse error returns false with the wrong-key message.
            string expiryDate = Common.ReturnExpiryDate(datUnEncoded);

            if (Common.IsEvalExtensionKey(activationCode))
            {
                try
                {
                    CultureInfo enInfo = CultureInfo.InvariantCulture;
                    // The expiry must match yyyyMMdd exactly under the invariant culture. It is
                    // shown as the full month name, day and year.
                    DateTime expiry = DateTime.ParseExact(expiryDate, "yyyyMMdd", enInfo);

                    activateResp.Message = "Your Evaluation key has been extended successfully.It will expire on " +
                                           expiry.ToString("MMMM dd, yyyy") + ".";
                }
                catch (Exception)
                {
                    activateResp.Message = GetErrorMessage(VerifyResult.ErrKey);
                    _logger.LogError(activateResp.Message);

                    return false;
                }

            }
            else if (string.IsNullOrEmpty(expiryDate) || expiryDate.Equals("Never", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    // The decoded text is split on colons: field 3 supplies the product text,
                    // field 15 the license-term wording and field 16 a CPU value. Fewer than 17
                    // fields throw IndexOutOfRangeException, which the catch turns into the
                    // wrong-key result.
                    var seperatedVal = datUnEncoded.Split(':');
                    // A CPU value of 1000 or more prints Unlimited, so 1200 shows Unlimited and 4
                    // shows 4. A non-numeric value makes int.Parse throw and fails the activation.
                    if (!string.IsNullOrEmpty(seperatedVal[16]))
                        activateResp.Message = string.Format("Your {0} (CPU {1}) has been activated successfully.Your license is {2}-time. ", seperatedVal[3],
                                            int.Parse(seperatedVal[16]) >= 1000 ? "Unlimited" : seperatedVal[16], seperatedVal[15]);
                    else
                    {
                        activateResp.Message = string.Format("Your {0} has been activated successfully.Your license is {1}-time. ", seperatedVal[3],
                                            seperatedVal[15]);
                    }
                }
                catch (Exception)
                {
                    activateResp.Message = GetErrorMessage(VerifyResult.ErrKey);
                    _logger.LogError(activateResp.Message);

                    return false;
                }
            }
            else
            {
                try
                {
                    var seperatedVal = datUnEncoded.Split(':');
                    CultureInfo enInfo = CultureInfo.InvariantCulture;
                    DateTime expiry = DateTime.ParseExact(expiryDate, "yyyyMMdd", enInfo);

                    // Field 13 equal to T selects the message with the CPU count. Otherwise, field
                    // 5 containing PROFESSIONAL or CACHESERVER selects the wording that places the
                    // date after the word license.
                    bool isTime = seperatedVal[13] == "T";
                    if (isTime)
                        activateResp.Message = string.Format("Your {0} (CPU {1}) has been activated successfully.It will expire on {2}.Your license is {3}-time. ",
                                             seperatedVal[3], int.Parse(seperatedVal[16]) >= 1000 ? "Unlimited" : seperatedVal[16],
                                             expiry.ToString("MMMM dd, yyyy"), seperatedVal[15]);
                    else if (!(seperatedVal[5].Contains("PROFESSIONAL")) && !(seperatedVal[5].Contains("CACHESERVER")))
                    {
                        activateResp.Message = string.Format("Your {0} has been activated successfully.It will expire on {1}.Your license is {2}-time. ",
                                         seperatedVal[3], expiry.ToString("MMMM dd, yyyy"), seperatedVal[15]);
                    }
                    else
                    {
                        activateResp.Message = string.Format("Your {0} has been activated successfully.Your license {1} will expire.Your license is {2}-time. ",
                                         seperatedVal[3], expiry.ToString("MMMM dd, yyyy"), seperatedVal[15]);
                    }
                }
                catch (Exception)
                {
                    activateResp.Message = GetErrorMessage(VerifyResult.ErrKey);
                    _logger.LogError(activateResp.Message);

                    return false;
                }
            }

            // The errorCode from validation is discarded, so callers of the manual path see only
            // the boolean.
            string errorCode;
            bool ret = ValidateAndSaveActivationResponse(activateResp, actData, out errorCode);

            return ret;
        }

        /// <summary>
        /// First step in manual activation process, Create Activation request to MANUAL
        /// </summary>
        /// <param name="actData"></param>
        /// <returns></returns>
        public string ManualActivateStep1(ActData actData)
        {
            // As in Activate, the activation id is set before encoding so that it is embedded in
            // the activation text.
            if (actData.LicenseProperties.Product.Reactivation || actData.LicenseProperties.Product.AutoRenewal)
            {
                actData.LicenseProperties.Product.ActivationId = Common.GetActivationIdFromRegistry();
            }
            else
            {
                actData.LicenseProperties.Product.ActivationId = System.Guid.NewGuid().ToString();
            }
            string activateCode = NCCryptoCode.Encode(actData.ToLinearText());
            string result = string.Empty;
            var vmInfo = default(VirtualMachineInfo);
            CloudService _cloudService = new CloudService();
            // Whatever FetchCloudVirtualMachineInfo returns is placed in the request unchecked and
            // serialized with it.
            vmInfo = _cloudService.FetchCloudVirtualMachineInfo(_logger);
            OfflineActivateMachineRequest activationRequest = new OfflineActivateMachineRequest
            {
                ActivationText = activateCode,
                Edition = actData.LicenseProperties.Product.Edition,
                VirtualMachine = vmInfo
            };

            // The serialized request is encoded with NCCryptoCode, converted to UTF-8 bytes and
            // then to Base64 so that it can be appended to the URL path.
            byte[] activateCodes = System.Text.Encoding.UTF8.GetBytes(NCCryptoCode.Encode(activationRequest.Serialize()));
            string encActCodes = Convert.ToBase64String(activateCodes);

            string apiAddress = OFFLINEACTIVATIONAPI + encActCodes;

            // Saving here persists the activation id chosen above before the URL is returned.
            // Nothing is sent from this method.
            actData.Save();

            return apiAddress;

        }

        /// <summary>
        /// Create a manual software Deactivate Request
        /// </summary>
        /// <param name="actData"></param>
        /// <returns></returns>

        public string ManualDeactivate(ActData actData)
        {
            // No request is sent. The method builds an offline deactivation URL and clears local
            // activation immediately, so the machine counts as deactivated locally before the URL
            // is ever used.
            string activateCode = NCCryptoCode.Encode(actData.ToLinearText());

            DeactivateCloudMachineRequest deactivationRequest;
            VirtualMachineInfo vmInfo = null;
            CloudService _cloudService = new CloudService();
            vmInfo = _cloudService.FetchCloudVirtualMachineInfo(_logger);
            // The null-conditional leaves ResourceId null when no VM info is returned, unlike the
            // online cloud deactivation path.
            deactivationRequest = new DeactivateCloudMachineRequest
            {
                ActivationText = activateCode,
                Edition = actData.LicenseProperties.Product.Edition,
                CloudActivationKey = actData.LicenseProperties.UserInfo.DeactivateCode,
                ResourceId = vmInfo?.ResourceId
            };

            byte[] activateCodes = System.Text.Encoding.UTF8.GetBytes(NCCryptoCode.Encode(deactivationRequest.Serialize()));
            string encActCodes = Convert.ToBase64String(activateCodes);

            string apiAddress = OFFLINEDEACTIVATIONAPI + encActCodes;

            /// Update License File
            Common.Deactivate(actData);
            // Local license state and activation status change here, whether or not the returned
            // URL is ever opened.
            bool status = StubDll.Common.ModifyActivationStatus(actData.LicenseProperties.Product.VersionId, NCEvaluation.ActivationStatus.Deactivated);
            return apiAddress;

        }
        #endregion

        #region Implementation

        /// <summary>
        /// Returns Error Message Using VerifyResult
        /// </summary>
        /// <param name="verifyResult"></param>
        /// <returns></returns>
        private string GetErrorMessage(VerifyResult verifyResult)
        {
            // Maps verification results to user text. Any result not listed, including Ok, yields
            // an empty string, so callers then log only the text that precedes it.
            string message = "";
            switch (verifyResult)
            {
                case VerifyResult.ErrEdition:
                    message = "Your product edition is incompatible for this activation key.";
                    break;
                case VerifyResult.ErrKey:
                    message = "You entered wrong Authentication/Eval Key.";
                    break;
                case VerifyResult.ErrLicScheme:
                    message = "Licensing schema is outdated.Please contact www.vendor.example for support Or try upgrading your product.";
                    break;
                case VerifyResult.ErrMac:
                    message = "Your Configuration is changed.";
                    break;
                case VerifyResult.ErrNumCpu:
                    message = "Number of CPUs used in the configuration are more than the supported limit.";
                    break;
                case VerifyResult.ErrPhysicalCpus:
                    message = "The license is valid for lesser number of CPUs.";
                    break;
                case VerifyResult.ErrVersion:
                    message = "Your product version is incompatible for this activation key.";
                    break;
                default:
                    break;
            }
            return message;
        }

        /// <summary>
        ///Validates the response from the Server and saves the activation data otherwise
        /// </summary>
        /// <param name="activateMachineResponse"></param>
        /// <param name="actData"></param>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private bool ValidateAndSaveActivationResponse(IActivationResponse activateMachineResponse, ActData actData, out string errorCode)
        {
            string verifyMessage = string.Empty;
            errorCode = string.Empty;

            //// Validate response received from remote web service
            verifyMessage = string.Empty;
            // A server-reported Error takes priority: its ErrorCode is passed back to the caller
            // and nothing is saved.
            if (!string.IsNullOrEmpty(((ILicensingResponse)activateMachineResponse).Error))
            {
                errorCode = ((ILicensingResponse)activateMachineResponse).ErrorCode;

                verifyMessage = verifyMessage + ((ILicensingResponse)activateMachineResponse).Error;

                /// Log activation data
                _logger.LogError(verifyMessage);
                return false;
            }

            // A null or empty auth code is normalized to empty and still passed to VerifyAuthKey,
            // which decides whether to reject it.
            string authCode = string.IsNullOrEmpty(activateMachineResponse.AuthCode) ? "" : activateMachineResponse.AuthCode;

            VerifyResult verifyResult = Common.VerifyAuthKey(authCode, actData);
            if (verifyResult != VerifyResult.Ok)
            {
                /// Log error
                verifyMessage = verifyMessage + Environment.NewLine + GetErrorMessage(verifyResult);

                /// Log activation data
                _logger.LogError(verifyMessage);

                return false;
            }

            // Activation data is saved only after VerifyAuthKey returns Ok.
            Common.SaveActivationData(authCode, actData);

            // The edition check reads RegUtil.LicenseProperties, not actData. A VersionId equal to
            // ServerEditionId selects the server stub, and any other value selects the client
            // stub.
            var isServerProduct = RegUtil.LicenseProperties.Product.VersionId == RegUtil.ServerEditionId;

            /// Is Antoher Stub Required
            if (isServerProduct)
            {
                StubDll.StubDll stub = new StubDll.StubDll();
                stub.InitializeStub(0, 1, RegUtil.ServerEditionId, false, false, false);
            }
            else
            {
                StubDll.StubDll stub = new StubDll.StubDll();
                stub.InitializeStub(0, 1, RegUtil.ClientEditionId, false, false, false);
            }
            // The status is set to Activated after the stub is initialized. Both deactivation
            // paths use the same call with Deactivated.
            bool versionDowngraded = StubDll.Common.ModifyActivationStatus(actData.LicenseProperties.Product.VersionId, NCEvaluation.ActivationStatus.Activated);
            // For reactivation, ActVoil is cleared and actData is saved again so that the license
            // file holds the change. Other activations skip this extra save.
            if (actData.LicenseProperties.Product.Reactivation)
            {
                /// Update license file
                actData.LicenseProperties.Product.ActVoil = null;

                actData.Save();
            }
            /// Log activation data
            if (!string.IsNullOrEmpty(activateMachineResponse.Message))
                verifyMessage += activateMachineResponse.Message;

            // The success log holds the server or manual message, so a manual activation logs the
            // text built in ManualActivateStep2.
            _logger.LogInformation(verifyMessage);

            return true;
        }

        #endregion
    }
}
