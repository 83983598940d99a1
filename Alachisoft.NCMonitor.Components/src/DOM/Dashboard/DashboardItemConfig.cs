/*
 * Named dashboard item that pairs a performance-monitor section with a report-view section. Clone
 * copies the name and copies each section through that section's own Clone, so editing the copy's
 * sections leaves the original's untouched; null sections stay null.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Dashboard;

[Serializable]
public class DashboardItemConfig : ICloneable
{
	private string _name;

	private PerfmonConfig _perfConfig;

	private ReportViewConfig _reportViewConfig;

	[ConfigurationAttribute("name")]
	public string Name
	{
		get
		{
			return _name;
		}
		set
		{
			_name = value;
		}
	}

	[ConfigurationSection("perf-settings")]
	public PerfmonConfig PerfConfig
	{
		get
		{
			return _perfConfig;
		}
		set
		{
			_perfConfig = value;
		}
	}

	[ConfigurationSection("report-view-settings")]
	public ReportViewConfig ReportViewConfig
	{
		get
		{
			return _reportViewConfig;
		}
		set
		{
			_reportViewConfig = value;
		}
	}

	public object Clone()
	{
		return new DashboardItemConfig
		{
			Name = Name,
			PerfConfig = ((PerfConfig != null) ? ((PerfmonConfig)PerfConfig.Clone()) : null),
			ReportViewConfig = ((ReportViewConfig != null) ? ((ReportViewConfig)ReportViewConfig.Clone()) : null)
		};
	}
}
