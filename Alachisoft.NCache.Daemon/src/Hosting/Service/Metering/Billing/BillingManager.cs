using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.HostingService.Metering.Misc;
using Alachisoft.NCache.Hosting.Service.Metering.Providers;
using Alachisoft.NCache.Hosting.Service.Metering.Testing;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Hosting.Service.Metering.Kubernetes;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;

namespace Alachisoft.NCache.Hosting.Service.Metering.Billing
{
    /// <summary>
    /// Drives hourly usage metering: reports each due hour, persists progress in a store, and
    /// raises StopCachesRequested when no report succeeds within the grace window.
    /// </summary>
    public sealed class BillingManager
    {
        /// <summary>
        /// Raised with a reason when startup fails or the grace window expires; subscribers are
        /// expected to stop the caches.
        /// </summary>
        public event Action<string> StopCachesRequested;


        /// <summary>
        /// If still null when Start runs, a store is created from the config; a null store makes
        /// SaveUsageReport skip the write.
        /// </summary>
        internal Kubernetes.IUsageReportingStore _usageReortingStore;

        /// <summary>
        /// Guards ticks, Stop and IsBillingHalted; OnTimerTick only tries to take it, so a tick
        /// that finds it held is skipped, not queued.
        /// </summary>
        private readonly object billingObject = new object();

        private BillingConfig _config;
        private IBillingProvider _provider;
        private BillingContext _context;

        private Timer _timer;

        internal Usage.IUsageReporter _reporter = new HttpUsageReporter();

        private UsageMarker _marker;

        //cache pod started time
        private DateTime _startupUtc;

        //time of the last successful usage report
        private DateTime _lastSuccessUtc;

        //last succesfully reported hour
        private DateTime _lastReportedHourUtc;

        //billing will be halted if no report succeeds within the grace window
        //all caches will be stopped in this case
        private bool _halted = false;

        private bool _lastReportSucceeded;

        private DateTime _reportDay;

        /// <summary>
        /// Outcomes collected for the daily report; replaced with a new list after each flush, so a
        /// sent report keeps its own list.
        /// </summary>
        private List<MeterResult> _today = new List<MeterResult>();

        private const int MaxAttempts = 3;

        private const int EventCategory = 1050;

        public Kubernetes.IUsageReportingStore ConfigMapStore
        {
            get { return _usageReortingStore; }
            set { _usageReortingStore = value; }
        }

        /// <summary>
        /// Replaceable so tests can control time; every timing decision reads through it.
        /// </summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        public Usage.IUsageReporter UsageReporter
        {
            get
            {
                return _reporter;
            }
            set
            {
                _reporter = value;
            }
        }


        public IBillingProvider BillingProvider
        {
            get
            {
                return _provider;
            }
            set
            {
                _provider = value;
            }
        }

        public BillingConfig BillingConfig
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }
        public BillingContext BillingContext
        {
            get
            {
                return _context;
            }
            set
            {
                _context = value;
            }
        }

        public BillingManager() { }

        public bool IsBillingHalted
        {
            get
            {
                lock (billingObject)
                {
                    return _halted;
                }
            }
        }

