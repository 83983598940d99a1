/*
 * Names one counter shown in a report view, read from the "counter" attribute. Clone returns a new
 * instance carrying that name.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Dashboard;

[Serializable]
public class ReportViewCounterConfig : ICloneable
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
		return new ReportViewCounterConfig
		{
			Counter = Counter
		};
	}
}
