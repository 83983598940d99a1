/*
 * Serves as the base for pull-based notification managers: ClearCache, RemoveClient and Poll are
 * virtual and do nothing here, Poll returning null. Subclasses share the polling thread,
 * intervals, listener and logger fields. Dispose sets the disposing flag, wakes one thread waiting
 * on this object, and interrupts the poll thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Cache.Caching.Topologies.Local
{
    internal class PullBaseNotificationManagerBase : IDisposable
    {
        protected string _clearKey = "$$CacheClear$$";
        protected Thread _pollRequestThread;
        protected int _pollRequestInterval;
        protected bool _isDisposing;
        protected int _deadClientInterval;
        protected ICacheEventsListener _listner;
        protected Common.Logger.ILogger _logger;

        /// <summary>The cache's log, as the managers write their errors to it.</summary>
        protected Common.Logger.ILogger NCacheLog { get { return _logger; } }

        public virtual void ClearCache(bool raisenotification)
        {

        }

        public virtual void RemoveClient(string clientId)
        {

        }

        /// <summary>
        /// The base gives no result; a pollId of -1 is used when the caller passes none.
        /// </summary>
        public virtual Alachisoft.NCache.Common.Events.PollingResult Poll(string clientId, int pollId = -1)
        {

            return null;
        }
        #region IDisposable Members

        public void Dispose()
        {
            // Set before the pulse, so a thread woken by it can see that disposal has begun.
            _isDisposing = true;

            lock (this)
            {
                // Pulse must run while holding this object's lock, and it wakes one thread waiting
                // on it.
                Monitor.Pulse(this);
            }

            try
            {
                // Interrupt also wakes the poll thread from a sleep or wait elsewhere; any
                // exception is swallowed so Dispose always finishes.
                if (_pollRequestThread != null)
                    _pollRequestThread.Interrupt();
                _pollRequestThread = null;
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
