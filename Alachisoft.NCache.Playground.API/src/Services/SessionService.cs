/*
 * Keeps a user's playground environment details (user ID, credentials, cluster addresses, expiry
 * time, client IP) as string keys in the current request's ASP.NET Core session and reads them
 * back. SetEnv stores either the values it is passed, when PG_PATH_BASE is unset, or values from a
 * JSON reply of a validation URL whose id must match a number taken from PG_PATH_BASE. GetEnv and
 * the GetXFromSession helpers read those keys, falling back to the session ID or request headers.
 * ValidSession and GetSessionId mark the session as started on first use, and IsSessionTimedOut
 * measures a one-minute window from that start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Alachisoft.NCache.Playground.API.Interfaces;
using Alachisoft.NCache.Playground.API.Models.Responses;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.Playground.API.Services;

public class SessionService : ISessionInterface
{
    private static bool _isSet;
    private readonly ISession _session;
    private ILoggerInterface _logger;
    private readonly IConfiguration _configuration;
    private HttpContext _httpContext;

    public SessionService(IHttpContextAccessor httpContextAccessor, ILoggerInterface logger,
        IConfiguration configuration)
    {
        _httpContext = httpContextAccessor.HttpContext;
        // Reads HttpContext in the constructor, so building this service with no current
        // HttpContext throws a NullReferenceException.
        _session = httpContextAccessor.HttpContext.Session;
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// The newSession marker lets callers start a session only once, and startTime is saved with
    /// ToString so IsSessionTimedOut can parse it back.
    /// </summary>
    private void StartSession()
    {
        _session.SetString("startTime", DateTime.UtcNow.ToString());
        _session.SetString("newSession", "true");
        _logger.LogInformation("A new session has been initialized with ID: " + _session.Id);
    }

    public bool ValidSession()
    {
        if (string.IsNullOrEmpty(_session.GetString("newSession"))) StartSession();

        // Only startTime is removed while newSession stays, so StartSession does not run again and
        // every later call returns false until ClearSession empties the session.
        if (IsSessionTimedOut())
        {
            _session.Remove("startTime");
            return false;
        }

        return true;
    }

    public string GetSessionId()
    {
        if (string.IsNullOrEmpty(_session.GetString("newSession"))) StartSession();

        return _session.Id;
    }

    /// <summary>
    /// Returns null when SetEnv has not stored a userId yet.
    /// </summary>
    public string GetPhpSessionId()
    {
        return _session.GetString("userId");
    }

    public void SetEnv(string userId, string userName, string userPass, string clusterIp, string clientIp,
        string expiryTime, string pgLevel)
    {
        // An empty level falls back to the DEFAULT_VALUES:LEVEL configuration value.
        if (string.IsNullOrEmpty(pgLevel))
            pgLevel = _configuration.GetSection("DEFAULT_VALUES")["LEVEL"];

        var basePath = Environment.GetEnvironmentVariable("PG_PATH_BASE");

        // When a userId is already stored and the level is "l1" (any case), the stored values are
        // kept unchanged.
        if (string.IsNullOrEmpty(_session.GetString("userId")) || !pgLevel.ToLower().Equals("l1"))
        {
            // Without PG_PATH_BASE the arguments are stored as given, with no remote check.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PG_PATH_BASE")))
            {
                _session.SetString("clientIp", clientIp);
                _session.SetString("userId", userId);
                _session.SetString("userName", userName);
                _session.SetString("userPass", userPass);
                _session.SetString("clusterIp", clusterIp);
                _session.SetString("expiryTime", expiryTime);
                _isSet = true;
                return;
            }

            var url = _configuration["ENV_VALIDATION_URL"];

            // The configured URL is joined directly, so it must already end where a query
            // parameter can follow.
            url += "sessionId=" + userId;
            _logger.LogInformation("validation Url: " + url);
            using (var client = new HttpClient())
            {
                var response = client.GetAsync(url).Result;

                if (response.IsSuccessStatusCode)
                {
                    var data = response.Content.ReadAsStringAsync().Result;
                    var json = JObject.Parse(data) as dynamic;
                    // For example, "/apps/pg-42/" splits into "", "apps", "pg-42", "". Dropping
                    // the last part leaves "pg-42", whose text after the last '-' gives pgId 42.
                    // If the parse fails, pgId stays 0.
                    var path = basePath.Split('/').ToList();
                    path.RemoveAt(path.Count - 1);
                    int.TryParse(path.LastOrDefault().Split('-').LastOrDefault(), out var pgId);
                    if (((int)json.id).Equals(pgId))
                    {
                        var pgIp = (string)json.pgIp;
                        // clusterIp is stored as "pgIp,ncIp", one comma-joined string.
                        pgIp += ',';
                        pgIp = string.Concat(pgIp, (string)json.ncIp);
                        _session.SetString("userId", (string)json.sessionId);
                        _session.SetString("userName", (string)json.userName);
                        _session.SetString("userPass", (string)json.password);
                        _session.SetString("clusterIp", pgIp);
                        _session.SetString("expiryTime", (string)json.envExpirationTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                        _isSet = true;
                        return;
                    }

                    // Thrown when the reply's id does not match the pgId from PG_PATH_BASE.
                    throw new Exception("Invalid Session! Env not Found.");
                }

                // Thrown for any non-success HTTP status.
                throw new Exception("Invalid Session! UserId not Found.");
            }
        }

        if (pgLevel.ToLower().Equals("l0"))
        {
            _session.SetString("userId", userId);
            _session.SetString("clientIp", clientIp);
        }
    }

    public EnvironmentInfo GetEnv()
    {
        // Without a userId the result only has IsValid set to false, and every other field is left
        // unset.
        if (string.IsNullOrEmpty(_session.GetString("userId")))
            return new EnvironmentInfo { IsValid = false };

        return new EnvironmentInfo
        {
            IsValid = true,
            UserName = _session.GetString("userName"),
            Password = _session.GetString("userPass"),
            IpAddresses = _session.GetString("clusterIp"),
            UserId = _session.GetString("userId"),
            ExpiryTime = _session.GetString("expiryTime"),
            ClientIp = GetClientIpFromSession()
        };
    }

    public string GetUserIdFromSession()
    {
        // When no userId is stored, the session's own ID is used in its place.
        var userId = _session.GetString("userId");
        if (string.IsNullOrEmpty(userId))
            userId = _session.Id;

        return userId;
    }

    public string GetClientIpFromSession()
    {
        var clientIp = _session.GetString("clientIp");
        if (string.IsNullOrEmpty(clientIp))
            clientIp = GetClientIpFromRequest();

        return clientIp;
    }

    public string GetClientIpFromRequest()
    {
        // Takes the first entry of X-Forwarded-For, then tries X-Real-IP, then the connection's
        // remote address.
        var ip = _httpContext.Request.HttpContext.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();

        if (string.IsNullOrEmpty(ip)) ip = _httpContext.Request.HttpContext.Request.Headers["X-Real-IP"].ToString();

        if (string.IsNullOrEmpty(ip)) ip = _httpContext.Request.HttpContext.Connection.RemoteIpAddress.ToString();

        return ip;
    }

    private bool IsSessionTimedOut()
    {
        // A missing or unparsable start time leaves DateTime.MinValue, which counts as timed out.
        DateTime.TryParse(_session.GetString("startTime"), out var startTime);
        if (startTime != DateTime.MinValue)
        {
            var ts = DateTime.UtcNow.Subtract(startTime);
            //once min is over it will reset the connection
            if (ts.TotalMinutes < 1) return false;
        }

        return true;
    }

    public void ClearSession()
    {
        // Removes every key, so the next ValidSession or GetSessionId call starts the session
        // again.
        _session.Clear();
    }
}
