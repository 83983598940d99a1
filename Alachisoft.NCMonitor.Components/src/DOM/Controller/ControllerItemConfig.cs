/*
 * One controller entry from configuration: a name, assembly name, class name and its runtime
 * arguments. Clone copies the three strings. It copies the argument array with Array.Clone, so the
 * copy gets a new array that holds the same ArgumentConfig objects, and a null array stays null.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Controller;

[Serializable]
public class ControllerItemConfig : ICloneable
{
	private string _name;

	private string _assembly;

	private string _className;

	private ArgumentConfig[] _arguments;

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

	[ConfigurationAttribute("assembly")]
	public string AssemblyName
	{
		get
		{
			return _assembly;
		}
		set
		{
			_assembly = value;
		}
	}

	[ConfigurationAttribute("class-name")]
	public string ClassName
	{
		get
		{
			return _className;
		}
		set
		{
			_className = value;
		}
	}

	[ConfigurationSection("ncache-controller-arguments")]
	public ArgumentConfig[] RunTimeArguments
	{
		get
		{
			return _arguments;
		}
		set
		{
			_arguments = value;
		}
	}

	public object Clone()
	{
		return new ControllerItemConfig
		{
			Name = Name,
			AssemblyName = AssemblyName,
			ClassName = ClassName,
			RunTimeArguments = (ArgumentConfig[])RunTimeArguments?.Clone()
		};
	}
}
