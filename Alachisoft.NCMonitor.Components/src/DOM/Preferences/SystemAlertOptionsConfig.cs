/*
 * System-alert preferences: the alert sources bound to the "source" section and a log limit bound
 * to "log-limit", which defaults to 1000. Clone copies the limit and gives a new source array
 * holding the same source objects.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Preferences;

[Serializable]
public class SystemAlertOptionsConfig : ICloneable
{
	private SystemAlertSourceConfig[] _sources;

	private int _logLimit = 1000;

	[ConfigurationSection("source")]
	public SystemAlertSourceConfig[] Sources
	{
		get
		{
			return _sources;
		}
		set
		{
			_sources = value;
		}
	}

	[ConfigurationAttribute("log-limit")]
	public int LogLimit
	{
		get
		{
			return _logLimit;
		}
		set
		{
			_logLimit = value;
		}
	}

	public object Clone()
	{
		return new SystemAlertOptionsConfig
		{
			Sources = ((Sources != null) ? ((SystemAlertSourceConfig[])Sources.Clone()) : null),
			LogLimit = LogLimit
		};
	}
}
