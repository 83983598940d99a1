/*
 * Configuration objects for a providers-config document, mapped to XML by the configuration
 * attributes on each property. The root holds an array of provider entries. Each entry has a name,
 * an assembly, a class name and a dynamic init-args section. Both types implement ICloneable, but
 * neither clone copies everything it holds.
 */
using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCMonitor.Components.DOM.Provider
{
    /// <summary>
    /// Summary description for ProviderItemConfig.
    /// </summary>
    [Serializable]
	public class ProviderItemConfig : ICloneable
	{
		/// <summary>
		/// Filled from the init-args section as a dynamic configuration, unlike the fixed
		/// attributes below.
		/// </summary>
		IConfig _initConfig;
		string _name;
		string _assembly;
		string _className;


        [ConfigurationAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

        [ConfigurationAttribute("assembly")]
		public string AssemblyName
		{
			get { return _assembly; }
			set { _assembly = value; }
		}

        [ConfigurationAttribute("class-name")]
		public string ClassName
		{
			get{ return _className; }
			set{ _className = value; }
		}

        [DynamicConfigurationSection("init-args")]
		public IConfig RunTimeConfig
		{
			get{ return _initConfig; }
			set{ _initConfig = value; }
		}
        #region ICloneable Members

        /// <summary>
        /// Copies only the three string attributes; RunTimeConfig stays unset on the clone.
        /// </summary>
        public object Clone()
        {
            ProviderItemConfig clone = new ProviderItemConfig();
            clone.Name = Name;
            clone.AssemblyName = AssemblyName;
            clone.ClassName = ClassName;
            return clone;
        }
        #endregion
    }

    /// <summary>
    /// Summary description for ProvidersConfig.
    /// </summary>
    [Serializable]
    [ConfigurationRoot("providers-config")]
	public class ProvidersConfig : ICloneable
	{
		ProviderItemConfig[] _provider;

        [ConfigurationSection("provider")]
		public ProviderItemConfig[] Providers
		{
			get { return _provider; }
			set { _provider = value; }
		}
        #region ICloneable Members

        public object Clone()
        {
            ProvidersConfig clone = new ProvidersConfig();
            // Array.Clone is shallow: the new array holds the same ProviderItemConfig objects as
            // the original, so editing an entry through the clone changes the original too.
            clone.Providers = this.Providers != null ? (ProviderItemConfig[])this.Providers.Clone() : null;
            return clone;
        }
        #endregion
    }
}