        public void Start()
        {
            try
            {
                // A config or provider set before Start is kept, which lets tests inject their
                // own.
                _config = _config ?? BillingConfigLoader.Load();

                if (_config.IsHourly == false)
                    throw new PlatformNotSupportedException("Not an hourly environment");//throw to avoid confusing log messages at different places in case of not hourly environment

                _provider = _provider ?? BillingProviderFactory.Create(_config);

                _context = _provider.Initialize(_config);

                _usageReortingStore = _usageReortingStore ?? UsageReportStoreProviderFactory.Create(_config);
            }
            catch (Exception ex)
            {
                // Only PlatformNotSupportedException escapes; any other startup error stops caches
                // and returns without starting the timer.
                if (ex is PlatformNotSupportedException) throw ex;

                AppUtil.LogEvent("BillingManager.Start() : " + ex.ToString(), EventLogEntryType.Warning, 1, EventCategory);

                //assume that losing an hour-block of client is failing a billing audit in future
                //in this case stop all caches in that kubernetes pod
                StopCachesRequested?.Invoke(ex.Message);

                Stop();

                return;
            }

            DateTime now = this.Clock();

            _marker = this.ReadUsageReport();

            if (_marker != null)
            {
                AppUtil.LogEvent("BillingManager.Start() : " + $"crrent time : {now}", EventLogEntryType.Information, 3, EventCategory);
                AppUtil.LogEvent("BillingManager.Start() : " + $"_marker.StartupTimeUtc : {_marker.StartupTimeUtc} :: _marker.LastSuccessUtc : {_marker.LastSuccessUtc} :: _marker.LastReportedHourUtc{_marker.LastReportedHourUtc}", EventLogEntryType.Information, 3, EventCategory);


                AppUtil.LogEvent("BillingManager.Start() : " + "Received data from usage marker : " + _marker.ToString(), EventLogEntryType.Information, 3, EventCategory);
            }
            else
            {
                AppUtil.LogEvent("BillingManager.Start() : " + "No existing usage marker was found. Initializing a new marker.", EventLogEntryType.Information, 3, EventCategory);
            }

            // A default value in the marker counts as missing, so a fresh start uses now and gets
            // a full grace window.
            _startupUtc = _marker != null && _marker.StartupTimeUtc != default ? _marker.StartupTimeUtc : now;

            _lastSuccessUtc = _marker != null && _marker.LastSuccessUtc != default ? _marker.LastSuccessUtc : now;
            // MinValue means nothing has been reported yet; HoursToReport then reports only the
            // current hour.
            _lastReportedHourUtc = _marker != null ? _marker.LastReportedHourUtc : DateTime.MinValue;
            _reportDay = now.Date;

            // Checked before the timer starts, so a restart after a long outage halts at once
            // rather than waiting for the first tick.
            if ((now - _lastSuccessUtc) > _config.GraceWindow)
                Halt("resumed past grace window; unreported since " + _lastSuccessUtc.ToString("o"));
            else
                AppUtil.LogEvent("BillingManager.Start() : "+"HEALTHY: resumed within grace window; last success "
                    + (now - _lastSuccessUtc) + " ago (at " + _lastSuccessUtc.ToString("o") + "), grace window " + _config.GraceWindow + ".",
                    EventLogEntryType.Information, 3, EventCategory);

            try
            {
                // Writes the marker immediately so a start time is recorded even if no hour is
                // ever reported.
                this.SaveUsageReport();
            }
            catch (Exception) { }

            // First tick after 5 minutes, then every MeterInterval.
            _timer = new Timer(_ => this.OnTimerTick(), null,
                               TimeSpan.FromMinutes(5), _config.MeterInterval);

            string msg = "started model=" + _provider.Name + " halted=" + _halted;
            AppUtil.LogEvent("BillingManager.Start() : " + msg, EventLogEntryType.Information, 3, EventCategory);
        }

        /// <summary>
        /// Saves the marker under the lock, so it cannot interleave with a running tick; save
        /// errors are swallowed.
        /// </summary>
        public void Stop()
        {
            try { if (_timer != null) _timer.Dispose(); } catch { }
            lock(billingObject)
            {
                try
                {
                    SaveUsageReport();
                    return;
                }
                catch
                {
                    return;
                }
            }
        }

        private void OnTimerTick()
        {
            // Skips this tick if one is still running, for example while ReportHour sleeps between
            // retries.
            if (!Monitor.TryEnter(billingObject))
                return;
            try { this.Tick(); }
            catch (Exception ex) { AppUtil.LogEvent("BillingManager.Start() : tick error (swallowed): " + ex, EventLogEntryType.Error, 1, EventCategory); }
            finally { Monitor.Exit(billingObject); }
        }

