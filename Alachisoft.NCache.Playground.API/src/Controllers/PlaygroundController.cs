/*
 * Exposes the playground's HTTP API as GET and POST actions under the controller's route, each a
 * thin wrapper that normalises its input, delegates to the injected playground or session service,
 * and turns the result into an HTTP response. Most actions fall back to the configured default
 * sample language when the caller sends none. Several resolve a level value first from the
 * PG_LEVEL environment variable and then from the DEFAULT_VALUES:LEVEL configuration entry. Inside
 * the try blocks, exceptions become 400 responses that carry the exception text, in most actions
 * after an error log that names the request path; argument checks placed before a try block throw
 * instead of returning 400. Session-related actions such as set-env, get-env, get-url, logout and
 * log-usage pass values to the session service or read values back from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Playground.API.Interfaces;
using Alachisoft.NCache.Playground.API.Models;
using Alachisoft.NCache.Playground.API.Models.Common;
using Alachisoft.NCache.Playground.API.Models.Requests;
using Alachisoft.NCache.Playground.API.Models.Responses;
using Alachisoft.NCache.Playground.API.Models.Samples;
using Alachisoft.NCache.Playground.API.ResourceMessages;
using Microsoft.Extensions.Configuration;

namespace Alachisoft.NCache.Playground.API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class PlaygroundController : ControllerBase
    {
        /// <summary>
        /// Injected services; each action hands its real work to one of these and only shapes the
        /// HTTP response around the result.
        /// </summary>
        IPlaygroundInterface _playgroundInterface;
        ISessionInterface _sessionInterface;
        ILoggerInterface _logger;
        /// <summary>
        /// Configuration is read at request time for the TTL, level, URL and default values; only
        /// the default sample language is read once in the constructor.
        /// </summary>
        private IConfiguration _configuration;
        private bool _environmentVisited;
        /// <summary>
        /// Key name placed into the LEVEL_NOT_FOUND message, so the error tells the caller which
        /// setting is missing.
        /// </summary>
        private readonly string _defaultLevelKey = "LEVEL";
        /// <summary>
        /// Default sample language taken from DEFAULT_SAMPLE at construction; actions substitute it
        /// whenever the request leaves the language null or empty.
        /// </summary>
        readonly string _sampleLang;

        /// <summary>
        /// ASP.NET Core dependency injection supplies all four dependencies, and by default a
        /// controller instance is created for each request. A missing DEFAULT_SAMPLE key leaves
        /// _sampleLang null, because the configuration indexer returns null for unknown keys.
        /// </summary>
        public PlaygroundController(IPlaygroundInterface playgroundInterface, ISessionInterface sessionInterface, ILoggerInterface logger, IConfiguration configuration)
        {
            _playgroundInterface = playgroundInterface;
            _sessionInterface = sessionInterface;
            _logger = logger;
            _configuration = configuration;
            _sampleLang = _configuration["DEFAULT_SAMPLE"];
        }
        private void KillEnvironmentAfterTimeout()
        {
            Task.Run(() =>
            {
                int.TryParse(Environment.GetEnvironmentVariable("PG_TTL"), out int timeout);
                if (timeout == 0)
                {
                    timeout = int.Parse(_configuration.GetSection("DEFAULT_VALUES")["TTL"]);
                }
                if (timeout > 0)
                {
                    Thread.Sleep(timeout * 60 * 1000);
                    Environment.Exit(0);
                }
            });
            _environmentVisited = true;
        }

        /// <summary>
        /// Returns 200 with IsValid true only when the session service reports a valid session. An
        /// invalid session and a thrown exception both come back as 400, so a client cannot tell
        /// them apart by status code alone.
        /// </summary>
        [HttpGet]
        [Route("validate-session")]
        public ActionResult ValidateUserSession()
        {
            try
            {
                bool isValidSession = _sessionInterface.ValidSession();
                if (isValidSession)
                {
                    return Ok(new ValidateDTO { IsValid = true });
                }
                return BadRequest(Messages.SESSION_INVALID);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Reports whether the running build type is the Developer edition. The comparison is made
        /// on every call, and 200 is returned whether the answer is true or false.
        /// </summary>
        [HttpGet]
        [Route("is-dev")]
        public ActionResult IsDevEdition()
        {
            try
            {
                return Ok(new ValidateDTO() { IsValid = LicenseManager.NCacheBuildType == LicenseManager.BuildType.Developer });
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Stores the chosen sample language through the playground service; for example, GET
        /// set-info with no query value uses DEFAULT_SAMPLE. A false result from the service is
        /// reported with the session-invalid message.
        /// </summary>
        [HttpGet]
        [Route("set-info")]
        public ActionResult SetInfo(string sampleLang = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sampleLang))
                {
                    sampleLang = _sampleLang;
                }

                bool isSet = _playgroundInterface.SetSampleLang(sampleLang);
                if (isSet)
                {
                    return Ok(new ValidateDTO { IsValid = true });
                }

                return BadRequest(Messages.SESSION_INVALID);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("get-session-id")]
        public ActionResult GetSessionId()
        {
            try
            {
                string sessionId = _sessionInterface.GetSessionId();
                // The info log is written before the id is checked, so it also appears when the id
                // is empty and the call goes on to return 400.
                _logger.LogInformation($"{HttpContext.Request.Path}: User has been assigned a session ID");
                if (!string.IsNullOrEmpty(sessionId))
                {
                    return Ok(new StringResponse { Data = sessionId });
                }

                return BadRequest(Messages.SESSION_INVALID);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// userId is the only required query value; the other values default to empty strings and
        /// are forwarded unchanged. A missing userId yields 400 with the body false rather than a
        /// message.
        /// </summary>
        [HttpGet]
        [Route("set-env")]
        public ActionResult SetEnviromnmentVariables(string userId, string clientIp = "", string userName = "", string userPass = "", string clusterIp = "", string expiryTime = "")
        {
            try
            {
                if (string.IsNullOrEmpty(userId))
                {
                    return BadRequest(false);
                }

                // Here the level comes only from PG_LEVEL, with no configuration fallback, so it
                // is null when the variable is unset.
                var level = Environment.GetEnvironmentVariable("PG_LEVEL");

                _sessionInterface.SetEnv(userId: userId, userName: userName, userPass: userPass, clusterIp: clusterIp, clientIp: clientIp, expiryTime: expiryTime, level: level);
                return Ok(true);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Builds the URL by plain concatenation: the base from the BASE_URL environment variable
        /// or the ALACHISOFT_URL:BASE_URL setting, then the LOGOUT path, then the userId query. For
        /// example, a base "B", a logout path "L" and an id "42" give "BL?userId=42". With no try
        /// block here, exceptions leave the action unhandled.
        /// </summary>
        [HttpGet]
        [Route("get-url")]
        public ActionResult GetLogoutUrl()
        {
            var url = Environment.GetEnvironmentVariable("BASE_URL");
            if (string.IsNullOrEmpty(url))
            {
                url = _configuration.GetSection("ALACHISOFT_URL:BASE_URL").Value;
            }
            url += _configuration.GetSection("ALACHISOFT_URL:LOGOUT").Value;
            url += "?userId=" + _sessionInterface.GetPhpSessionId();

            return Ok(new StringResponse() { Data = url });
        }

        [HttpGet]
        [Route("get-env")]
        public ActionResult GetEnviromnmentVariables()
        {
            try
            {
                // Level resolution runs in this order: PG_LEVEL first, then DEFAULT_VALUES:LEVEL,
                // and 400 when both are empty.
                var level = Environment.GetEnvironmentVariable("PG_LEVEL");

                if (string.IsNullOrEmpty(level))
                {
                    level = _configuration.GetSection("DEFAULT_VALUES")["LEVEL"];

                    if (string.IsNullOrEmpty(level))
                    {
                        return BadRequest(string.Format(Messages.LEVEL_NOT_FOUND, _defaultLevelKey, "ON_PREM"));
                    }
                }

                // Only level l1, in any letter case, returns the environment details from the
                // session service. Every other level gets a bare EnvironmentInfo whose only set
                // field is IsValid true.
                if (level.ToLower().Equals("l1"))
                {
                    return Ok(_sessionInterface.GetEnv());
                }
                else
                {
                    return Ok(new EnvironmentInfo { IsValid = true });
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("all-operations")]
        public ActionResult AllOperations(string sampleLang = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sampleLang))
                {
                    sampleLang = _sampleLang;
                }

                // The Features of the returned Feature are copied into a new list, so the response
                // body is a plain list of operations and the logged count matches what is sent.
                Feature operationsArray = _playgroundInterface.AllOperations(sampleLang);
                IList<CacheOperationDTO> features = new List<CacheOperationDTO>();
                foreach (var val in operationsArray.Features)
                {
                    features.Add(val);
                }
                _logger.LogInformation($"{HttpContext.Request.Path}: Returned features : {features.Count}");
                return Ok(features);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("valid-paths")]
        public ActionResult ValidPathsForOperations(string sampleLang = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sampleLang))
                {
                    sampleLang = _sampleLang;
                }

                var validPath = _playgroundInterface.ValidPathsForOperations(sampleLang);
                // An empty paths collection counts as failure and returns 400 with the UNKNOWN
                // message, even though the service call itself succeeded.
                if (validPath.paths.Count > 0)
                {
                    _logger.LogInformation($"{HttpContext.Request.Path}: Total operation paths returned : {validPath.paths.Count}");
                    return Ok(validPath);
                }
                _logger.LogWarning($"{HttpContext.Request.Path}: {Messages.UNKNOWN}");
                return BadRequest(Messages.UNKNOWN);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("path-exists")]
        public ActionResult PathExists([FromBody] OperationsParam reqParams)
        {
            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams == null)
                throw new ArgumentNullException("reqParams");

            // A null OperationType throws ArgumentNullException outside the try, so this action's
            // catch does not turn it into a 400 response.
            if (reqParams.OperationType == null)
                throw new ArgumentNullException("OperationType");

            try
            {
                // Returns 200 whether or not the path exists; the answer travels in IsValid.
                var response = _playgroundInterface.PathExists(reqParams.OperationType, reqParams.SampleLang);
                ValidateDTO returnResponse = new ValidateDTO { IsValid = response };
                return Ok(returnResponse);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("samples-exists")]
        public ActionResult SamplesExist(string sampleLang = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sampleLang))
                {
                    sampleLang = _sampleLang;
                }

                // Returns 200 in both cases, with the service's answer in IsValid.
                var response = _playgroundInterface.SampleExists(sampleLang);
                ValidateDTO returnResponse = new ValidateDTO { IsValid = response };
                return Ok(returnResponse);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("logout")]
        public ActionResult Logout()
        {
            try
            {
                // The level is resolved as in get-env. It goes to the playground service together
                // with the id from GetPhpSessionId, and the service supplies the redirect URL
                // through the out parameter.
                var level = Environment.GetEnvironmentVariable("PG_LEVEL");
                if (string.IsNullOrEmpty(level))
                {
                    level = _configuration.GetSection("DEFAULT_VALUES")["LEVEL"];

                    if (string.IsNullOrEmpty(level))
                    {
                        return BadRequest(string.Format(Messages.LEVEL_NOT_FOUND));
                    }
                }
                var userId = _sessionInterface.GetPhpSessionId();
                _logger.LogInformation("PHP UserId: " + userId);

                var logoutResult = _playgroundInterface.Logout(level, userId, out string logoutUrl);
                if (logoutResult)
                {
                    // The session is cleared only after a successful logout, so a failed attempt
                    // leaves it in place for a retry.
                    _sessionInterface.ClearSession();
                    return Ok(new StringResponse() { Data = logoutUrl });
                }
                else
                {
                    return BadRequest("Failed To Logout.Please Try Again");
                }

            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("options")]
        public ActionResult GetOptions(string lang = "")
        {
            try
            {
                var level = Environment.GetEnvironmentVariable("PG_LEVEL");
                if (string.IsNullOrEmpty(level))
                {
                    level = _configuration.GetSection("DEFAULT_VALUES")["LEVEL"];

                    if (string.IsNullOrEmpty(level))
                    {
                        return BadRequest(string.Format(Messages.LEVEL_NOT_FOUND, _defaultLevelKey, "ON_PREM"));
                    }
                }

                // A null result for the level is not an error: the client receives a default
                // LevelOption instead.
                var options = _playgroundInterface.LevelOptions(level);
                if (options == null)
                {
                    return Ok(new LevelOption());
                }

                // Requesting lang java, in any letter case, forces ReadOnlyCode to true on the
                // returned options, whatever value the level set.
                if (!string.IsNullOrEmpty(lang) && lang.ToLower().Equals("java"))
                {
                    options.ReadOnlyCode = true;
                }

                return Ok(options);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("operation")]
        public ActionResult GetOperation([FromBody] OperationsParam reqParams)
        {
            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            // The other actions log the last element of OperationType as the operation name. A
            // null list throws here, before the try.
            if (reqParams.OperationType == null)
                throw new ArgumentNullException("OperationType");

            try
            {
                var operation = _playgroundInterface.GetOperation(reqParams.OperationType, reqParams.SampleLang);
                return Ok(operation);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("extract-code")]
        public ActionResult ExtractCode([FromBody] OperationsParam reqParams)
        {

            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams.OperationType == null)
                throw new ArgumentNullException("OperationType");

            try
            {
                OperationJson mainFileContent = _playgroundInterface.ExtractCode(reqParams);
                // A null result counts as not found. The 400 message names the last element of
                // OperationType; for example, a list ending in "Add" yields the
                // OPERATION_NOT_FOUND text filled with Add.
                if (mainFileContent != null)
                {
                    _logger.LogInformation($"{HttpContext.Request.Path}: Successfully returned operation details for {reqParams.OperationType.LastOrDefault()} ");
                    return Ok(mainFileContent);
                }

                _logger.LogWarning($"{HttpContext.Request.Path}: {string.Format(Messages.OPERATION_NOT_FOUND, reqParams.OperationType.LastOrDefault())}");
                return BadRequest(string.Format(Messages.OPERATION_NOT_FOUND, reqParams.OperationType.LastOrDefault()));

            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("machine-ip")]
        public ActionResult GetMachineIp()
        {
            try
            {
                var ip = _playgroundInterface.GetMachineIp();
                // Only a null IP maps to IP_NOT_FOUND; an empty string would still be returned
                // with 200.
                if (ip == null)
                {
                    return BadRequest(Messages.IP_NOT_FOUND);
                }
                return Ok(new StringResponse() { Data = ip });
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Route("sample-address")]
        public ActionResult GetSamplesAddress()
        {
            try
            {
                var address = _playgroundInterface.GetSamplesAddress();
                // The same IP_NOT_FOUND message is used when the service returns no samples
                // address.
                if (address == null)
                {
                    return BadRequest(Messages.IP_NOT_FOUND);
                }
                return Ok(address);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("configure-cache")]
        public ActionResult ConfigureCache(ConfigureRequest request)
        {
            // Checks run in order: ScriptPath, CacheName, then the three SignalR identifiers, and
            // the first empty one throws. ApiController binding inference reads this complex
            // parameter from the body even without [FromBody].
            if (string.IsNullOrEmpty(request.ScriptPath))
                throw new ArgumentNullException("ScriptPath");

            if (string.IsNullOrEmpty(request.CacheName))
                throw new ArgumentNullException("CacheName");

            if (string.IsNullOrEmpty(request.SignalR.ConnectionId))
                throw new ArgumentNullException("ConnectionId");

            if (string.IsNullOrEmpty(request.SignalR.WebProcessId))
                throw new ArgumentNullException("WebProcessId");

            if (string.IsNullOrEmpty(request.SignalR.ClientId))
                throw new ArgumentNullException("ClientId");

            try
            {
                var isConfigured = _playgroundInterface.ConfigureCache(request);
                if (isConfigured)
                {
                    return Ok(isConfigured);
                }
                // The failure message uses the script's file name without its extension; for
                // example, ScriptPath scripts/setup.ps1 and CacheName demo fill it with "setup"
                // and "demo".
                return BadRequest(string.Format(Messages.CONFIGURE_FAILURE, Path.GetFileNameWithoutExtension(request.ScriptPath), request.CacheName));
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("build-project")]
        public ActionResult BuildProject([FromBody] BuildRequest reqParams)
        {

            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams == null)
                throw new ArgumentNullException("reqParams");

            // All three SignalR identifiers must be non-empty before the build is started.
            if (string.IsNullOrEmpty(reqParams.SignalR.ConnectionId))
                throw new ArgumentNullException("ConnectionId");

            if (string.IsNullOrEmpty(reqParams.SignalR.WebProcessId))
                throw new ArgumentNullException("WebProcessId");

            if (string.IsNullOrEmpty(reqParams.SignalR.ClientId))
                throw new ArgumentNullException("ClientId");

            try
            {
                // The boolean result of compiling and running comes back in IsValid, with 200
                // whether it is true or false.
                bool result = _playgroundInterface.CompileAndRunProject(reqParams);
                ValidateDTO response = new ValidateDTO { IsValid = result };
                return Ok(response);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }

        }

        [HttpPost]
        [Route("execute-code")]
        public ActionResult ExecuteCode([FromBody] ExecuteRequest reqParams)
        {
            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams.OperationType == null)
                throw new ArgumentNullException("OperationType");

            if (string.IsNullOrEmpty(reqParams.SignalR.ConnectionId))
                throw new ArgumentNullException("ConnectionId");

            if (string.IsNullOrEmpty(reqParams.SignalR.WebProcessId))
                throw new ArgumentNullException("WebProcessId");

            if (string.IsNullOrEmpty(reqParams.SignalR.ClientId))
                throw new ArgumentNullException("ClientId");

            try
            {
                // Success is known only from the absence of an exception; this action checks no
                // return value from the service.
                _playgroundInterface.ExecuteCode(reqParams);
                _logger.LogInformation($"{HttpContext.Request.Path}: {reqParams.OperationType.LastOrDefault()} has been executed successfully ");
                return Ok(true);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                // Unlike the other actions, the error body also carries the WebProcessId next to
                // the message, which lets the client relate the failure to that process id.
                return BadRequest(new ExecutionErrorResponse() { Error = e.Message, processId = reqParams.SignalR.WebProcessId });
            }

        }

        [HttpPost]
        [Route("validate-exe")]
        public ActionResult ValidateExe([FromBody] OperationsParam reqParams)
        {
            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams.OperationType == null)
                throw new ArgumentNullException("OperationType");

            try
            {
                // Only the dotnet sample language, in any letter case, goes to the service for
                // validation; every other language returns IsValid true without calling it.
                if (!reqParams.SampleLang.ToLower().Equals("dotnet"))
                {
                    return Ok(new ValidateDTO() { IsValid = true });
                }
                bool response = _playgroundInterface.ValidateExecutable(reqParams);
                _logger.LogInformation($"{HttpContext.Request.Path}: {reqParams.OperationType.LastOrDefault()} has been executed successfully ");
                return Ok(new ValidateDTO() { IsValid = response });
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }

        }

        [HttpGet]
        [Route("upgrade-playground")]
        public ActionResult DownloadSample()
        {
            try
            {
                // A false result from UpdateSamples returns the UPDATE_FAILURE message.
                bool response = _playgroundInterface.UpdateSamples();
                if (response)
                {
                    return Ok(new ValidateDTO() { IsValid = true });
                }
                return BadRequest(Messages.UPDATE_FAILURE);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                // This catch returns e.ToString(), so the 400 body holds the exception type and
                // stack trace, not only the message.
                return BadRequest(e.ToString());
            }
        }

        [HttpGet]
        [Route("check-updates")]
        public ActionResult CheckUpdates()
        {
            try
            {
                // The service's GitResponse is returned as it is. Failures send back the full
                // exception text, as upgrade-playground does.
                GitResponse response = _playgroundInterface.CheckUpdate();
                return Ok(response);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.ToString());
            }
        }

        [HttpPost]
        [Route("log-usage")]
        public ActionResult LogData([FromBody] LogUsageRequest reqParams)
        {
            if (reqParams == null)
                throw new ArgumentNullException("reqParams");

            // Page and ActivityType are required. The user id and client IP come from the session,
            // not from the request body.
            if (string.IsNullOrEmpty(reqParams.Page))
                throw new ArgumentNullException("Page");

            if (string.IsNullOrEmpty(reqParams.ActivityType))
                throw new ArgumentNullException("ActivityType");

            try
            {
                var userId = _sessionInterface.GetUserIdFromSession();
                var clientIp = _sessionInterface.GetClientIpFromSession();
                // Any Level the client sent is overwritten: PG_LEVEL first, then
                // DEFAULT_VALUES:LEVEL, and 400 when neither is set.
                reqParams.Level = Environment.GetEnvironmentVariable("PG_LEVEL");
                if (string.IsNullOrEmpty(reqParams.Level))
                {
                    reqParams.Level = _configuration.GetSection("DEFAULT_VALUES")["LEVEL"];

                    if (string.IsNullOrEmpty(reqParams.Level))
                    {
                        return BadRequest(string.Format(Messages.LEVEL_NOT_FOUND, _defaultLevelKey, "ON_PREM"));
                    }
                }

                _playgroundInterface.LogUsage(reqParams, userId, clientIp);
                return Ok(true);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("remove-directory")]
        public ActionResult RemoveCopyFolder([FromBody] OperationsParam reqParams)
        {
            if (string.IsNullOrEmpty(reqParams.SampleLang))
            {
                reqParams.SampleLang = _sampleLang;
            }

            if (reqParams == null)
                throw new ArgumentNullException("reqParams");

            if (reqParams == null && reqParams.OperationType.Count == 0)
                throw new ArgumentNullException("OperationType");

            try
            {
                // The removal is delegated to RemoveCompiledFolder, and 200 true means only that
                // no exception was thrown.
                _playgroundInterface.RemoveCompiledFolder(reqParams);
                return Ok(true);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }

        [HttpPost]
        [Route("reset-code")]
        public ActionResult CheckSession(CopyFile reqParams)
        {
            try
            {
                if (string.IsNullOrEmpty(reqParams.SampleLang))
                {
                    reqParams.SampleLang = _sampleLang;
                }

                if (reqParams == null)
                    throw new ArgumentNullException("reqParams");

                if (reqParams == null && reqParams.OperationType.Count == 0)
                    throw new ArgumentNullException("OperationType");

                if (reqParams == null && string.IsNullOrEmpty(reqParams.CodeFile))
                    throw new ArgumentNullException("CodeFile");

                // A null or empty string from ResetCode counts as failure and returns
                // RESET_CODE_FAILURE; otherwise the returned text goes back in Data.
                var res = _playgroundInterface.ResetCode(reqParams);
                if (!string.IsNullOrEmpty(res))
                {
                    return Ok(new StringResponse() { Data = res });
                }
                return BadRequest(Messages.RESET_CODE_FAILURE);
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }
    }
}
