/*
 * Runs a cache's dataset loader. The constructor indexes the configured datasets by name and picks
 * an in-process or service-backed startup loader. Start queues the datasets marked for startup,
 * hands scheduled datasets to a Quartz-based refresher factory, and may arm a poll timer.
 * Scheduled firings and polls both end in RegisterJob, which queues a copy of the dataset and
 * starts the loader if it is idle. Dispose stops the timer, then the scheduler, then the loader.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.CacheLoader;
using Quartz;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// Runs a cache's loader: loads the datasets marked for startup once the cache has started,
    /// refreshes each scheduled dataset on its schedule, and, when the loader polls, every
    /// refresh interval refreshes the datasets the user's loader asks for. An in-process cache
    /// runs the user's loader itself; a cache of the service runs it in the loader service.
    /// </summary>
    public class CacheLoaderRefresherManager : IDisposable
    {
        private readonly ILogger _logger;
        private readonly LoaderConfig _config;
        /// <summary>
        /// Names match regardless of case, so a poll's answer "Orders" finds a dataset configured
        /// as "orders".
        /// </summary>
        private readonly Dictionary<string, LoaderRefresherDatasetJob> _datasets = new Dictionary<string, LoaderRefresherDatasetJob>(StringComparer.InvariantCultureIgnoreCase);
        private RefresherJobsFactory _refresherJobsFactory;
        private Timer _pollTimer;

        public CacheLoaderRefresherManager(CacheRuntimeContext context, LoaderConfig config, IEnumerable<LoaderRefresherDatasetJob> datasets)
        {
            _logger = context.NCacheLog;
            _config = config;
            // If two datasets share a name, the later one replaces the earlier.
            foreach (LoaderRefresherDatasetJob dataset in datasets)
                _datasets[dataset.Name] = dataset;

            string cacheId = context.CacheRoot.Name;
            if (context.InProc)
                CacheLoaderManager = new InprocCacheStartupLoader(config, cacheId, _logger);
            else
                CacheLoaderManager = new OutprocCacheStartupLoader(cacheId, config, context, this);
        }

        public ICacheStartupLoader CacheLoaderManager { get; private set; }

        public void Start()
        {
            Dictionary<string, LoaderRefresherDatasetJob> startupJobs = new Dictionary<string, LoaderRefresherDatasetJob>();
            List<LoaderRefresherDatasetJob> scheduledJobs = new List<LoaderRefresherDatasetJob>();
            foreach (LoaderRefresherDatasetJob dataset in _datasets.Values)
            {
                // A dataset can be both loaded at startup and scheduled.
                if (dataset.LoadAtStartUp) startupJobs[dataset.Name] = dataset;
                if (dataset.ScheduleOption != DatasetScheduleOption.NONE && !string.IsNullOrEmpty(dataset.ScheduleExpression))
                    scheduledJobs.Add(dataset);
            }

            // The loader starts only if it accepted at least one dataset; the loader-context flag
            // true marks these as loads, not refreshes.
            if (startupJobs.Count > 0 && CacheLoaderManager.LoadNewDatasets(startupJobs, true).Count > 0)
                CacheLoaderManager.Start();

            if (scheduledJobs.Count > 0)
            {
                _refresherJobsFactory = new RefresherJobsFactory(this);
                foreach (LoaderRefresherDatasetJob job in scheduledJobs)
                    _refresherJobsFactory.PopulateRefresherJobs(job);
                // Start blocks until the scheduler is ready, and only then begins scheduling.
                _refresherJobsFactory.InitializeSchedulerFactory(_logger).GetAwaiter().GetResult();
                _refresherJobsFactory.StartScheduling();
            }

            // The refresh interval is in minutes.
            if (_config.RefreshOnEvent && _config.RefreshInterval > 0)
            {
                // For example, a RefreshInterval of 15 makes the first poll 15 minutes after
                // Start, then one every 15 minutes.
                TimeSpan interval = TimeSpan.FromMinutes(_config.RefreshInterval);
                _pollTimer = new Timer(PollDatasetsToRefresh, null, interval, interval);
            }
        }

        /// <summary>Queues a dataset's refresh, the refresher's job for it, and starts the loader if it is idle.</summary>
        public Task RegisterJob(LoaderRefresherDatasetJob job, IJobExecutionContext context)
        {
            // Works on a copy so that clearing LoadAtStartUp leaves the stored dataset unchanged;
            // Preference is then set from the job passed in.
            LoaderRefresherDatasetJob refresh = (LoaderRefresherDatasetJob)job.Clone();
            refresh.LoadAtStartUp = false;
            refresh.Preference = job.Preference;

            IDictionary<string, LoaderRefresherDatasetJob> jobs = new Dictionary<string, LoaderRefresherDatasetJob>();
            jobs[refresh.Name] = refresh;
            // Unlike Start, this checks IsCacheLoaderRunning, so a loader already at work just
            // takes the new dataset from its queue.
            if (CacheLoaderManager.LoadNewDatasets(jobs, false).Count > 0 && !CacheLoaderManager.IsCacheLoaderRunning)
                CacheLoaderManager.Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks the user's loader which datasets to refresh: those it wants now are refreshed now,
        /// the others at their next scheduled time of day.
        /// </summary>
        private void PollDatasetsToRefresh(object state)
        {
            try
            {
                IDictionary<string, RefreshPreference> datasets = CacheLoaderManager.GetRefreshedDatasets();
                // A null answer means there is nothing to refresh on this tick.
                if (datasets == null) return;

                foreach (KeyValuePair<string, RefreshPreference> dataset in datasets)
                {
                    LoaderRefresherDatasetJob job;
                    // Names the loader returns that match no configured dataset are logged and
                    // skipped.
                    if (!_datasets.TryGetValue(dataset.Key, out job))
                    {
                        _logger.Error("CacheLoaderRefresherManager.PollDatasetsToRefresh()", "Dataset: " + dataset.Key + " is not configured.");
                        continue;
                    }

                    // A refresh is deferred to the next time of day only when the dataset is
                    // scheduled daily at a specific time and scheduling exists; otherwise it is
                    // refreshed now.
                    if (dataset.Value == RefreshPreference.RefreshOnNextTimeOfDay && _refresherJobsFactory != null && job.ScheduleOption == DatasetScheduleOption.DailyAtSpecificTime)
                    {
                        _logger.CriticalInfo("CacheLoaderRefresherManager.PollDatasetsToRefresh()", _refresherJobsFactory.ScheduleNextTimeOfDayJob(job));
                        continue;
                    }

                    // Copies the dataset so the returned preference never changes the configured
                    // dataset.
                    LoaderRefresherDatasetJob refresh = (LoaderRefresherDatasetJob)job.Clone();
                    refresh.Preference = dataset.Value;
                    RegisterJob(refresh, null);
                }
            }
            catch (Exception e)
            {
                // The timer runs this on a pool thread, where an exception that escaped would end
                // the process, so every failure is logged instead.
                _logger.Error("CacheLoaderRefresherManager.PollDatasetsToRefresh()", e.ToString());
            }
        }

        public void Dispose()
        {
            // Stopping the timer first prevents new polls from reaching a loader that is being
            // disposed.
            _pollTimer?.Dispose();
            _refresherJobsFactory?.Dispose();
            CacheLoaderManager.Dispose();
        }
    }
}
