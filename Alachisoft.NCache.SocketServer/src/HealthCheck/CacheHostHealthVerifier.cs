/*
 * Checks the cache hosts recorded in CacheServer.s_caches, once per call to Verify, and folds the
 * results into one HealthCheckReport. Verify re-reads the address to dial, takes a sorted snapshot
 * of the hosts, drops sessions for caches that have gone, then probes each host in turn: process
 * liveness first, then a management-port round trip, then a one-time uptime read. Management
 * proxies are kept in _sessions across calls and reused while a host's process id and port stay
 * the same. Each remote call runs through RunWithTimeout, so none blocks longer than
 * ManagementProbeTimeout. _sessions has no locking, so Verify and Close must not run at the same
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.RPC;

namespace Alachisoft.NCache.SocketServer.HealthCheck
{
  public sealed class CacheHostHealthVerifier
  {
    /// <summary>
    /// Address that new management sessions dial, set by ResolveEndpoints at the start of every
    /// Verify. Sessions already open keep the address they were built with, because reuse compares
    /// only the process id and the port.
    /// </summary>
    private IPAddress _clusterIp;

    /// <summary>
    /// Longest a management-port round trip may take before the port is treated as not answering.
    /// The probe imposes this bound itself. See <see cref="HealthMonitor"/>.
    /// </summary>
    public static readonly TimeSpan ManagementProbeTimeout = TimeSpan.FromSeconds(8);

    // One management-port proxy per cache, kept across verification cycles rather than rebuilt
    // every cycle.
    private readonly Dictionary<string, HostSession> _sessions =
        new Dictionary<string, HostSession>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The report starts healthy and turns unhealthy on the first failing host or on any exception,
    /// but every host's result is still collected. The finally block stamps ProbeMs onto the same
    /// report object after the return value is chosen, so callers see the timing on both the normal
    /// path and the failure path.
    /// </summary>
    public HealthCheckReport Verify()
    {
      HealthCheckReport report = new HealthCheckReport { ObservedUtc = DateTime.UtcNow, Healthy = true };
      Stopwatch timer = Stopwatch.StartNew();

      try
      {
        ResolveEndpoints();

        List<CacheHostEndpoint> hosts = GetRunningCacheHosts();
        PruneSessions(hosts);

        foreach (CacheHostEndpoint host in hosts)
        {
          CacheHostHealth health = Probe(host);
          report.CacheHosts.Add(health);

          // Only the first unhealthy host in sorted order names the report error. For example, if
          // caches "b" and "A" both fail, the error starts with "A".
          if (!health.Healthy && report.Error == null)
          {
            report.Healthy = false;
            report.Error = host.CacheId + (health.Error == null ? "" : " : " + health.Error);
          }
        }

        return report;
      }
      catch (Exception e)
      {
        // Any exception, such as one from reading the cache table, fails the whole report, and the
        // hosts already probed stay in CacheHosts.
        report.Healthy = false;
        report.Error = "Health verification failed: " + e.Message;
        NCacheServiceLogger.LogError("Health check: verification failed. " + e);
        return report;
      }
      finally
      {
        report.ProbeMs = timer.ElapsedMilliseconds;
      }
    }

    private void ResolveEndpoints()
    {
      IPAddress clusterIp = null;
      // A failure to read the configured cluster IP is treated the same as no cluster IP being
      // set.
      try
      {
        clusterIp = ServiceConfiguration.BindToClusterIP;
      }
      catch (Exception)
      {
        // No cluster IP is configured.
      }

      _clusterIp = clusterIp ?? IPAddress.Loopback;
    }

    private static List<CacheHostEndpoint> GetRunningCacheHosts()
    {
      List<CacheHostEndpoint> hosts = new List<CacheHostEndpoint>();

      Hashtable caches = CacheServer.s_caches;
      if (caches == null) return hosts;

      // The table is copied under its SyncRoot and the copy is used from here on. The lock is held
      // only for the copy, not during the probes that follow, and enumerating a Hashtable that
      // changes mid-loop would throw.
      List<DictionaryEntry> snapshot = new List<DictionaryEntry>();
      lock (caches.SyncRoot)
      {
        foreach (DictionaryEntry entry in caches)
          snapshot.Add(entry);
      }

      foreach (DictionaryEntry entry in snapshot)
      {
        CacheInfo info = entry.Value as CacheInfo;
        // Entries without a CacheInfo or without a positive process id have no host process to
        // check, so they are left out of the report.
        if (info == null || info.CacheProcessId <= 0) continue;

        // The id comes from the table key, falling back to CacheName and then to CacheProps.Name.
        // An entry with none of these is skipped.
        string id = entry.Key as string;
        if (string.IsNullOrEmpty(id))
          id = info.CacheName;
        if (string.IsNullOrEmpty(id) && info.CacheProps != null)
          id = info.CacheProps.Name;
        if (string.IsNullOrEmpty(id)) continue;

        hosts.Add(new CacheHostEndpoint
        {
          CacheId = id,
          ProcessId = info.CacheProcessId,
          ManagementPort = info.ManagementPort,
        });
      }

      // Sorting by id, ignoring case, fixes the host order in the report and decides which failing
      // host names the report error.
      hosts.Sort((a, b) => string.Compare(a.CacheId, b.CacheId, StringComparison.OrdinalIgnoreCase));
      return hosts;
    }

    private CacheHostHealth Probe(CacheHostEndpoint host)
    {
      CacheHostHealth health = new CacheHostHealth { CacheId = host.CacheId, ProcessId = host.ProcessId, ManagementPort = host.ManagementPort };
      Stopwatch timer = Stopwatch.StartNew();

      try
      {
        string processError;
        health.ProcessRunning = IsProcessRunning(host.ProcessId, out processError);
        if (!health.ProcessRunning)
        {
          // A process that is gone means any cached proxy points at a dead host. Dropping it makes
          // the next cycle dial afresh instead of reusing it.
          DropSession(host.CacheId);
          health.Error = processError;
          return health;
        }

        bool cacheRunning;
        int attempts;
        string managementError;
        health.ManagementPortHealthy = ProbeManagementPort(host, out cacheRunning, out attempts, out managementError);

        string upTimeError;
        // The uptime is read after the management probe so it can use the session that probe just
        // kept or stored. When that probe failed there is normally no session, so SinceUtc stays
        // DateTime.MinValue, which WriteJson leaves out.
        health.SinceUtc = ProbeGetUpTime(host, out upTimeError);

        health.CacheRunning = cacheRunning;
        health.Attempts = attempts;

        // A management failure takes precedence over the cache-running flag, which is false in
        // that case anyway.
        if (!health.ManagementPortHealthy)
        {
          health.Error = managementError;
          return health;
        }

        if (!cacheRunning)
        {
          health.Error = "cache host reports the cache is not running";
          return health;
        }

        return health;
      }
      finally
      {
        // Set in finally so LastProbeMs also covers the early returns.
        health.LastProbeMs = timer.ElapsedMilliseconds;
      }
    }

    /// <summary>
    /// Best-effort read of when the cache came up, through the session's already-open proxy.
    /// The round trip is bounded like the health probe's own. The timestamp is fetched once per
    /// session and held for the session's life.
    /// </summary>
    private DateTime ProbeGetUpTime(CacheHostEndpoint host, out string error)
    {
      error = null;

      HostSession session = null;
      if (!_sessions.TryGetValue(host.CacheId, out session))
        return DateTime.MinValue;   // No live session to ask.

      // DateTime.MinValue means the uptime has not been fetched yet. Once a read returns
      // statistics, later cycles return the held value without a round trip. A failed or timed-out
      // read leaves the value at MinValue, so the next cycle tries again.
      if (session.UpSince == DateTime.MinValue)
      {
        CacheStatistics statistics = null;
        if (RunWithTimeout(session, delegate { statistics = session.Proxy.GetStatistics(host.CacheId); }, out error)
            && statistics != null)
          session.UpSince = statistics.UpTime;
      }

      return session.UpSince;
    }

    private static bool IsProcessRunning(int processId, out string error)
    {
      error = null;
      if (processId <= 0) return true;   // No process to check.

      try
      {
        // GetProcessById throws ArgumentException when no process has that id, which is reported
        // below as "not running". A process that still has an entry but has exited is caught by
        // HasExited.
        using (Process process = Process.GetProcessById(processId))
        {
          if (process.HasExited)
          {
            error = "cache host process " + processId + " has exited";
            return false;
          }
        }

        return true;
      }
      catch (ArgumentException)
      {
        error = "cache host process " + processId + " is not running";
        return false;
      }
      catch (Exception)
      {
        // Cannot tell (e.g. no permission to query the process) - do not fail on that alone, the
        // management-port probe that follows gives the definitive answer.
        return true;
      }
    }

    /// <summary>
    /// cacheRunning means something only when this returns true. attempts is 1 when an existing
    /// session answered or no session existed, and 2 when an existing session was dropped and a
    /// fresh one was tried.
    /// </summary>
    private bool ProbeManagementPort(CacheHostEndpoint host, out bool cacheRunning, out int attempts, out string error)
    {
      cacheRunning = false;
      attempts = 1;
      error = null;

      // Without a port nothing can be dialed, so this fails without touching any session.
      if (host.ManagementPort <= 0)
      {
        error = "management port of the cache host is not known";
        return false;
      }

      HostSession session;

      if (_sessions.TryGetValue(host.CacheId, out session))
      {
        bool reused = false;
        bool running = false;

        // Reuse requires the process id and the port to match what the session was built for, so a
        // restarted host is never probed through its old channel. The IsRunning round trip then
        // proves that the channel still answers.
        if (session.ProcessId == host.ProcessId && session.ManagementPort == host.ManagementPort &&
            RunWithTimeout(session,
                           delegate { running = session.Proxy.IsRunning(host.CacheId); },
                           out error))
        {
          reused = true;
        }

        if (!reused)
        {
          // Changed process or port, or the round trip failed: forget the session and prove the
          // endpoint from scratch on a fresh channel.
          DropSession(host.CacheId);
          // The error from the failed reuse is replaced by the outcome of the fresh attempt, so a
          // successful fresh dial reports no error.
          attempts = 2;
        }
        else
        {
          cacheRunning = running;
          return true;
        }
      }

      HostSession fresh;
      try
      {
        // The proxy constructor can throw. That counts as a port failure, and there is nothing to
        // dispose.
        fresh = new HostSession(host.ProcessId, host.ManagementPort, _clusterIp.ToString());
      }
      catch (Exception e)
      {
        error = "management port " + host.ManagementPort + " failed: " + e.Message;
        return false;
      }

      string reportedName = null;
      bool isRunning = false;

      // Initialize, the Initialized check, the timeout setting and both queries run as one bounded
      // call, so a hang in any of them costs at most ManagementProbeTimeout in total.
      if (!RunWithTimeout(fresh, delegate
      {
        fresh.Proxy.Initialize(null, null, null);

        if (!fresh.Proxy.Initialized)
          throw new Exception("management channel could not be initialized");

        // Gives the proxy's own requests the same bound: 8 seconds becomes 8000 ms.
        fresh.Proxy.RequestTimedout = (int)ManagementProbeTimeout.TotalMilliseconds;

        // Identifies the cache agent managing exactly this cache.
        reportedName = fresh.Proxy.GetCacheName(host.ManagementPort);
        isRunning = fresh.Proxy.IsRunning(host.CacheId);
      }, out error))
      {
        // A session that failed to initialize or to answer is never stored.
        fresh.Dispose();
        return false;
      }
      else if (!string.Equals(reportedName, host.CacheId, StringComparison.OrdinalIgnoreCase))
      {
        // The name comparison ignores case, like the session keys. A different name means the port
        // is serving another cache, so the session is discarded and never reused for this cache.
        fresh.Dispose();
        error = "management port " + host.ManagementPort + " answered for cache '" + reportedName + "' instead of '" + host.CacheId + "'";
        return false;
      }
      else
      {
        // A session is stored only after both checks pass, so any session that is later reused has
        // proven its identity once.
        _sessions[host.CacheId] = fresh;
        cacheRunning = isRunning;
        return true;
      }
    }

    /// <summary>
    /// Runs one blocking management round trip on a separate task, bounded by
    /// <see cref="ManagementProbeTimeout"/>. A call that does not come back in time gets its
    /// session disposed.
    /// </summary>
    private static bool RunWithTimeout(HostSession session, Action call, out string error)
    {
      error = null;

      // The delegate runs on the thread pool. It is not cancelled on timeout; disposing the
      // session is the only action taken against it.
      Task task = Task.Run(call);
      bool done;
      try
      {
        // Wait returns false on timeout and throws AggregateException when the call itself threw
        // in time. GetBaseException unwraps this to the call's own exception.
        done = task.Wait(ManagementProbeTimeout);
      }
      catch (AggregateException e)
      {
        error = "management port " + session.ManagementPort + " failed: " + e.GetBaseException().Message;
        return false;
      }

      if (!done)
      {
        session.Dispose();
        error = "management port " + session.ManagementPort + " did not respond within " +
                ManagementProbeTimeout.TotalSeconds + " seconds";
        return false;
      }

      return true;
    }

    /// <summary>
    /// Forgets one cache's management session and disposes it. The next probe dials a fresh one.
    /// </summary>
    private void DropSession(string cacheId)
    {
      HostSession session;
      if (_sessions.TryGetValue(cacheId, out session))
      {
        // The session is removed before it is disposed, so this path never leaves a disposed
        // session in the map.
        _sessions.Remove(cacheId);
        session.Dispose();
      }
    }

    private void PruneSessions(List<CacheHostEndpoint> hosts)
    {
      if (_sessions.Count == 0) return;

      HashSet<string> running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (CacheHostEndpoint host in hosts)
        running.Add(host.CacheId);

      // Ids are collected first because removing from the dictionary while enumerating its keys
      // throws.
      List<string> stale = new List<string>();
      foreach (string cacheId in _sessions.Keys)
      {
        // A session whose cache has left the table is dropped, so its proxy is not kept open for a
        // host that is no longer tracked.
        if (!running.Contains(cacheId))
          stale.Add(cacheId);
      }

      foreach (string cacheId in stale)
        DropSession(cacheId);
    }

    /// <summary>Closes every remaining management session.</summary>
    public void Close()
    {
      // After this the map is empty, and a later Verify would dial new sessions.
      foreach (HostSession session in _sessions.Values)
        session.Dispose();

      _sessions.Clear();
    }

    /// <summary>
    /// Identity of one host, taken from the cache table for a single cycle.
    /// </summary>
    private sealed class CacheHostEndpoint
    {
      public string CacheId;
      public int ProcessId;
      public int ManagementPort;
    }

    /// <summary>One cache's management-port channel.</summary>
    private sealed class HostSession : IDisposable
    {
      /// <summary>
      /// The process id and port this session was built for, compared with the current values
      /// before reuse.
      /// </summary>
      public readonly int ProcessId;
      public readonly int ManagementPort;
      public readonly RemoteCacheServer Proxy;
      public DateTime UpSince;                      // Cache uptime, fetched once per session.

      public HostSession(int processId, int managementPort, string server)
      {
        ProcessId = processId;
        ManagementPort = managementPort;
        Proxy = new RemoteCacheServer(server, managementPort);
        // MinValue marks the uptime as not fetched yet.
        UpSince = DateTime.MinValue;
      }

      public void Dispose()
      {
        // Errors from disposing are swallowed, so dropping a broken or already-disposed session
        // cannot fail a probe.
        try { Proxy.Dispose(); }
        catch (Exception) { }
      }
    }
  }
}
