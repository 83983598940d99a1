/*
 * Graph preferences: a time interval bound to "time-interval", which defaults to 3, and a
 * highlight flag. Unlike TimeInterval, Hightlight carries no ConfigurationAttribute. Clone copies
 * both values.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Preferences;

[Serializable]
public class GraphOptionsConfig : ICloneable
{
	private int _timeInterval = 3;

	private bool _highlight;

	[ConfigurationAttribute("time-interval", "m")]
	public int TimeInterval
	{
		get
		{
			return _timeInterval;
		}
		set
		{
			_timeInterval = value;
		}
	}

	public bool Hightlight
	{
		get
		{
			return _highlight;
		}
		set
		{
			_highlight = value;
		}
	}

	public object Clone()
	{
		return new GraphOptionsConfig
		{
			TimeInterval = TimeInterval,
			Hightlight = Hightlight
		};
	}
}
