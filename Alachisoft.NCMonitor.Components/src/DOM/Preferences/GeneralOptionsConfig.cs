/*
 * General preferences: the sampling rate bound to "sampling-rate", which defaults to 1, and the
 * statistics source bound to "stats-source", which defaults to "machinename". Clone copies both
 * values into a new instance.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Preferences;

[Serializable]
public class GeneralOptionsConfig : ICloneable
{
	private int _sampleRate = 1;

	private string _statsSource = "machinename";

	[ConfigurationAttribute("sampling-rate", "s")]
	public int SampleRate
	{
		get
		{
			return _sampleRate;
		}
		set
		{
			_sampleRate = value;
		}
	}

	[ConfigurationAttribute("stats-source")]
	public string StatSource
	{
		get
		{
			return _statsSource;
		}
		set
		{
			_statsSource = value;
		}
	}

	public object Clone()
	{
		return new GeneralOptionsConfig
		{
			SampleRate = SampleRate,
			StatSource = StatSource
		};
	}
}
