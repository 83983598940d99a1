/*
 * Root controller configuration holding the Controllers list bound to the "ncache-provider-config"
 * section. Clone copies that list through its own Clone, and keeps null as null.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Controller;

[Serializable]
public class ControllerConfig : ICloneable, IConfig
{
	private Controllers _controllers;

	[ConfigurationSection("ncache-provider-config")]
	public Controllers ControllersList
	{
		get
		{
			return _controllers;
		}
		set
		{
			_controllers = value;
		}
	}

	public object Clone()
	{
		return new ControllerConfig
		{
			ControllersList = ((ControllersList != null) ? ((Controllers)ControllersList.Clone()) : null)
		};
	}
}
