/*
 * Keeps cloned copies of refresher dataset jobs and registers them with a Quartz scheduler,
 * building triggers from each job's colon-separated schedule expression. The calls must come in
 * order: construct with the manager, add jobs with PopulateRefresherJobs, await
 * InitializeSchedulerFactory, then call StartScheduling. StartScheduling parses each job's
 * expression into one or more ScheduleExpression entries. It then stores the job durably and
 * attaches one trigger per entry, keyed by an identity string from CreateIdentity.
 * ScheduleNextTimeOfDayJob adds a one-off trigger today or tomorrow when none of a job's existing
 * triggers falls within 24 hours of now. Dispose shuts the shared scheduler down.
 */
using Alachisoft.NCache.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;
using Quartz;
using Quartz.Impl;



namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// The _scheduler field is set only by InitializeSchedulerFactory, so StartScheduling, AddJob,
    /// ScheduleNextTimeOfDayJob and WillJobRunWithinDay all need that method to have completed
    /// first.
    /// </summary>
    internal class RefresherJobsFactory
    {
        /// <summary>
        /// Jobs waiting to be scheduled; StartScheduling walks this list, so jobs added after it
        /// has run are not scheduled by that call.
        /// </summary>
        IList<LoaderRefresherDatasetJob> _refresherJobs;
        public IList<LoaderRefresherDatasetJob> RefresherJobs
        {
            get { return _refresherJobs; }
            set { _refresherJobs = value; }
        }

        /// <summary>
        /// Manager passed to every scheduled job through its job data map under the key
        /// "CLRmanagerInstance".
        /// </summary>
        CacheLoaderRefresherManager _clrManager;
        public RefresherJobsFactory(CacheLoaderRefresherManager mgr)
        {
            _refresherJobs = new List<LoaderRefresherDatasetJob>();
            _clrManager = mgr;
        }
        /// <summary>
        /// A null job is ignored. Otherwise the stored entry is the object returned by Clone with
        /// LoadAtStartUp set to false, so the caller's instance is not what gets scheduled.
        /// </summary>
        public void PopulateRefresherJobs(LoaderRefresherDatasetJob refresherDatasetJob)
        {
            if (refresherDatasetJob != null)
            {
                LoaderRefresherDatasetJob job = refresherDatasetJob.Clone() as LoaderRefresherDatasetJob;
                job.LoadAtStartUp = false;
                _refresherJobs.Add(job);
            }
        }

        #region[Schedule]
        /// <summary>
        /// Set together by InitializeSchedulerFactory; _scheduler stays null until that method
        /// completes.
        /// </summary>
        ISchedulerFactory _schedulerFactory;
        IScheduler _scheduler;
        ILogger _gardariaLogger;

        /// <summary>
        /// The logger must be non-null, because the catch block writes to it. Only
        /// SchedulerException is logged and rethrown as a plain Exception whose message contains
        /// the original; any other exception type propagates unchanged.
        /// </summary>
        public async Task InitializeSchedulerFactory(ILogger logger)
        {
            try
            {
                _gardariaLogger = logger;
                _schedulerFactory = new StdSchedulerFactory();
                IScheduler sched = await _schedulerFactory.GetScheduler();
                _scheduler = sched;
                // The Task returned by Start is not awaited, so the scheduler may still be
                // starting when this method returns.
                _scheduler.Start();
            }
            catch (SchedulerException ex)
            {
                _gardariaLogger.Error("Scheduler was unable to initialize. Cache Referesher was not started successfully " + ex);
                throw new Exception("Scheduler was unable to initialize. Cache Referesher was not started successfully " + ex);
            }
        }
        /// <summary>
        /// For each job, the job detail is added before its triggers, since a trigger that names a
        /// job can only be scheduled against a stored job. An invalid expression or cron string
        /// throws out of this loop and leaves later jobs unscheduled.
        /// </summary>
        public void StartScheduling()
        {
            if (_refresherJobs != null)
            {
                foreach (LoaderRefresherDatasetJob job in _refresherJobs)
                {
                    IJobDetail workflow = null;
                    ITrigger trigger = null;
                    IDictionary<string, object> jobDataMap = new Dictionary<string, object>();

                    // These two entries are the only data carried into each job run: the shared
                    // manager and this job's configuration object.
                    jobDataMap.Add("CLRmanagerInstance", _clrManager);
                    jobDataMap.Add("RefresherJob", job);

                    IList<ScheduleExpression> expressions = ParseExpression(job.ScheduleExpression, job.Name, job.ScheduleOption);

                    // The job key is just the dataset name. StoreDurably keeps the job stored even
                    // when it has no trigger, which ScheduleNextTimeOfDayJob relies on when it
                    // attaches triggers by name later.
                    workflow = JobBuilder.Create<LoaderRefresherDatasetJob>()
                     .WithIdentity(job.Name)
                     .StoreDurably(true)
                     .Build();

                    workflow.JobDataMap.PutAll(jobDataMap);
                    
                    // AddJob skips the add when the key already exists, so a second job with the
                    // same name keeps the first job's data map.
                    AddJob(workflow).GetAwaiter().GetResult();

                    foreach (ScheduleExpression expression in expressions)
                    {
                        // Identical identities make the CheckExists test below skip the second
                        // trigger. For example, a monthly day list of "1,1" yields only one
                        // trigger.
                        string jobIdentity = CreateIdentity(job.ScheduleOption, job.Name, expression);

                        switch (job.ScheduleOption)
                        {
                            case DatasetScheduleOption.DailyAtSpecificTime:
                                trigger = TriggerBuilder.Create()
                                .WithIdentity(jobIdentity)
                                .WithSchedule(CronScheduleBuilder.DailyAtHourAndMinute(expression.Hours, expression.Minutes))
                                .ForJob(job.Name)
                                .Build();
                                break;
                            case DatasetScheduleOption.EveryMinutes:
                                // The first run is one interval from now, not immediately. For
                                // example, Minutes 15 at 09:00 first fires at 09:15 and then every
                                // 15 minutes.
                                DateTimeOffset date = new DateTimeOffset(DateTime.Now.AddMinutes(expression.Minutes));
                                trigger = TriggerBuilder.Create()
                                .WithIdentity(jobIdentity)
                                .StartAt(date)
                                .WithSchedule(SimpleScheduleBuilder.RepeatMinutelyForever(expression.Minutes))
                                .ForJob(workflow)
                                .Build();
                                break;
                            case DatasetScheduleOption.MonthlyAtSpecificTime:
                                // A Week of "0" comes from the day-of-month branch of
                                // ParseExpression; any other value is a week-of-month token such
                                // as "2" or "L".
                                if (expression.Week.Equals("0"))// Day Expression
                                {
                                    string cron = CreateCronExpressionForDailyJobsPerMonth(expression.Hours, expression.Minutes, expression.Days);
                                    trigger = TriggerBuilder.Create()
                                   .WithIdentity(jobIdentity)
                                   .WithCronSchedule(cron)
                                   .ForJob(workflow)
                                   .Build();
                                }
                                else//Weekdays Expression
                                {
                                    // Days is shifted by one before building the cron string. For
                                    // example, Days "1" becomes "2", and Days "7" becomes "8",
                                    // which the cron builder maps to "1".
                                    string cron = CreateCronExpressionForWeeklyJobsPerMonth(expression.Hours, expression.Minutes, expression.Week, (int.Parse(expression.Days) + 1).ToString());
                                    trigger = TriggerBuilder.Create()
                                    .WithIdentity(jobIdentity)
                                    .WithCronSchedule(cron)
                                    .ForJob(workflow)
                                    .Build();
                                }
                                break;
                            case DatasetScheduleOption.WeeklyAtSpecificTime:
                                // Days is taken modulo 7 before the cast to DayOfWeek, so both "0"
                                // and "7" give Sunday and "1" gives Monday.
                                trigger = TriggerBuilder.Create()
                               .WithIdentity(jobIdentity)
                               .WithSchedule(CronScheduleBuilder.WeeklyOnDayAndHourAndMinute((DayOfWeek)(int.Parse(expression.Days) % 7), expression.Hours, expression.Minutes))
                               .ForJob(workflow)
                               .Build();
                                break;
                        }
                        // An existing trigger with the same key is kept unchanged and only a
                        // critical-info line is logged, so calling StartScheduling again does not
                        // duplicate triggers.
                        bool triggerExists = _scheduler.CheckExists(trigger.Key).GetAwaiter().GetResult();
                        if (!triggerExists)
                        {
                            _scheduler.ScheduleJob(trigger).GetAwaiter().GetResult();
                        }
                        else
                        {
                            _gardariaLogger.CriticalInfo("RefresherJobsFactory.StartScheduling()", " The scheduler was unable to schedule trigger for dataset: " + job.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the trigger key from the job name and schedule values. Monthly keys embed the
        /// full cron string; for example, job "ds", Week "0", Days "1", 10:30 gives "ds:0 30 10 1 *
        /// ? *". The weekday shift and cron checks here match StartScheduling, so an invalid value
        /// throws here as well.
        /// </summary>
        private string CreateIdentity(DatasetScheduleOption option, string jobName, ScheduleExpression expression)
        {
            string identity = string.Empty;
            switch (option)
            {
                case DatasetScheduleOption.DailyAtSpecificTime:
                case DatasetScheduleOption.EveryMinutes:
                    identity = jobName + ":" + expression.Hours + ":" + expression.Minutes;
                    break;
                case DatasetScheduleOption.MonthlyAtSpecificTime:
                    if (expression.Week == "0")
                    {
                        string cronDailyJob = CreateCronExpressionForDailyJobsPerMonth(expression.Hours, expression.Minutes, expression.Days);
                        identity = jobName + ":" + cronDailyJob;
                    }
                    else
                    {
                        string cronWeeklyJob = CreateCronExpressionForWeeklyJobsPerMonth(expression.Hours, expression.Minutes, expression.Week, (int.Parse(expression.Days) + 1).ToString());
                        identity = jobName + ":" + cronWeeklyJob;
                    }
                    break;
                case DatasetScheduleOption.WeeklyAtSpecificTime:
                    identity = jobName + ":" + expression.Days + ":" + expression.Hours + ":" + expression.Minutes;
                    break;
            }
            return identity;
        }

        /// <summary>
        /// Expects four colon-separated fields, all non-empty, and ignores any extra fields. Any
        /// failure is rethrown with the dataset name and the original exception as the inner
        /// exception, including a null expression, fewer than four fields or a non-numeric hour or
        /// minute.
        /// </summary>
        public IList<ScheduleExpression> ParseExpression(string scheduleExpression, string datasetName, DatasetScheduleOption option)
        {
            try
            {
                IList<ScheduleExpression> expressions = new List<ScheduleExpression>();

                string[] splitValues = scheduleExpression.Split(new char[] { ':' }, StringSplitOptions.None);
                string dayValue = splitValues[0];
                string weekValue = splitValues[1];
                string hourValue = splitValues[2];
                string minuteValue = splitValues[3];

                if (string.IsNullOrEmpty(dayValue) || string.IsNullOrEmpty(weekValue) || string.IsNullOrEmpty(hourValue) || string.IsNullOrEmpty(minuteValue))
                {
                    throw new Exception("Schedule Expression: " + scheduleExpression + " is invalid for dataset: " + datasetName);
                }
                switch (option)
                {
                    case DatasetScheduleOption.MonthlyAtSpecificTime:
                        ScheduleExpression scheduleExpression1 = null;
                        // In the monthly case, the second field is split into the day list and the
                        // first field into the week list.
                        string[] days = weekValue.Split(new char[] { ',' }, StringSplitOptions.None);
                        string[] weeks = dayValue.Split(new char[] { ',' }, StringSplitOptions.None);

                        // A first field of "0" or "00" selects day-of-month mode. For example,
                        // "0:1,15:10:30" gives two expressions at 10:30 for days "1" and "15",
                        // each with Week "0".
                        if (dayValue.Equals("0") || dayValue.Equals("00"))
                        {
                            if (days.Length != 0)
                            {
                                foreach (string day in days)
                                {
                                    scheduleExpression1 = new ScheduleExpression();
                                    scheduleExpression1.Hours = int.Parse(hourValue);
                                    scheduleExpression1.Minutes = int.Parse(minuteValue);
                                    scheduleExpression1.Days = day;
                                    scheduleExpression1.Week = "0";
                                    expressions.Add(scheduleExpression1);
                                }
                            }
                        }
                        else
                        {
                            // Week-of-month mode builds every week and day pair. For example,
                            // "2,L:1:9:5" gives week "2" day "1" and week "L" day "1", both at
                            // 09:05.
                            if (weeks.Length != 0 && days.Length != 0)
                            {
                                foreach (string week in weeks)
                                {
                                    foreach (string day in days)
                                    {
                                        scheduleExpression1 = new ScheduleExpression();
                                        scheduleExpression1.Hours = int.Parse(hourValue);
                                        scheduleExpression1.Minutes = int.Parse(minuteValue);
                                        scheduleExpression1.Days = day;
                                        scheduleExpression1.Week = week;
                                        expressions.Add(scheduleExpression1);
                                    }
                                }
                            }
                        }
                        break;
                    case DatasetScheduleOption.WeeklyAtSpecificTime:
                        if (!string.IsNullOrEmpty(weekValue))
                        {
                            string[] weekDays = weekValue.Split(new char[] { ',' }, StringSplitOptions.None);

                            if (weekDays.Length != 0)
                            {
                                foreach (string day in weekDays)
                                {
                                    ScheduleExpression scheduleExpression2 = new ScheduleExpression();
                                    scheduleExpression2.Hours = int.Parse(hourValue);
                                    scheduleExpression2.Minutes = int.Parse(minuteValue);
                                    scheduleExpression2.Days = day;
                                    expressions.Add(scheduleExpression2);
                                }
                            }
                        }
                        break;
                    // Only the minute field is used here; the other three fields must still be
                    // present and non-empty to pass the earlier check.
                    case DatasetScheduleOption.EveryMinutes:
                        ScheduleExpression scheduleExpression3 = new ScheduleExpression();
                        scheduleExpression3.Minutes = int.Parse(minuteValue);
                        expressions.Add(scheduleExpression3);
                        break;
                    case DatasetScheduleOption.DailyAtSpecificTime:
                        ScheduleExpression scheduleExpression4 = new ScheduleExpression();
                        scheduleExpression4.Hours = int.Parse(hourValue);
                        scheduleExpression4.Minutes = int.Parse(minuteValue);
                        expressions.Add(scheduleExpression4);
                        break;
                }
                return expressions;
            } 
            catch(Exception ex)
            {
                // Cron validation errors are not wrapped here, because the cron builders are
                // called from StartScheduling and CreateIdentity, not from this method.
                throw new Exception("Schedule Expression: " + scheduleExpression + " is invalid for dataset: " + datasetName,ex);
            }
        }

        /// <summary>
        /// When the key already exists the stored job is left as it is; the replace flag matters
        /// only if the job appears between the check and the add.
        /// </summary>
        public async Task AddJob(IJobDetail job)
        {
            if (!await _scheduler.CheckExists(job.Key))
            {
                await _scheduler.AddJob(job, true);
            }
        }

        #region[Get Daily Trigger]
        /// <summary>
        /// Returns the message from WillJobRunWithinDay when a trigger is already due within a day.
        /// Otherwise it returns a message for the new one-off trigger. The message stays empty if
        /// the first parsed expression is null.
        /// </summary>
        public string ScheduleNextTimeOfDayJob(LoaderRefresherDatasetJob job)
        {
            var willJobRunWithinDay = WillJobRunWithinDay(job.Name).GetAwaiter().GetResult();
            var scheduleNextDailyJobMessage = willJobRunWithinDay.Item2;

            if (!willJobRunWithinDay.Item1)
            {
                ScheduleExpression expression = ParseExpression(job.ScheduleExpression, job.Name, job.ScheduleOption).First();
                if (expression != null)
                {
                    // Only the first parsed expression's hour and minute are used, so with several
                    // weekly or monthly entries the others are ignored here.
                    var startAt = DateTime.Today.AddHours(expression.Hours).AddMinutes(expression.Minutes);

                    // A time still ahead today is used as is; otherwise it moves to the next day.
                    // For example, 10:30 checked at 11:00 runs tomorrow at 10:30. The ScheduleJob
                    // calls are not awaited, and the triggers get names generated by Quartz.
                    if (startAt >= DateTime.Now)
                    {
                        ITrigger todaysTrigger = TriggerBuilder.Create().StartAt(startAt).ForJob(job.Name).Build();
                        _scheduler.ScheduleJob(todaysTrigger);
                    }

                    else
                    {
                        startAt = DateTime.Today.AddDays(1).AddHours(expression.Hours).AddMinutes(expression.Minutes);
                        ITrigger tomorrowTrigger = TriggerBuilder.Create().StartAt(startAt).ForJob(job.Name).Build();
                        _scheduler.ScheduleJob(tomorrowTrigger);
                    }
                    // startAt comes from DateTime.Today and is already local time, so ToLocalTime
                    // leaves it unchanged.
                    scheduleNextDailyJobMessage = $"Refresher for the dataset '{job.Name}' is scheduled to run at: {startAt.ToLocalTime():dd/MM/yyyy HH:mm}.";
                }
            }
            return scheduleNextDailyJobMessage;
        }
        /// <summary>
        /// Returns true and a message for the first trigger of the job whose next fire time is
        /// within 24 hours; returns false and an empty message when none is.
        /// </summary>
        private async Task<(bool, string)> WillJobRunWithinDay(string jobIdentity)
        {
            string scheduleNextDailyJobMessage = string.Empty;

            var triggers = (List<ITrigger>)await _scheduler.GetTriggersOfJob(new JobKey(jobIdentity));
            var enumerator = triggers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                ITrigger trigger = await _scheduler.GetTrigger(enumerator.Current.Key);
                // Each trigger is fetched again by key before its next fire time is read.
                var nextGivenFireTime = trigger.GetNextFireTimeUtc().Value;

                // diff now and next fire time
                var hours = Math.Abs(nextGivenFireTime.Subtract(DateTimeOffset.UtcNow).TotalHours);

                // Math.Abs makes a fire time up to 24 hours in the past count as well. A trigger
                // due in 30 hours does not count.
                if (hours <= 24)
                {
                    scheduleNextDailyJobMessage = $"Refresher for the dataset '{jobIdentity}' is scheduled to run at: {nextGivenFireTime.LocalDateTime:dd/MM/yyyy HH:mm}.";
                    return (true, scheduleNextDailyJobMessage);
                }
            }
            return (false, scheduleNextDailyJobMessage);
        }
        #endregion

        #region[Monthly Cron Expression]
        /// <summary>
        /// Produces a seven-field Quartz cron string for the nth or last weekday of every month.
        /// For example, 9:05, week "2", weekday "2" gives "0 5 9 ? * 2#2 *".
        /// </summary>
        private string CreateCronExpressionForWeeklyJobsPerMonth(int hours, int minutes, string week, string weekday)
        {
            // If the user chose 'Sunday' from the UI, change the week day value to match the standard ISO cron expression (having the numbers range from 1 to 7)
            if (weekday.Equals("8"))
            {
                weekday = "1";
            }

            string weekdayCronFormat;

            // Handle 'Last' week of the month case
            if (week.Equals("L"))
            {
                // Week "L" appends directly, as in "2L", which means the last such weekday of the
                // month.
                weekdayCronFormat = weekday + week;
            }
            else
            {
                // Populate the # character when it is required
                weekdayCronFormat = weekday + "#" + week;
            }

            // Fields in order: seconds, minutes, hours, day of month, month, day of week and year.
            string[] cronExpression = new string[7];
            cronExpression[0] = "0";
            cronExpression[1] = minutes.ToString();
            cronExpression[2] = hours.ToString();
            cronExpression[3] = "?"; //set this to always be '?' due to limitations in quartz.net
            cronExpression[4] = "*";
            cronExpression[5] = weekdayCronFormat;
            cronExpression[6] = "*";

            string cronStringPerMonth = string.Join(" ", cronExpression);

            // Invalid input, such as a week token that is not accepted after "#", throws here, and
            // the error reaches StartScheduling's caller.
            if (!CronExpression.IsValidExpression(cronStringPerMonth))
            {
                throw new Exception("Cron-Expression is invalid for monthly job " + cronStringPerMonth);
            }

            return cronStringPerMonth;
        }
        /// <summary>
        /// Builds a cron string that fires at hours:minutes on the given day of every month. For
        /// example, 10, 30 and "15" give "0 30 10 15 * ? *". The day string goes into the cron
        /// string unchanged, so Quartz's validation decides what it accepts.
        /// </summary>
        private string CreateCronExpressionForDailyJobsPerMonth(int hours, int minutes, string day)
        {

            string[] cronExpression = new string[7];
            cronExpression[0] = "0";          //Seconds
            cronExpression[1] = minutes.ToString();//minutes
            cronExpression[2] = hours.ToString();  //hours
            cronExpression[3] = day;          //Day of the Month
            cronExpression[4] = "*";          //Month
            cronExpression[5] = "?";          //Days of the Week(always be '?')
            cronExpression[6] = "*";          //years

            string cronStringPerMonth = string.Join(" ", cronExpression);
            if (!CronExpression.IsValidExpression(cronStringPerMonth))
            {
                throw new Exception("Cron-Expression is invalid for monthly job " + cronStringPerMonth);
            }
            return cronStringPerMonth;

        }
        #endregion
        #endregion

        /// <summary>
        /// Safe to call before InitializeSchedulerFactory because of the null check. Shutdown is
        /// not awaited, so the scheduler may still be stopping when this returns.
        /// </summary>
        public void Dispose()
        {
            _scheduler?.Shutdown();
        }
    }
}