        public void ForceTick() { this.OnTimerTick(); }

        /// <summary>
        /// One failed hour does not stop later hours; the safety net runs even if computing the
        /// hours throws.
        /// </summary>
        private void Tick()
        {
            DateTime currentHour = FloorHour(this.Clock());
            try
            {
                // 1. Determine the hours to report this tick.
                //    Everything after lastReportedHourUtc, bounded by the backfill window.
                List<DateTime> hours = new List<DateTime>(this.HoursToReport(currentHour));
                if (hours.Count > 0)
                    AppUtil.LogEvent("BillingManager.Tick() : " + "HOUR ELAPSED: " + hours.Count + " hour block(s) due for reporting (current hour "
                        + currentHour.ToString("o") + ", lastReportedHour " + _lastReportedHourUtc.ToString("o") + ").", EventLogEntryType.Information, 3, EventCategory);
                // Hours are reported oldest first, so the marker only moves forward while
                // backfilling.
                foreach (DateTime hour in hours)
                {
                    try
                    {
                        this.ReportHour(hour);
                        AppUtil.LogEvent("BillingManager.Tick() : " + "Hour reported : " + hour.ToString("o"), EventLogEntryType.Information, 3, EventCategory);
                    }
                    catch (Exception hourEx)
                    {
                        // The marker is not advanced, so this hour is offered again on the next
                        // tick while it stays inside the backfill window.
                        AppUtil.LogEvent("BillingManager.Tick() ReportHour failed for " + hour.ToString("o") + ": " + hourEx, EventLogEntryType.Error, 1, EventCategory);
                        //preserve for next tick to report again

                    }
                }
            }
            finally
            {
                //2. Evaluate the safety net: if grace window is reached down we halt the billing
                EvaluateSafetyNet();
            }
        }

        /// <summary>
        /// Yields the hours that still need to be reported, from the hour after the last reported one
        /// (bounded by the backfill window) up to the current hour.
        /// </summary>
        private System.Collections.Generic.IEnumerable<DateTime> HoursToReport(DateTime currentHour)
        {
            // Oldest hour still eligible; older unreported hours are dropped. E.g. current 10:00
            // with a 3-hour window gives 07:00.
            DateTime originalLastReportedHour = currentHour - _config.BackfillWindow;

            if (_lastReportedHourUtc == DateTime.MinValue)
            {
                yield return currentHour;
                yield break;
            }

            // E.g. last reported 08:00 and current 10:00 yields 09:00 and 10:00; with last
            // reported 10:00 nothing is yielded.
            DateTime firstHourToReport = _lastReportedHourUtc.AddHours(1.0);
            if (firstHourToReport < originalLastReportedHour)
                firstHourToReport = originalLastReportedHour;

            for (DateTime hour = firstHourToReport; hour <= currentHour; hour = hour.AddHours(1.0))
            {
                yield return hour;
            }
        }

        //actual logic to report usage with retry and wait policy
        ///<summary>
        /// tries up to 3 times while the outcome is transient.
        /// After each transient outcome waits for n(current attempt) seconds [1,2,3]
        /// </summary>
        public void ReportHour(DateTime hour)
        {
            _lastReportSucceeded = false;

            // The client token is derived from the hour and config, so retrying the same hour
            // sends the same token; a repeat can then come back as IdempotentDuplicate.
            MeterContext ctx = new MeterContext { Billing = _context, HourUtc = hour, ClientToken = MiscUitl.ClientToken(hour, _config), LastMarker = _marker };

            MeterResult outcome = null;
            int attempts = 0;
            // Only Transient is retried; other outcomes stop the loop. After the third Transient
            // the loop still sleeps 3s and keeps that outcome.
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                attempts = attempt;
                outcome = _provider.MeterHour(ctx);
                if (outcome.Status != MeterOutcome.Transient) break;
                Thread.Sleep(TimeSpan.FromSeconds(attempt)); // 1s,2s,3s
            }

