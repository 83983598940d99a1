/*
 * Lists the counters of a report view under the "report-view-counter" section. Clone gives a new
 * array that holds the same counter objects, and null stays null.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Dashboard;

[Serializable]
public class ReportViewConfig : ICloneable
{
	private ReportViewCounterConfig[] _itemConfig;

	[ConfigurationSection("report-view-counter")]
	public ReportViewCounterConfig[] Counter
	{
		get
		{
			return _itemConfig;
		}
		set
		{
			_itemConfig = value;
		}
	}

	public object Clone()
	{
		return new ReportViewConfig
		{
			Counter = ((Counter != null) ? ((ReportViewCounterConfig[])Counter.Clone()) : null)
		};
	}
}
