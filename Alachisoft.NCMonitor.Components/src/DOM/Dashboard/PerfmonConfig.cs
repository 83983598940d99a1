/*
 * Performance-monitor settings for a dashboard item: a view type bound to "type", which defaults
 * to 1, and the list of counters to show. Clone copies the view type and gives a new counter array
 * holding the same counter objects.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Dashboard;

[Serializable]
public class PerfmonConfig : ICloneable
{
	private int _type = 1;

	private PerfmonWidgetCounterConfig[] _perfCounterConfig;

	[ConfigurationAttribute("type")]
	public int ViewType
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	[ConfigurationSection("perf-counter")]
	public PerfmonWidgetCounterConfig[] PerfCounter
	{
		get
		{
			return _perfCounterConfig;
		}
		set
		{
			_perfCounterConfig = value;
		}
	}

	public object Clone()
	{
		return new PerfmonConfig
		{
			ViewType = ViewType,
			PerfCounter = ((PerfCounter != null) ? ((PerfmonWidgetCounterConfig[])PerfCounter.Clone()) : null)
		};
	}
}
