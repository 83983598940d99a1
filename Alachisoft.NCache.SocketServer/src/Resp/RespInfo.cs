using System;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Renders <c>INFO [section …]</c> as a bulk string. The live numbers a
    /// monitoring tool reads first are true: the working set and the entry count
    /// come straight from the NCache cache, the client counts from the listener,
    /// the hit/miss tallies from the cache's own statistics, and process, uptime,
    /// CPU and memory from the host. Lines the store has no honest counterpart for
    /// (AOF rewrites, the replication offset, key expiry) are reported as the
    /// defaults a fresh Redis instance would use rather than as invented progress.
    /// </summary>
    internal static class RespInfo
    {
        private static readonly string Module = "RespInfo";

        private static readonly string Crlf = "\r\n";

        /// <summary>
        /// The counter powering total_commands_processed lives here, not on the
        /// connection: the connection is re-created on every reconnect, which would
        /// reset a count that has to be monotonic. Striped across processors — a
        /// single shared counter would make every command write one cache line and
        /// serialize them all.
        /// </summary>
        /// <remarks>
        /// One slot per logical CPU, rounded up to a power of two and capped at 128,
        /// so the stripe can be masked out. Slots sit 8 longs — one cache line —
        /// apart, keeping it one increment per command and one slot per line.
        /// </remarks>
        private static readonly long[] _commandsProcessedSlots = NewCommandSlots();

        /// <summary>_commandsProcessedSlots.Length is always a power of two, so the stripe can be masked out rather than divided out.</summary>
        private static readonly int _commandSlotMask = _commandsProcessedSlots.Length / 8 - 1;

        /// <summary>
        /// This is a const, so NewCommandSlots can use it inside a static initializer declared
        /// above it. The mask line divides by the literal 8, so the two values must change
        /// together. The mask is also initialized after the array and reads its length, so that
        /// declaration order must stay.
        /// </summary>
        private const int CommandSlotStride = 8;

        private static long[] NewCommandSlots()
        {
            int slotCount = 1;
            // This doubles up to the processor count and stops at 128. One processor gives 1 slot,
            // 6 give 8, and 200 give 128. The slot count is therefore always a power of two, which
            // the mask needs.
            while (slotCount < Environment.ProcessorCount && slotCount < 128)
            {
                slotCount <<= 1;
            }
            return new long[slotCount * CommandSlotStride];
        }

        /// <summary>A stable per-process run id: the same across reconnects, fresh after a restart.</summary>
        private static readonly string RunId = Guid.NewGuid().ToString("N");

        /// <summary>The sections a bare <c>INFO</c> returns. A monitoring tool asks for exactly these by default.</summary>
        private static readonly string[] Sections = { "server", "clients", "memory", "persistence", "stats", "replication", "cpu", "cluster", "keyspace" };

        /// <summary>Sums the stripes. Approximate under concurrent increments, never torn — a stat, not an account.</summary>
        private static long CommandsProcessed()
        {
            long total = 0;
            // Only the first long of each stride is a counter. The other seven are padding, so the
            // loop steps by the stride.
            for (int i = 0; i < _commandsProcessedSlots.Length; i += CommandSlotStride)
            {
                total += System.Threading.Interlocked.Read(ref _commandsProcessedSlots[i]);
            }
            return total;
        }

        /// <summary>
        /// Counts one command the session just executed. Dispatch calls this for every
        /// command, handled inline (INFO, PING, the handshake) or routed — which is the
        /// point of counting in one place.
        /// </summary>
        internal static void CountCommand()
        {
            // The stripe follows the current processor, so commands running on
            // different processors rarely fight over one slot.
            int slot = (System.Threading.Thread.GetCurrentProcessorId() & _commandSlotMask) * CommandSlotStride;
            // GetCurrentProcessorId can exceed the slot count when the count is capped at 128, so
            // the mask wraps it into range. With 6 processors there are 8 slots and the mask is 7,
            // so processor 5 increments index 5 * 8 = 40.
            System.Threading.Interlocked.Increment(ref _commandsProcessedSlots[slot]);
        }

        /// <summary>
        /// Builds the reply. With no arguments — or an argument of <c>all</c>,
        /// <c>everything</c> or <c>default</c> — every section is rendered; otherwise only the named
        /// sections, so <c>INFO memory</c> is a short reply rather than the whole
        /// table. An unknown section name is ignored, as Redis ignores it.
        /// </summary>
        public static RespCommandOutcome Write(RespRequest request, RespWriter writer, string cacheName, int respPort, RespCacheGateway gateway, bool clusterEnabled, RespCommandDispatcher dispatcher)
        {
            HashSet<string> wanted = Select(request);
            StringBuilder sb = new StringBuilder();

            // The loop walks the fixed list rather than the request. Output therefore always
            // follows the Sections order, repeated names print once, and unknown names never reach
            // Append. If only unknown names are asked for, the reply is an empty bulk string.
            foreach (string section in Sections)
            {
                if (wanted.Contains(section))
                {
                    Append(sb, section, cacheName, respPort, gateway, clusterEnabled, dispatcher);
                }
            }

            writer.WriteBulkString(sb.ToString());
            return RespCommandOutcome.Continue;
        }

        /// <summary>The requested sections: all of them for a bare INFO or an argument of <c>all</c>/<c>everything</c>/<c>default</c>, otherwise the arguments themselves.</summary>
        private static HashSet<string> Select(RespRequest request)
        {
            // Matching ignores case, so "MEMORY" selects the same section as "memory". The switch
            // in Append still sees only the lowercase names from Sections.
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A bare INFO selects every section.
            if (request.ArgCount == 0)
            {
                foreach (string section in Sections)
                {
                    wanted.Add(section);
                }
                return wanted;
            }

            for (int i = 0; i < request.ArgCount; i++)
            {
                // A null argument becomes an empty name, which matches no section and is dropped.
                string name = Text(request.GetArg(i));
                if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "everything", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "default", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string section in Sections)
                    {
                        wanted.Add(section);
                    }
                    continue;
                }
                wanted.Add(name);
            }
            return wanted;
        }

        private static void Append(StringBuilder sb, string section, string cacheName, int respPort, RespCacheGateway gateway, bool clusterEnabled, RespCommandDispatcher dispatcher)
        {
            // Every section ends with CRLF, so this extra CRLF leaves a blank line between
            // sections. The first section gets no leading blank line.
            if (sb.Length > 0)
            {
                sb.Append(Crlf);
            }

            switch (section)
            {
                case "server":
                    Server(sb, cacheName, respPort, clusterEnabled);
                    break;
                case "clients":
                    Clients(sb, dispatcher);
                    break;
                case "memory":
                    Memory(sb, gateway);
                    break;
                case "persistence":
                    Persistence(sb);
                    break;
                case "stats":
                    Stats(sb, gateway, dispatcher);
                    break;
                case "replication":
                    Replication(sb);
                    break;
                case "cpu":
                    Cpu(sb);
                    break;
                case "cluster":
                    Cluster(sb, clusterEnabled);
                    break;
                case "keyspace":
                    Keyspace(sb, gateway);
                    break;
            }
        }

        private static void Server(StringBuilder sb, string cacheName, int respPort, bool clusterEnabled)
        {
            sb.Append("# Server").Append(Crlf);
            Line(sb, "redis_version", "6.2.0");
            Line(sb, "ncache_version", RespHandshakeCommands.NCacheVersion);
            Line(sb, "ncache_cache_name", cacheName);
            Line(sb, "redis_mode", clusterEnabled ? "cluster" : "standalone");
            Line(sb, "os", Environment.OSVersion.ToString());
            // This reads 64 in a 64-bit process and 32 in a 32-bit one.
            Line(sb, "arch_bits", (IntPtr.Size * 8).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A process id that cannot be read is reported as 0.
            Line(sb, "process_id", Num(ProcessId()));
            Line(sb, "run_id", RunId);
            Line(sb, "tcp_port", Num(respPort));

            long uptime = UptimeSeconds();
            Line(sb, "uptime_in_seconds", Num(uptime));
            // Integer division truncates, so 90000 s reports 1 day.
            Line(sb, "uptime_in_days", Num(uptime / 86400));
        }

        private static void Clients(StringBuilder sb, RespCommandDispatcher dispatcher)
        {
            sb.Append("# Clients").Append(Crlf);
            Line(sb, "connected_clients", Num(Ask(dispatcher.ConnectedClientsProvider)));

            // This is the same fallback Ask gives the long providers: no provider or a throwing
            // provider reads as zero.
            int max = 0;
            Func<int> provider = dispatcher.MaxConnectionsProvider;
            if (provider != null)
            {
                try
                { max = provider(); }
                catch
                { max = 0; }
            }
            Line(sb, "maxclients", Num(max));
            // Blocked clients are not summed here, so the figure reported is zero.
            Line(sb, "blocked_clients", "0");
        }

        private static void Memory(StringBuilder sb, RespCacheGateway gateway)
        {
            sb.Append("# Memory").Append(Crlf);

            // The cache's own working-set estimate.
            long used = gateway == null ? 0 : gateway.GetCacheSize();
            Line(sb, "used_memory", Num(used));
            Line(sb, "used_memory_human", Human(used));

            // Both values stay zero if the process cannot be read. Their lines are still written,
            // so the layout never changes.
            long rss = 0, peak = 0;
            try
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                rss = process.WorkingSet64;
                peak = process.PeakWorkingSet64;
            }
            catch (Exception cEx)
            {
                RespLog.Detail("RespInfo.Memory", cEx.Message);
            }
            Line(sb, "used_memory_rss", Num(rss));
            Line(sb, "used_memory_peak", Num(peak));

            Alachisoft.NCache.Caching.Statistics.CacheStatistics stats = gateway == null ? null : gateway.GetStatistics();
            // Without a gateway or statistics, maxmemory reads 0 and its human form reads "0B".
            long max = stats == null ? 0 : stats.MaxSize;
            Line(sb, "maxmemory", Num(max));
            Line(sb, "maxmemory_human", Human(max));
            // The cache reports one figure, not a per-policy breakdown.
            Line(sb, "maxmemory_policy", "noeviction");
            Line(sb, "mem_allocator", "dotnet");
        }

        private static void Persistence(StringBuilder sb)
        {
            sb.Append("# Persistence").Append(Crlf);
            Line(sb, "loading", "0");
            Line(sb, "rdb_changes_since_last_save", "0");
            Line(sb, "rdb_bgsave_in_progress", "0");
            Line(sb, "rdb_last_save_time", "0");
            Line(sb, "rdb_last_bgsave_status", "ok");
            Line(sb, "aof_enabled", "0");
            Line(sb, "aof_rewrite_in_progress", "0");
            // The cache is an in-memory store; there is no append-only log to report.
            Line(sb, "aof_last_bgrewrite_status", "ok");
            Line(sb, "aof_last_write_status", "ok");
        }

        private static void Stats(StringBuilder sb, RespCacheGateway gateway, RespCommandDispatcher dispatcher)
        {
            sb.Append("# Stats").Append(Crlf);
            Line(sb, "total_connections_received", Num(Ask(dispatcher.ConnectionsReceivedProvider)));
            Line(sb, "total_commands_processed", Num(CommandsProcessed()));

            // Served from this member's own point of view, not a cluster-wide sum.
            Alachisoft.NCache.Caching.Statistics.CacheStatistics cacheStats = gateway == null ? null : gateway.GetLocalStatistics();
            // Null statistics report zero hits and misses instead of omitting the lines.
            Line(sb, "keyspace_hits", Num(cacheStats == null ? 0 : cacheStats.HitCount));
            Line(sb, "keyspace_misses", Num(cacheStats == null ? 0 : cacheStats.MissCount));
            Line(sb, "expired_keys", "0");
            Line(sb, "evicted_keys", "0");
            Line(sb, "rejected_connections", Num(Ask(dispatcher.RejectedConnectionsProvider)));
        }

        private static void Replication(StringBuilder sb)
        {
            sb.Append("# Replication").Append(Crlf);
            // A cache has no master/slave role and no replication offset.
            Line(sb, "role", "master");
            Line(sb, "connected_slaves", "0");
            Line(sb, "master_repl_offset", "0");
        }

        private static void Cpu(StringBuilder sb)
        {
            sb.Append("# CPU").Append(Crlf);

            double sysCpu = 0, userCpu = 0, sysMain = 0, userMain = 0;
            try
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                // Each time is read in its own try, so one unreadable value leaves the others
                // intact and reads as zero itself.
                try
                {
                    sysCpu = process.PrivilegedProcessorTime.TotalSeconds;
                }
                catch
                {
                }
                try
                {
                    userCpu = process.UserProcessorTime.TotalSeconds;
                }
                catch
                {
                }

                // Main thread: the one started first.
                System.Diagnostics.ProcessThread mainThread = MainThread(process);
                if (mainThread != null)
                {
                    try
                    {
                        sysMain = mainThread.PrivilegedProcessorTime.TotalSeconds;
                    }
                    catch
                    {
                    }
                    try
                    {
                        userMain = mainThread.UserProcessorTime.TotalSeconds;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception cEx)
            {
                RespLog.Detail("RespInfo.Cpu", cEx.Message);
            }

            Line(sb, "used_cpu_sys", Seconds(sysCpu));
            Line(sb, "used_cpu_user", Seconds(userCpu));
            Line(sb, "used_cpu_sys_children", Seconds(0));
            Line(sb, "used_cpu_user_children", Seconds(0));
            Line(sb, "used_cpu_sys_main_thread", Seconds(sysMain));
            Line(sb, "used_cpu_user_main_thread", Seconds(userMain));
        }

        private static System.Diagnostics.ProcessThread MainThread(System.Diagnostics.Process process)
        {
            System.Diagnostics.ProcessThread best = null;
            DateTime earliest = DateTime.MaxValue;
            try
            {
                foreach (System.Diagnostics.ProcessThread thread in process.Threads)
                {
                    DateTime start;
                    try
                    {
                        // Threads whose start time throws are skipped rather than failing the
                        // scan.
                        start = thread.StartTime;
                    }
                    catch
                    {
                        continue;
                    }
                    // The comparison is strict, so on a tie the first thread enumerated is kept.
                    if (start < earliest)
                    {
                        earliest = start;
                        best = thread;
                    }
                }
            }
            catch (Exception cEx)
            {
                RespLog.Detail("RespInfo.MainThread", cEx.Message);
            }
            return best;
        }

        private static void Cluster(StringBuilder sb, bool clusterEnabled)
        {
            sb.Append("# Cluster").Append(Crlf);
            Line(sb, "cluster_enabled", clusterEnabled ? "1" : "0");
        }

        private static void Keyspace(StringBuilder sb, RespCacheGateway gateway)
        {
            sb.Append("# Keyspace").Append(Crlf);
            long count = gateway == null ? 0 : gateway.LocalKeyCount();
            // A zero count, a failed count or a missing gateway writes only the header, with no
            // db0 line.
            if (count <= 0)
            {
                return;
            }
            // One logical database; expiry is not modelled, so it reads as no TTLs.
            sb.Append("db0:keys=").Append(Num(count)).Append(",expires=0,avg_ttl=0").Append(Crlf);
        }

        private static void Line(StringBuilder sb, string name, string value)
        {
            // Each field is one "name:value" line ending in CRLF, for example "tcp_port:6379".
            sb.Append(name).Append(':').Append(value).Append(Crlf);
        }

        private static string Num(long value)
        {
            // Invariant culture keeps the output to plain ASCII digits with no group separators,
            // whatever the host locale.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Seconds(double value)
        {
            // Six fixed decimals in invariant culture, so 1.5 prints as "1.500000" with a dot in
            // every locale.
            return value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Human(long bytes)
        {
            // The thresholds are 1024, 1024² and 1024³. For example, 1536 gives "1.50K",
            // 1073741824 gives "1.00G", and 1023 gives "1023B".
            if (bytes >= 1073741824L)
            {
                return ((double)bytes / 1073741824.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "G";
            }
            if (bytes >= 1048576L)
            {
                return ((double)bytes / 1048576.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "M";
            }
            if (bytes >= 1024L)
            {
                return ((double)bytes / 1024.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "K";
            }
            return Num(bytes) + "B";
        }

        private static long Ask(Func<long> provider)
        {
            if (provider == null)
            {
                return 0;
            }
            try
            { return provider(); }
            catch
            { return 0; }
        }

        /// <summary>The current process id, or zero when it cannot be read.</summary>
        private static int ProcessId()
        {
            try
            { return System.Diagnostics.Process.GetCurrentProcess().Id; }
            catch
            { return 0; }
        }

        private static long UptimeSeconds()
        {
            try
            {
                TimeSpan uptime = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                // A negative span, as after a clock change, reads as zero. The cast drops
                // fractional seconds, so 90.9 s reports 90.
                return uptime.Ticks > 0 ? (long)uptime.TotalSeconds : 0;
            }
            catch
            { return 0; }
        }

        private static string Text(byte[] raw)
        {
            // A null argument decodes to an empty string instead of throwing.
            return raw == null ? string.Empty : System.Text.Encoding.UTF8.GetString(raw);
        }
    }
}
