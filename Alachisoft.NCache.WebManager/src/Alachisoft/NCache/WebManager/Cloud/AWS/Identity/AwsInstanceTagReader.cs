using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Cloud.AWS.Identity
{
    /// <summary>
    /// Reads the IMDSv2 instance metadata service so the Web Manager can adopt the
    /// deployment-time Cognito settings (user pool id, client id, region) supplied
    /// as Auto Scaling Group tags on the EC2 instance it runs on.
    ///
    /// IMDSv2 only (token-based): every request first obtains a session
    /// token via a PUT, then presents it as a header. Instance tag values are not
    /// secret by design, so they are read from the same metadata service with
    /// "Allow tags in instance metadata" enabled on the instance / launch template.
    ///
    /// When the process is not running on EC2 (local development, on-premise) the
    /// probe fails fast and quietly, which the Cognito configuration layer treats as
    /// "no tag values found" so it keeps its configuration-file fallback behaviour.
    /// </summary>
    public class AwsInstanceTagReader
    {
        private const string TokenTtlHeader = "X-aws-ec2-metadata-token-ttl-seconds";
        private const string TokenHeader = "X-aws-ec2-metadata-token";
        /// <summary>
        /// This is the session token lifetime requested in the PUT, in seconds: 21600 s = 6 h. A
        /// new token is requested on every probe, so this only needs to outlast one probe.
        /// </summary>
        private const string TokenTtlSeconds = "21600";

        private readonly CognitoOptions _options;
        private readonly ILogger<AwsInstanceTagReader> _logger;
        private readonly HttpClient _httpClient;
        private volatile TagSnapshot _cache;

        public AwsInstanceTagReader(IOptions<CognitoOptions> options, ILogger<AwsInstanceTagReader> logger)
        {
            _options = options.Value;
            _logger = logger;

            // Ignore proxies: the metadata service is a link-local address and must
            // never be routed through a corporate proxy.
            _httpClient = new HttpClient(new SocketsHttpHandler { UseProxy = false })
            {
                // A floor of one second keeps a zero or negative setting from giving a zero or
                // invalid timeout, which would make every probe fail.
                Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.ImdsTimeoutSeconds))
            };
        }

        public async Task<bool> IsEc2InstanceAsync()
        {
            return (await GetSnapshotAsync()).IsEc2Instance;
        }

        public async Task<IReadOnlyDictionary<string, string>> GetTagsAsync()
        {
            return (await GetSnapshotAsync()).Tags;
        }

        /// <summary>
        /// Location of the hosting EC2 instance (region, account, instance id from the
        /// instance-identity document). Null when not running on EC2.
        /// </summary>
        public async Task<AwsInstanceCoordinates> GetCoordinatesAsync()
        {
            TagSnapshot snapshot = await GetSnapshotAsync();
            // An instance without a region in its identity document counts as having no
            // coordinates, so callers test for null instead of checking each field.
            if (!snapshot.IsEc2Instance || string.IsNullOrEmpty(snapshot.Region))
            {
                return null;
            }

            return new AwsInstanceCoordinates
            {
                Region = snapshot.Region,
                AccountId = snapshot.AccountId,
                InstanceId = snapshot.InstanceId
            };
        }

        // Stale-while-revalidate:
        //  - First probe runs under the first-probe lock (only one caller pays the
        //    IMDS round trip; the rest wait on the lock and then reuse its result).
        //  - Subsequent reads return the cached snapshot immediately, and if that
        //    snapshot has aged past the cache TTL, kick a single background
        //    refresh. The refresh swaps the snapshot reference as a whole, so
        //    callers always see either the OLD (still valid for that request) or
        //    the NEW snapshot — never a partial read.
        //  - If a background refresh is already running, additional expired
        //    requests just consume the stale snapshot without spawning a second
        //    refresh (Interlocked.CompareExchange guard).
        private async Task<TagSnapshot> GetSnapshotAsync()
        {
            TagSnapshot cached = _cache;
            if (cached != null)
            {
                // Only the caller that switches _refreshing from 0 to 1 starts a refresh; every
                // caller still gets the expired snapshot at once.
                if (cached.IsExpired && Interlocked.CompareExchange(ref _refreshing, 1, 0) == 0)
                {
                    // Detached: don't await, so the request that triggered it isn't
                    // delayed by an IMDS round trip. The finally releases the guard.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Passes the snapshot that triggered this refresh, so a failed probe
                            // on a known instance keeps its tags and coordinates instead of
                            // turning into a non-instance result.
                            TagSnapshot fresh = await ReadFromImdsAsync(_cache);
                            // If the probe throws outside its own catch, the old snapshot stays
                            // cached and expired, so the next request retries once the guard is
                            // released.
                            _cache = fresh;
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _refreshing, 0);
                        }
                    });
                }
                return cached;
            }

            // The wait has no timeout, but each probe is bounded by the HttpClient timeout per
            // request, so waiters are held for at most one probe.
            await _firstProbeLock.WaitAsync();
            try
            {
                // Another caller may have populated the snapshot while we waited.
                cached = _cache;
                if (cached == null)
                {
                    // The first probe gets no previous snapshot, so a failure here always caches a
                    // non-instance result for one full lifetime.
                    cached = await ReadFromImdsAsync(null);
                    _cache = cached;
                }
                return cached;
            }
            finally
            {
                _firstProbeLock.Release();
            }
        }

        private async Task<TagSnapshot> ReadFromImdsAsync(TagSnapshot previous)
        {
            // Floors the lifetime at one minute, so a zero or negative TagCacheMinutes cannot make
            // every read start a refresh; for example, 0 becomes 1 minute and 30 stays 30.
            TimeSpan lifetime = TimeSpan.FromMinutes(Math.Max(1, _options.TagCacheMinutes));
            // Trailing slashes are trimmed so the appended "/latest/..." paths never contain "//";
            // a null base URL becomes empty, the request URL is then relative and fails, and the
            // environment is treated as non-instance.
            string baseUrl = (_options.ImdsBaseUrl ?? "").TrimEnd('/');

            try
            {
                string token = await GetImdsTokenAsync(baseUrl);

                JObject identity = JObject.Parse(await ImdsGetAsync(
                    baseUrl + "/latest/dynamic/instance-identity/document", token));

                Dictionary<string, string> tags = await ReadTagsAsync(baseUrl, token);

                return new TagSnapshot(true, tags, lifetime)
                {
                    Region = (string)identity["region"],
                    AccountId = (string)identity["accountId"],
                    InstanceId = (string)identity["instanceId"]
                };
            }
            catch (Exception e)
            {
                // A refresh probe failing on an instance we already know is EC2 (transient
                // IMDS hiccup) should keep the last values rather than disable Cognito.
                if (previous != null && previous.IsEc2Instance)
                {
                    _logger?.LogWarning("IMDS probe failed on an EC2 instance; keeping the last known tags. {Message}", e.Message);

                    // A new snapshot with a new expiry is built instead of returning the old one,
                    // so the failure is not retried on every request; the next retry comes after
                    // one lifetime.
                    return new TagSnapshot(true, previous.Tags, lifetime)
                    {
                        Region = previous.Region,
                        AccountId = previous.AccountId,
                        InstanceId = previous.InstanceId
                    };
                }

                // Normal for on-premise / local deployments: IMDS is link-local. Warn once,
                // then stay quiet so the logs are not flooded.
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    _logger?.LogWarning("AWS IMDS is not reachable; Cognito sign-in stays disabled (expected off EC2). {Message}", e.Message);
                }
                else
                {
                    _logger?.LogDebug("IMDS probe failed; treating environment as non-EC2. {Message}", e.Message);
                }

                // Keys compare case-insensitively, matching the dictionary built by ReadTagsAsync,
                // so callers see the same lookup rules whether or not the probe succeeded.
                return new TagSnapshot(false, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), lifetime);
            }
        }

        private async Task<string> GetImdsTokenAsync(string baseUrl)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, baseUrl + "/latest/api/token"))
            {
                request.Headers.Add(TokenTtlHeader, TokenTtlSeconds);

                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        private async Task<string> ImdsGetAsync(string url, string token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add(TokenHeader, token);

                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        private async Task<Dictionary<string, string>> ReadTagsAsync(string baseUrl, string token)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string tagList;
            try
            {
                tagList = await ImdsGetAsync(baseUrl + "/latest/meta-data/tags/instance", token);
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // 404 means the instance has "Allow tags in instance metadata" disabled.
                // This is configuration, not a network failure, so it must not read as
                // "we are on-premise" — surface it once so the cause is actionable.
                if (!_tagsDisabledLogged)
                {
                    _tagsDisabledLogged = true;
                    _logger?.LogWarning(
                        "EC2 instance metadata tags are not available (IMDS returned 404 for " +
                        "/latest/meta-data/tags/instance). Enable \"Allow tags in instance metadata\" " +
                        "on the instance / launch template, and make sure the Auto Scaling Group tags " +
                        "are set to tag new instances. Cognito settings will fall back to the \"Cognito\" configuration section.");
                }

                return result;
            }

            // The tag list has one key per line; blank lines and keys that are only whitespace are
            // skipped, and an empty or null list gives an empty dictionary.
            foreach (string rawKey in (tagList ?? "")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = rawKey.Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Each tag needs its own request, so N tags cost N+1 calls, each with the full
                    // timeout.
                    string value = await ImdsGetAsync(baseUrl + "/latest/meta-data/tags/instance/" + key, token);
                    // Values are trimmed because trailing newlines or spaces would change the
                    // settings read from them.
                    result[key] = (value ?? "").Trim();
                }
                catch (Exception e)
                {
                    _logger?.LogDebug("Could not read EC2 instance tag '{Key}'. {Message}", key, e.Message);
                }
            }

            return result;
        }

        private readonly SemaphoreSlim _firstProbeLock = new SemaphoreSlim(1, 1);
        // Background-refresh guard. 0 = idle, 1 = a stale-while-revalidate refresh
        // is in flight; prevents a burst of expired-snapshot requests from spawning
        // a burst of redundant IMDS probes.
        private int _refreshing;
        /// <summary>
        /// These flags are plain bools written without a lock; a race between a first probe and a
        /// refresh can at most log the warning twice.
        /// </summary>
        private bool _failureLogged;
        private bool _tagsDisabledLogged;

        // The record is swapped atomically as a whole (never mutated in place), so
        // readers holding a reference keep a fully consistent snapshot. Coordinates
        // and identifiers therefore live on the same record as the tags rather than
        // in separately mutable caches.
        private class TagSnapshot
        {
            private readonly DateTime _expiresUtc;

            public TagSnapshot(bool isEc2Instance, IReadOnlyDictionary<string, string> tags, TimeSpan lifetime)
            {
                IsEc2Instance = isEc2Instance;
                Tags = tags;
                _expiresUtc = DateTime.UtcNow.Add(lifetime);
            }

            public bool IsEc2Instance { get; }
            public IReadOnlyDictionary<string, string> Tags { get; }
            /// <summary>
            /// These are settable only for object initializers at construction; the class comment's
            /// rule against changing a snapshot in place covers them too.
            /// </summary>
            public string Region { get; set; }
            public string AccountId { get; set; }
            public string InstanceId { get; set; }

            /// <summary>
            /// Compared against the UTC time at construction, so clock zone changes don't affect
            /// expiry.
            /// </summary>
            public bool IsExpired => DateTime.UtcNow >= _expiresUtc;
        }
    }

    public class AwsInstanceCoordinates
    {
        public string Region { get; set; }
        public string AccountId { get; set; }
        public string InstanceId { get; set; }
    }
}
