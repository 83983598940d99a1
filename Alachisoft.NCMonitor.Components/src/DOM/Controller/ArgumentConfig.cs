/*
 * Configuration record for one performance counter (category, counter and instance) plus the cache
 * context it belongs to. Its properties bind to configuration attributes by name.
 * CacheRuntimeContextValue turns the context text into an RtContextValue, ignoring case, so
 * "NCacheWeb" gives NCACHEWEB. The property throws when the context is null or not one of the
 * three known names. Counter and Instance start as empty strings, while Category and CacheContext
 * start null.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCMonitor.Components.DOM.Controller;

[Serializable]
public class ArgumentConfig : ICloneable, IControllerArgument
{
	private string _counter = "";

	private string _instance = "";

	private string _category;

	private string _context;

	[ConfigurationAttribute("category")]
	public string Category
	{
		get
		{
			return _category;
		}
		set
		{
			_category = value;
		}
	}

	[ConfigurationAttribute("counter")]
	public string Counter
	{
		get
		{
			return _counter;
		}
		set
		{
			_counter = value;
		}
	}

	[ConfigurationAttribute("instance")]
	public string Instance
	{
		get
		{
			return _instance;
		}
		set
		{
			_instance = value;
		}
	}

	[ConfigurationAttribute("CacheContext")]
	public string CacheContext
	{
		get
		{
			return _context;
		}
		set
		{
			_context = value;
		}
	}

	public RtContextValue CacheRuntimeContextValue
	{
		get
		{
			if (CacheContext != null)
			{
				if (CacheContext.ToLower() == "ncache")
				{
					return RtContextValue.NCACHE;
				}
				if (CacheContext.ToLower() == "jvcache")
				{
					return RtContextValue.JVCACHE;
				}
				if (CacheContext.ToLower() == "ncacheweb")
				{
					return RtContextValue.NCACHEWEB;
				}
				throw new Exception("Invalid cache context");
			}
			throw new Exception("CacheContext is not set");
		}
	}

	public object Clone()
	{
		return new ArgumentConfig
		{
			Category = ((Category != null) ? ((string)Category.Clone()) : null),
			Counter = ((Counter != null) ? ((string)Counter.Clone()) : null),
			Instance = ((Instance != null) ? ((string)Instance.Clone()) : null),
			CacheContext = CacheContext
		};
	}
}