            // Every hour attempted lands in the daily list, including failures and repeats of the
            // same hour.
            _today.Add(outcome);

            // NotEntitled still counts as reaching the service for persistence, but is not billed,
            // so it neither advances the marker nor resets the grace clock.
            bool reachedAws = outcome.Status == MeterOutcome.Success || 
                              outcome.Status == MeterOutcome.IdempotentDuplicate ||
                              outcome.Status == MeterOutcome.NotEntitled;

                                // IdempotentDuplicate == already recorded in AWS == done == advance the marker
            bool billed = (outcome.Status == MeterOutcome.Success || 
                           outcome.Status == MeterOutcome.IdempotentDuplicate); 

            // Reflects only the last hour attempted in the tick, which is what EvaluateSafetyNet
            // reads.
            _lastReportSucceeded = billed; // used by the safety net evaluation
            
            if (billed)
            {
                // Advance the marker on any hour AWS has accepted (first success OR idempotent duplicate).
                if (hour > _lastReportedHourUtc)
                {
                    _lastReportedHourUtc = hour;
                    _lastSuccessUtc = this.Clock();
                }
            }

            if (reachedAws || billed)
            {
                // Persist on any real outcome so a crash preserves progress.
                SaveUsageReport();
            }

            if (billed)
            {
                AppUtil.LogEvent("BillingManager.ReportHour() : " + "BILLED: hour " + hour.ToString("o")
                + " (status=" + outcome.Status + ", reachedAws=" + reachedAws + ", billed=" + billed + "); lastReportedHour="
                + _lastReportedHourUtc.ToString("o") + ", lastSuccess=" + _lastSuccessUtc.ToString("o") + ".",
                    EventLogEntryType.Information, 3, EventCategory);
            }
            else
            {
                AppUtil.LogEvent("BillingManager.ReportHour() : " + "NOT BILLED: hour " + hour.ToString("o")
                + " (status=" + outcome.Status + ", reachedAws=" + reachedAws + ", billed=" + billed   + ", attempts=" + attempts + "): "
                + outcome.Message + ". Will retry on the next tick within this hour.",
                    EventLogEntryType.Warning, 2, EventCategory);
            }

        }
        /// <summary>
        /// Evaluates the safety net policy and halts caches if the usage has not been reported within the grace window.
        /// </summary>
        /// <remarks>If the time since the last successful usage report exceeds the grace window, this
        /// method halts caches to prevent potential unaudited usage. If the last report attempt was unsuccessful and
        /// the grace window has not been exceeded, a warning is logged indicating that caches will be halted at a
        /// future time if no report succeeds. If the last report was successful and the system is not already halted,
        /// an informational message is logged.</remarks>
        private void EvaluateSafetyNet()
        {
            // Strictly greater than the grace window halts; equal does not. Halt runs again on
            // every later tick that is still past the window.
            DateTime now = this.Clock();
            TimeSpan unreportedFor = now - _lastSuccessUtc;
            DateTime stopAt = _lastSuccessUtc + _config.GraceWindow;
            if (unreportedFor > _config.GraceWindow)
                Halt("GRACE WINDOW EXPIRED: no usage report has succeeded since " + _lastSuccessUtc.ToString("o")
                     + " (grace window " + _config.GraceWindow + "reached ). Stopping all caches.");
            else if (_halted == false && _lastReportSucceeded == true)
                AppUtil.LogEvent("BillingManager.EvaluateSafetyNet() : " + "HEALTHY: last usage report succeeded at " + _lastSuccessUtc.ToString("o") + ".",
                    EventLogEntryType.Information, 3, EventCategory);              
             else if (_halted == false && _lastReportSucceeded == false)
                AppUtil.LogEvent("BillingManager.EvaluateSafetyNet() : "+"NOT HEALTHY: last usage report was not successfull. Last successful report was at " + _lastSuccessUtc.ToString("o")
                    + ". All caches will be stopped at " + stopAt.ToString("o") + " (in " + (stopAt - this.Clock())
                    + ") unless a report succeeds before then.", EventLogEntryType.Warning, 2, EventCategory);
        }

        private void Halt(string reason)
        {
            _halted = true;

            AppUtil.LogEvent("BillingManager.Halt() : " + reason, EventLogEntryType.Error, 1, EventCategory);

            StopCachesRequested?.Invoke(reason);

        }

        /// <summary>
        /// Reads the last saved usage marker from the store; returns null if it cannot be read.
        /// </summary>
        private UsageMarker ReadUsageReport()
        {
            // Any read error is logged and treated as no marker, so the start falls back to fresh
            // values.
            try { return _usageReortingStore.Read(_config.ConfigMapName); }
            catch (Exception ex) 
            {
                AppUtil.LogEvent("BillingManager.ReadUsageReport():  " + ex.ToString(), EventLogEntryType.Error, 1, EventCategory);
                return null;
            }

        }

        
        private void SaveUsageReport()
        {
            // The marker is rebuilt from fields even if the write fails, so later ticks see
            // current progress.
            _marker = new UsageMarker
            {
                PodName = MiscUitl.GetMachineInfo(this._config),
                StartupTimeUtc = _startupUtc,
                LastReportedHourUtc = _lastReportedHourUtc,
                LastSuccessUtc = _lastSuccessUtc
            };

            try
            {

                if (_usageReortingStore != null)
                {
                    _usageReortingStore.Write(_config.ConfigMapName, _marker);
                }

                AppUtil.LogEvent("BillingManager.SaveUsageReport() : " + "Usage info saved  : " + _marker.ToString(), EventLogEntryType.Information, 3, EventCategory);


            }
            catch (Exception ex) { AppUtil.LogEvent("BillingManager.SaveUsageReport() : " + ex.ToString(), EventLogEntryType.Error, 1, EventCategory); /* must not throw to billing */ }
        }

        /// <summary>
        /// Keeps the calendar fields and marks the result as UTC; the Clock is assumed to return
        /// UTC.
        /// </summary>
        private static DateTime FloorHour(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc);
        private void RollDailyReportIfNeeded()
        {
            DateTime today = Clock().Date;
            // Only runs once the date moves past the current report day; the day that just ended
            // is flushed under its own date.
            if (today <= _reportDay) return;
            FlushDailyReport(_reportDay);       // writes+sends the day that just ended
            _reportDay = today;                 // start the new day's running list
        }

        private void FlushDailyReport(DateTime dayUtc)
        {
            if (_today == null || _today.Count == 0) return;
            var report = new DailyUsageReport
            {
                MachineInfo = MiscUitl.GetMachineInfo(_config),
                DayUtc = dayUtc,
                Hours = _today
            };
            try { _reporter.SendDailyReport(report); }
            catch (Exception ex)
            {
                // best-effort; never throws to billing
                AppUtil.LogEvent("BillingManager.FlushDailyReport() : daily report failed: " + ex.Message, EventLogEntryType.Error, 1, EventCategory);
            }
            // Cleared even if sending failed, so a failed daily report is not resent.
            _today = new List<MeterResult>();   // new day = empty record
        }
    }

    internal static class BillingProviderFactory
    {
        public static IBillingProvider Create(BillingConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            // Case and surrounding spaces are ignored; a null InstallType becomes empty and hits
            // the default case.
            string t = (config.InstallType ?? "").Trim().ToLowerInvariant();
            switch (t)
            {
                case "aw": return new AwsBillingProvider(); // real AWS provider
                // Uses the real provider with a fake metering client.
                case "mock": return new AwsBillingProvider { Metering = new MockMarketplaceMetering() }; // real provider, fake AWS
                default: throw new PlatformNotSupportedException("Unknown billing model '" + config.InstallType + "'.");
            }
        }
    }
}
