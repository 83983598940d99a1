/*
 * Base for pollable perfmon collectors. It holds the node, counter name, category and instance
 * that a collector reads, and sends results out through three events. Subclasses call RaiseEvent
 * with a value, RaiseErrorEvent for machine errors and RaisePerfmonStatsCollectorExceptionEvent
 * for collection failures. Each raise does nothing when nobody is subscribed. The correlators
 * subscribe through the public event accessors and read PerfmonUpdateEvent to see whether any
 * value subscriber is left.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    #region CommonStatsCollectorBase

    public abstract class CommonStatsCollectorBase : PollableStatsCollectorBase
    {
        protected string _instance;
        protected string _name;
        protected string _category;

        protected Node _node;
        protected event PerfStatsCollected _perfStatsUpdateEvent;
        protected event ErrorMessage _errorMessage;
        protected event PerfmonStatsCollectorException _perfmonStatsCollectorExceptionEvent;

        /// <summary>
        /// Defaults to true; the correlators copy their own setting in through StatsThroughIP when
        /// they create a collector.
        /// </summary>
        protected bool statsThroughIP = true;
        public bool StatsThroughIP { set => statsThroughIP = value; }

        public CommonStatsCollectorBase(Node node, string counter, string category, string instance)
        {
            // Node, counter and category are required. Instance may be null, and string
            // concatenation then adds it to TaskId as empty text.
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (counter == null) throw new ArgumentNullException(nameof(counter));
            if (category == null) throw new ArgumentNullException(nameof(category));

            this._node = node;
            this._name = counter;
            this._category = category;
            this._instance = instance;
            // Default key of the form ip:category:counter:instance. The correlators overwrite
            // TaskId with their lowercased key after construction. A null IpAddress contributes
            // nothing to the key.
            this.TaskId = node.Address.IpAddress?.ToString() + ":" + category + ":" + counter + ":" + instance;
        }

        /// <summary>
        /// Exposes the combined delegate, so a caller can tell the last value subscriber has gone
        /// when this reads null.
        /// </summary>
        public PerfStatsCollected PerfmonUpdateEvent
        {
            get { return _perfStatsUpdateEvent; }
        }

        public event PerfStatsCollected OnPerfmonUpdateEvent
        {
            add { _perfStatsUpdateEvent += value; }
            remove { _perfStatsUpdateEvent -= value; }
        }

        public event ErrorMessage OnErrorMessageUpdateEvent
        {
            add { _errorMessage += value; }
            remove { _errorMessage -= value; }
        }

        public event PerfmonStatsCollectorException OnPerfmonStatsCollectorException
        {
            add { _perfmonStatsCollectorExceptionEvent += value; }
            remove { _perfmonStatsCollectorExceptionEvent -= value; }
        }

        protected void RaisePerfmonStatsCollectorExceptionEvent(PerformanceStatistics stats, Exception exception)
        {
            if (_perfmonStatsCollectorExceptionEvent != null)
                _perfmonStatsCollectorExceptionEvent(_node, stats, exception);
        }
        protected void RaiseErrorEvent(string machine, Exception exception)
        {
            if (_errorMessage != null)
                _errorMessage(machine, exception);
        }

        /// <summary>
        /// Virtual so subclasses can change how a value is delivered; each subscriber receives the
        /// node together with the stats.
        /// </summary>
        protected virtual void RaiseEvent(PerformanceStatistics stats)
        {
            if (_perfStatsUpdateEvent != null)
                _perfStatsUpdateEvent(_node, stats);
        }
    }
    #endregion
}
