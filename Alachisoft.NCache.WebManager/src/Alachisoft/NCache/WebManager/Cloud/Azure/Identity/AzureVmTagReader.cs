using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Cloud.Azure.Identity
{
  /// <summary>
  /// Discovers whether this process runs on an Azure VM and reads the VM's
  /// ARM tags through IMDS (Instance Metadata Service).
  ///
  /// Off Azure, IMDS is unreachable: the probe fails fast, and the failure
  /// outcome is cached like a success so later calls skip a doomed network
  /// round-trip.
  /// </summary>
  public class AzureVmTagReader
  {
    private readonly EntraIdOptions _options;
    private readonly ILogger<AzureVmTagReader> _logger;
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _firstProbeLock = new SemaphoreSlim(1, 1);

    // Single-slot atomic snapshot: every read is a coherent set.
    private volatile TagSnapshot _snapshot;

    // CAS flag so at most one stale-while-revalidate refresh runs at a time.
    private int _refreshing;

    // Non-azure failures are logged at Warning once per process lifetime.
    private bool _failureLogged;

    public AzureVmTagReader(IOptions<EntraIdOptions> options, ILogger<AzureVmTagReader> logger)
    {
      _options = options.Value;
      _logger = logger;

      // UseProxy = false keeps Web Proxy Auto-Discovery off for the probe.
      var handler = new SocketsHttpHandler { UseProxy = false };
      _httpClient = new HttpClient(handler)
      {
        Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.ImdsTimeoutSeconds))
      };
    }

    public async Task<bool> IsAzureVmAsync()
    {
      TagSnapshot snapshot = await GetSnapshotAsync();
      return snapshot.IsAzureVm;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetTagsAsync()
    {
      TagSnapshot snapshot = await GetSnapshotAsync();
      return snapshot.Tags;
    }

    /// <summary>
    /// Subscription and resource-group coordinates of the current VM, or null
    /// when this process is not on an Azure VM.
    /// </summary>
    public async Task<AzureVmCoordinates> GetCoordinatesAsync()
    {
      TagSnapshot snapshot = await GetSnapshotAsync();
      // Both coordinates must be present, so a snapshot without them returns null even on an Azure
      // VM.
      if (snapshot.IsAzureVm
          && !string.IsNullOrEmpty(snapshot.SubscriptionId)
          && !string.IsNullOrEmpty(snapshot.ResourceGroupName))
      {
        return new AzureVmCoordinates
        {
          SubscriptionId = snapshot.SubscriptionId,
          ResourceGroupName = snapshot.ResourceGroupName
        };
      }
      return null;
    }

    private async Task<TagSnapshot> GetSnapshotAsync()
    {
      TagSnapshot current = _snapshot;
      if (current != null)
      {
        // Only the caller that flips _refreshing from 0 to 1 starts a refresh; everyone else,
        // including that caller, returns the stale snapshot at once instead of waiting on IMDS.
        if (current.IsExpired && Interlocked.CompareExchange(ref _refreshing, 1, 0) == 0)
        {
          _ = Task.Run(async () =>
          {
            try
            {
              // Passes the live snapshot so a failed refresh on an Azure VM keeps the last known
              // tags instead of flipping the host to non-Azure.
              TagSnapshot fresh = await ReadFromImdsAsync(_snapshot);
              _snapshot = fresh;
            }
            finally
            {
              // Reset in finally so a throwing refresh cannot leave the flag stuck at 1, which
              // would stop all later refreshes.
              Interlocked.Exchange(ref _refreshing, 0);
            }
          });
        }
        return current;
      }

      // First probe of the process: at most one IMDS request; concurrent
      // callers wait and re-read the published snapshot.
      await _firstProbeLock.WaitAsync();
      try
      {
        // Re-read under the lock: a caller that waited here finds the snapshot already published
        // by the first probe and skips a second request.
        current = _snapshot;
        if (current == null)
        {
          current = await ReadFromImdsAsync(null);
          _snapshot = current;
        }
        return current;
      }
      finally
      {
        _firstProbeLock.Release();
      }
    }

    private async Task<TagSnapshot> ReadFromImdsAsync(TagSnapshot previous)
    {
      // Clamped to at least one minute so a zero or negative setting cannot make every snapshot
      // expire immediately and refresh on each call.
      TimeSpan lifetime = TimeSpan.FromMinutes(Math.Max(1, _options.TagCacheMinutes));
      try
      {
        string url = _options.ImdsBaseUrl + "/metadata/instance/compute?api-version=" + _options.ImdsApiVersion;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Metadata", "true");

        using HttpResponseMessage response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        JObject compute = JObject.Parse(json);

        Dictionary<string, string> tags = ParseTags(compute);
        return new TagSnapshot(true, tags, lifetime)
        {
          SubscriptionId = (string)compute["subscriptionId"],
          ResourceGroupName = (string)compute["resourceGroupName"]
        };
      }
      catch (Exception ex)
      {
        // A failure only downgrades to non-Azure when no earlier probe succeeded; a VM that was
        // seen once stays an Azure VM.
        if (previous != null && previous.IsAzureVm)
        {
          _logger?.LogWarning(
            "IMDS probe failed on an Azure VM; keeping the last known tags. {Message}",
            ex.Message);
          // A new snapshot with a fresh lifetime, so a failing IMDS is retried at most once per
          // cache period rather than on every call.
          return new TagSnapshot(true, previous.Tags, lifetime)
          {
            SubscriptionId = previous.SubscriptionId,
            ResourceGroupName = previous.ResourceGroupName
          };
        }

        // Plain flag, not atomic: concurrent first failures could each log the warning.
        if (!_failureLogged)
        {
          _failureLogged = true;
          _logger?.LogWarning(
            "Azure IMDS is not reachable; Entra ID sign-in stays disabled (expected off Azure). {Message}",
            ex.Message);
        }
        else
        {
          _logger?.LogDebug("IMDS probe failed; treating environment as non-Azure. {Message}", ex.Message);
        }

        // The failure result is cached for the full lifetime, like a success, so off-cloud calls
        // skip the network until it expires.
        return new TagSnapshot(false, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), lifetime);
      }
    }

    private static Dictionary<string, string> ParseTags(JObject compute)
    {
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      // Entries with a null or empty name are skipped; a repeated name keeps the last value,
      // compared case-insensitively.
      if (compute["tagsList"] is JArray tagsList)
      {
        foreach (JToken token in tagsList)
        {
          string name = (string)token["name"];
          if (!string.IsNullOrEmpty(name))
          {
            result[name] = (string)token["value"] ?? "";
          }
        }
      }

      // Older API versions return tags as a "name:value;name2:value2" string.
      if (result.Count == 0 && compute["tags"] != null && compute["tags"].Type == JTokenType.String)
      {
        string tags = (string)compute["tags"];
        if (!string.IsNullOrEmpty(tags))
        {
          foreach (string pair in tags.Split(';'))
          {
            int separator = pair.IndexOf(':');
            if (separator > 0)
            {
              result[pair.Substring(0, separator).Trim()] = pair.Substring(separator + 1).Trim();
            }
          }
        }
      }

      return result;
    }

    private class TagSnapshot
    {
      private readonly DateTime _expiresUtc;

      public TagSnapshot(bool isAzureVm, IReadOnlyDictionary<string, string> tags, TimeSpan lifetime)
      {
        IsAzureVm = isAzureVm;
        Tags = tags;
        _expiresUtc = DateTime.UtcNow.Add(lifetime);
      }

      public bool IsAzureVm { get; }
      public IReadOnlyDictionary<string, string> Tags { get; }
      public string SubscriptionId { get; set; }
      public string ResourceGroupName { get; set; }
      public bool IsExpired => DateTime.UtcNow >= _expiresUtc;
    }
  }

  public class AzureVmCoordinates
  {
    public string SubscriptionId { get; set; }
    public string ResourceGroupName { get; set; }
  }
}
