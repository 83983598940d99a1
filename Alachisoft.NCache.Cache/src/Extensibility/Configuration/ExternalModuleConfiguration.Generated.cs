/*
 * Data classes for the caching-module registry: ModuleConfiguration holds an array of
 * ExternalModuleConfiguration entries, and each entry names a module, the assembly and class to
 * load, and an optional Parameters list of name/value Parameter pairs. The configuration
 * attributes tie each property to a name that the ConfigurationBuilder used by ModuleConfigManager
 * reads from and writes to the modules file. Each class has a Clone whose copies share array
 * elements with the original. Each also has a compact Serialize/Deserialize pair whose read order
 * must match its write order field for field.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;


namespace Alachisoft.NCache.Extensibility.Configuration
{
    /// <summary>
    /// One registered module. ModuleConfigManager matches on ModuleName when it looks up or
    /// replaces an entry, and CachingModuleManager uses AssemblyName and ClassName to find and
    /// instantiate the module type.
    /// </summary>
    public class ExternalModuleConfiguration : ICloneable, ICompactSerializable
    {
        private System.String _moduleName = null;

        /// <summary>
        /// Gets or sets the ModuleName.
        /// </summary>
        [ConfigurationAttribute("name")]
        public System.String ModuleName
        {
            get{ return _moduleName; }
            set{ _moduleName = value; }
        }
        private System.String _moduleTitle = null;

        /// <summary>
        /// Gets or sets the Module Title.
        /// </summary>
        [ConfigurationAttribute("title")]
        public System.String ModuleTitle
        {
            get{ return _moduleTitle; }
            set{ _moduleTitle = value; }
        }
        private System.String _moduleDescription = null;

        /// <summary>
        /// Gets or sets the Module Description.
        /// </summary>
        [ConfigurationAttribute("description")]
        public System.String ModuleDescription
        {
            get{ return _moduleDescription; }
            set{ _moduleDescription = value; }
        }

        private System.String _assemblyName = null;

        /// <summary>
        /// Gets or sets the Module Assembly name.
        /// </summary>
        [ConfigurationAttribute("assembly-name")]
        public System.String AssemblyName
        {
            get{ return _assemblyName; }
            set{ _assemblyName = value; }
        }


        private System.String _className = null;

        /// <summary>
        /// Gets or sets the Module Class name.
        /// </summary>
        [ConfigurationAttribute("class-name")]
        public System.String ClassName
        {
            get{ return _className; }
            set{ _className = value; }
        }

        /// <summary>
        /// CachingModuleManager resolves the module type from ClassName rather than from this
        /// value.
        /// </summary>
        private System.String _fullName = null;

        /// <summary>
        /// Gets or sets the Module (Namespace + ClassName).
        /// </summary>
        [ConfigurationAttribute("full-name")]
        public System.String Fullname
        {
            get{ return _fullName; }
            set{ _fullName = value; }
        }
        

        private Parameters _parameters = null;

        /// <summary>
        /// Gets or sets the Module Parameters.
        /// </summary>
        [ConfigurationSection("parameters")]
        public Parameters Parameters
        {
            get{ return _parameters; }
            set{ _parameters = value; }
        }
        
        #region	ICloneable Members

        /// <summary>
        /// Copies every field into a new instance. Strings are immutable, so sharing them is
        /// enough, while Parameters gets its own Clone, which yields a new wrapper and a new array
        /// but keeps the same Parameter objects.
        /// </summary>
        public object Clone()
        {
            ExternalModuleConfiguration clone = new ExternalModuleConfiguration();
            
            clone._moduleName = this._moduleName;
            clone._assemblyName = this._assemblyName;
            clone._className = this._className;
            clone._fullName = this._fullName;
            clone.ModuleTitle = this._moduleTitle;
            clone._moduleDescription = this._moduleDescription;
            clone._parameters = Parameters != null ? Parameters.Clone() as Parameters : null;
    
            return clone;
        }

        #endregion

        #region	ICompactSerializable Members

        /// <summary>
        /// Reads fields in exactly the order Serialize writes them: name, assembly, class, full
        /// name, description, title, then parameters. Title comes after description here, unlike
        /// the property order above. A new field must go at the same position in both methods, or
        /// every later field is read into the wrong slot. The as casts turn a value of another type
        /// into null instead of throwing.
        /// </summary>
        public void Deserialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactReader reader)
        {
            _moduleName = reader.ReadObject() as string;
            _assemblyName = reader.ReadObject() as string;
            _className = reader.ReadObject() as string;
            _fullName = reader.ReadObject() as string;
            _moduleDescription = reader.ReadObject() as string;
            _moduleTitle = reader.ReadObject() as string;

            _parameters = reader.ReadObject() as Parameters;
        }

        /// <summary>
        /// Writes the layout Deserialize expects; reordering these calls without changing
        /// Deserialize makes it assign values to the wrong fields.
        /// </summary>
        public void Serialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(_moduleName);
            writer.WriteObject(_assemblyName);
            writer.WriteObject(_className);
            writer.WriteObject(_fullName);
            writer.WriteObject(_moduleDescription);
            writer.WriteObject(_moduleTitle);
            
            writer.WriteObject(_parameters);
        }

        #endregion
    }
 
     /// <summary>
     /// Wraps the Parameter array so the list forms its own configuration section nested inside a
     /// module entry.
     /// </summary>
     public class Parameters : ICloneable, ICompactSerializable
    {
        private Parameter[] _parameter = null;

        /// <summary>
        /// Gets or sets the parameter collection.
        /// </summary>
        [ConfigurationSection("parameter")]
        public Parameter[] Parameter
        {
            get{ return _parameter; }
            set{ _parameter = value; }
        }
        
        #region	ICloneable Members

        public object Clone()
        {
            Parameters clone = new Parameters();
    
            // Array.Clone is a shallow copy: the clone gets a new array holding the same Parameter
            // objects, so editing a Parameter through either copy shows in both.
            clone._parameter = Parameter != null ? Parameter.Clone() as Parameter[] : null;

            return clone;
        }

        #endregion

        #region	ICompactSerializable Members

        public void Serialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter writer)
        {
            
            writer.WriteObject(_parameter);
        }

        public void Deserialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactReader reader)
        {
            
            _parameter = reader.ReadObject() as Parameter[];
        }

        #endregion
    }

     public class Parameter : ICloneable, ICompactSerializable
    {
        public Parameter() { }

        private string name;
        private string paramValue;
        private string paramDescription;
        
        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        [ConfigurationAttribute("name")]
        public string Name
        {
            get{ return name; }
            set{ name = value; }
        }
        
        /// <summary>
        /// Gets or sets parameter value for the module.
        /// </summary>
        [ConfigurationAttribute("value")]
        public string ParamValue
        {
            get{ return paramValue; }
            set{ paramValue = value; }
        }

        /// <summary>
        /// Gets or sets the parameter description
        /// </summary>
        [ConfigurationAttribute("description")]
        public string ParamDescription
        {
            get{ return paramDescription; }
            set{ paramDescription = value; }
        }

        #region	ICloneable Members

        /// <summary>
        /// Builds a new Parameter with the same three strings. string.Clone returns the same
        /// reference rather than a copy, so the null checks only avoid calling Clone on null, and a
        /// null field stays null.
        /// </summary>
        public object Clone()
        {
            Parameter clone = new Parameter();
            clone.Name = Name != null ? (string)Name.Clone() : null;
            clone.ParamValue = ParamValue != null ? (string)ParamValue.Clone() : null;
            clone.ParamDescription = ParamDescription != null ? (string)(ParamDescription.Clone()): null;

            return clone;
        }


	    #endregion

        #region	ICompactSerializable Members

        public void Deserialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactReader reader)
        {
            name = reader.ReadObject() as string;
            paramValue = reader.ReadObject() as string;
            paramDescription = reader.ReadObject() as string;
        }

        public void Serialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(name);
            writer.WriteObject(paramValue);
            writer.WriteObject(paramDescription);
        }

        #endregion
    }

    /// <summary>
    /// Root-level section contains List of all modules.
    /// </summary>
    [ConfigurationRoot("caching-modules")]
    public class ModuleConfiguration : ICloneable, ICompactSerializable
    {
         /// <summary>
         /// The root of the modules file: one entry per registered module, or null when none have
         /// been read or registered yet.
         /// </summary>
         private ExternalModuleConfiguration[] externalModules;

        /// <summary>
        /// Gets list of external-modules.
        /// </summary>
        [ConfigurationSection("module")]
        public ExternalModuleConfiguration[] ExternalModules
        {
            get{ return externalModules; }
            set{ externalModules = value; }
        }

        #region	ICloneable Members

        public object Clone()
        {
            ModuleConfiguration clone = new ModuleConfiguration();

            // Shallow copy again: the new array points at the same ExternalModuleConfiguration
            // objects, so Clone must be called on each element if the copies have to be
            // independent.
            clone.externalModules = ExternalModules != null ? ExternalModules.Clone() as ExternalModuleConfiguration[] : null;
    
            return clone;
        }

        #endregion

        #region	ICompactSerializable Members

        public void Deserialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactReader reader)
        {
            externalModules = reader.ReadObject() as ExternalModuleConfiguration[];
        }

        public void Serialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(externalModules);
        }

        #endregion
    }

}
