/*
 * Runs one timer-driven license watcher per server process. VerifyLicenseMonitoring lazily creates
 * the singleton and restores its timer, and each timer tick asks LicenseManager for the current
 * expiration info. DoNotify compares that info with the last seen status and the last notification
 * day to decide whether to notify. OnNotifyUser then writes an event-log entry for the status and
 * records the day. The status and date fields carry state from one tick to the next and are
 * changed only inside the handler's lock.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Xml.Serialization;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Microsoft.Win32;

namespace Alachisoft.NCache.Licensing
{
    public class LicenseMonitor
    {
        /// <summary>
        /// Starts a year in the past, so the first tick is never suppressed by the once-per-day or
        /// every-five-days checks in DoNotify.
        /// </summary>
        private DateTime _lastNotificationDate = DateTime.UtcNow.Date.AddDays(-365);

        /// <summary>
        /// Starts as Expired, so a first tick that also reports Expired does not count as a status
        /// change. That tick still notifies because of the old notification date.
        /// </summary>
        private ExpirationStatus _lastExpirationStatus = ExpirationStatus.Expired;

        /// <summary>
        /// The interval comes from ServiceConfiguration.LicenseCheckInterval. With AutoReset the
        /// timer fires repeatedly, the first time one interval after the constructor enables it.
        /// </summary>
        private System.Timers.Timer _notificationTimer =
          new System.Timers.Timer(ServiceConfiguration.LicenseCheckInterval);

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap; this
        /// lock serialises them around the shared status and date.
        /// </summary>
        private readonly object _notificationLock = new object();

        #region Create Singleton ------------------------------------------

        private static LicenseMonitor _monitor = null;

        private LicenseMonitor()
        {
            _notificationTimer.Elapsed +=  OnNotifyUser;
            _notificationTimer.AutoReset = true;

            // Start setup timer
            _notificationTimer.Enabled = true;
        }

        /// <summary>
        /// Ensures that only one instance of license monitoring is running.
        /// </summary>
        public static bool VerifyLicenseMonitoring()
        {
            try
            {
                // Non-server installations get no monitor and a false result.
                if (!InstallationTypeProvider.Provider.IsServerInstallation) return false;

                // Locking on the type makes creation and timer restoration a single step across
                // concurrent callers, so at most one monitor is built.
                lock (typeof(LicenseMonitor))
                {
                    if (_monitor == null)
                    {
                        _monitor = new LicenseMonitor();
                    }
                    // Each call restores the timer if it is missing, not auto-resetting or
                    // disabled, so repeated calls keep monitoring running.
                    if (_monitor._notificationTimer == null)
                    {
                        _monitor._notificationTimer = new System.Timers.Timer();
                        _monitor._notificationTimer.Elapsed +=  _monitor.OnNotifyUser;
                    }
                    if (_monitor._notificationTimer.AutoReset == false)
                    {
                        _monitor._notificationTimer.AutoReset = true;
                    }
                    if (_monitor._notificationTimer.Enabled == false)
                    {
                        _monitor._notificationTimer.Enabled = true;
                    }
                }

                return true;
            }

            catch (Exception exc)
            {
                // Any failure, including one during creation, is reported as false rather than
                // thrown.
                return false;
            }
        }

        #endregion ------------------------------------------------------

        /// <summary>
        /// Event handler for checking and notifying user with respect to license expiration status.
        /// </summary>
        private void OnNotifyUser(object source, ElapsedEventArgs e)
        {
            lock (_notificationLock)
            {
              
                // Fetched fresh on every tick, so a changed license is picked up at the next
                // interval.
                ExpirationInfo expirationInfo = LicenseManager.GetExpirationInfo();

                if (DoNotify(expirationInfo))
                {
                    // InEvaluation and UnRegistered log nothing. UnRegistered still passes
                    // DoNotify through its default branch, so the notification date is updated
                    // anyway.
                    switch (expirationInfo.ExpirationStatus)
                    {
                        case ExpirationStatus.Expired:
                        {
                            AppUtil.LogEvent("NCache has expired on this machine.", EventLogEntryType.Warning);

                            LicenseManager.OnLicenseExpiration.Invoke();
                        }
                            break;
                        case ExpirationStatus.InGracePeriod:
                        {
                            // The grace end is ExpirationDate plus GracePeriod days. For example,
                            // a 14-day grace period prints the day 14 days after the expiration
                            // date.
                            AppUtil.LogEvent(
                              string.Format(
                                "NCache has expired on this machine. Grace period of {0} days will expire on {1}.",
                                expirationInfo.GracePeriod,
                                expirationInfo.ExpirationDate.AddDays(expirationInfo.GracePeriod)
                                  .ToString("MMMM dd yyyy")), EventLogEntryType.Information);
                        }
                            break;
                        case ExpirationStatus.Licensed:
                        {
                            AppUtil.LogEvent(
                              string.Format(
                                "NCache will expire on this machine on {0}.",
                                expirationInfo.ExpirationDate.ToString("MMMM dd yyyy")), EventLogEntryType.Information);
                        }
                            break;
                        case ExpirationStatus.InEvaluation:
                        {
                        }
                            break;
                        case ExpirationStatus.UnRegistered:
                        {
                        }
                            break;
                    }
                    // Stored as a UTC date only, matching the whole-day comparisons in DoNotify.
                    _lastNotificationDate = DateTime.UtcNow.Date;
                }
            }
        }

        /// <summary>
        /// Verify the whether license status is modofied or not and other condition to notify the user about license expiration.
        /// </summary>
        /// <param name="expirationInfo">License Expiration Information.</param>
        /// <returns>True if user to be notified otherwise false.</returns>
        private bool DoNotify(ExpirationInfo expirationInfo)
        {
           
            // Detecting a change also updates _lastExpirationStatus, so calling DoNotify twice
            // with the same info reports the change only once.
            bool isExpirationStatusModified = false;
            if (expirationInfo.ExpirationStatus != _lastExpirationStatus)
            {
                _lastExpirationStatus = expirationInfo.ExpirationStatus;
                isExpirationStatusModified = true;
            }
            switch (expirationInfo.ExpirationStatus)
            {
                // Expired and grace-period states notify at most once per UTC day. A status change
                // notifies at once, even if a notice already went out today.
                case ExpirationStatus.InGracePeriod:
                case ExpirationStatus.Expired:
                {
                    if (_lastNotificationDate.Date == DateTime.UtcNow.Date && !isExpirationStatusModified)
                    {
                        return false;
                    }
                    return true;
                }

                // Evaluation licenses never notify.
                case ExpirationStatus.InEvaluation:
                {
                    return false;
                }

                case ExpirationStatus.Licensed:
                {
                    // These are whole days left, since both sides are dates. Over 30 days gives
                    // silence. From 6 to 30 days, a notice goes out once at least 5 days have
                    // passed since the last one. At 5 or fewer, including past dates, one goes out
                    // per day. For example, 20 days left with the last notice 3 days ago returns
                    // false, and 5 days ago returns true. A status change alone does not force a
                    // notice here.
                    var days = (expirationInfo.ExpirationDate.Date - DateTime.UtcNow.Date).Days;

                    if (days > 30)
                    {
                        return false;
                    }
                    if (days > 5)
                    {
                        return (DateTime.UtcNow.Date - _lastNotificationDate).Days >= 5;
                    }

                    if (_lastNotificationDate.Date == DateTime.UtcNow.Date)
                    {
                        return false;
                    }
                    return true;
                }
                // UnRegistered and any other status notify on every tick, since no date check
                // applies.
                default:
                {
                    return true;
                }
            }
        }
    }
}
