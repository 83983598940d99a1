/*
 * Names one counter for a performance-monitor widget, bound to the "counter" attribute. Clone
 * returns a new instance with the same name.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Dashboard;

[Serializable]
public class PerfmonWidgetCounterConfig : ICloneable
{
	private string _counter;

	[ConfigurationAttribute("counter")]
	public string Counter
	{
		get
		{
			return _counter;
		}
		set
		{
			_counter = value;
		}
	}

	public object Clone()
	{
		return new PerfmonWidgetCounterConfig
		{
			Counter = Counter
		};
	}
}
