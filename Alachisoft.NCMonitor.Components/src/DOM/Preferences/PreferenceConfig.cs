/*
 * Groups the user preference sections under the "general", "graph" and "system-alerts"
 * configuration sections. Clone copies each section through that section's own Clone, so the copy
 * can be edited without changing the original, and any null section stays null in the copy.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Preferences;

[Serializable]
public class PreferenceConfig : ICloneable
{
	private GeneralOptionsConfig _generalOptionConfig;

	private GraphOptionsConfig _graphOptionConfig;

	private SystemAlertOptionsConfig _sysAlertOptionsConfig;

	[ConfigurationSection("general")]
	public GeneralOptionsConfig GeneralOptions
	{
		get
		{
			return _generalOptionConfig;
		}
		set
		{
			_generalOptionConfig = value;
		}
	}

	[ConfigurationSection("graph")]
	public GraphOptionsConfig GraphOptions
	{
		get
		{
			return _graphOptionConfig;
		}
		set
		{
			_graphOptionConfig = value;
		}
	}

	[ConfigurationSection("system-alerts")]
	public SystemAlertOptionsConfig SystemAlerts
	{
		get
		{
			return _sysAlertOptionsConfig;
		}
		set
		{
			_sysAlertOptionsConfig = value;
		}
	}

	public object Clone()
	{
		return new PreferenceConfig
		{
			GeneralOptions = ((GeneralOptions != null) ? ((GeneralOptionsConfig)GeneralOptions.Clone()) : null),
			GraphOptions = ((GraphOptions != null) ? ((GraphOptionsConfig)GraphOptions.Clone()) : null),
			SystemAlerts = ((SystemAlerts != null) ? ((SystemAlertOptionsConfig)SystemAlerts.Clone()) : null)
		};
	}
}
