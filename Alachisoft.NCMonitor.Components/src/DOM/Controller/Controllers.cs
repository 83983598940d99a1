/*
 * Holds the controller entries bound to the "ncache-controller" section. Clone gives a new array
 * through Array.Clone, whose elements are the same ControllerItemConfig objects.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Controller;

[Serializable]
public class Controllers : ICloneable
{
	private ControllerItemConfig[] _controllerItemsConfig;

	[ConfigurationSection("ncache-controller")]
	public ControllerItemConfig[] ControllerItems
	{
		get
		{
			return _controllerItemsConfig;
		}
		set
		{
			_controllerItemsConfig = value;
		}
	}

	public object Clone()
	{
		return new Controllers
		{
			ControllerItems = ((ControllerItems != null) ? ((ControllerItemConfig[])ControllerItems.Clone()) : null)
		};
	}
}
