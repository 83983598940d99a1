/*
 * Names one system-alert source, read from the "name" attribute. Clone returns a new instance with
 * the same name.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Preferences;

[Serializable]
public class SystemAlertSourceConfig : ICloneable
{
	private string _name;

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

	public object Clone()
	{
		return new SystemAlertSourceConfig
		{
			Name = Name
		};
	}
}
