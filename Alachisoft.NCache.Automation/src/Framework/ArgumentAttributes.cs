/*
 * Two property attributes name the command-line switches that set a tool's properties.
 * CommandLineArgumentParser reads them by reflection and maps each non-empty name to its property.
 * An empty ArgumentAttribute name, or a mandatory CLIArgumentAttribute, makes that property the
 * one that takes a bare value.
 */
using System;

namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>Names a property's switches on the command line ("/p", "-p", "--port"); empty names mark the bare value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ArgumentAttribute : Attribute
    {
        /// <summary>
        /// The names keep the order the constructor received them in. The parser keys each one
        /// exactly as written, prefix included.
        /// </summary>
        public string[] Names { get; }
        public object DefaultValue { get; }

        public ArgumentAttribute(string name, string fullName) { Names = new[] { name, fullName }; }

        public ArgumentAttribute(string name, string fullName, string shortName, string longName)
        {
            Names = new[] { name, fullName, shortName, longName };
        }

        /// <summary>
        /// DefaultValue is set only through this overload; the other constructors leave it null.
        /// </summary>
        public ArgumentAttribute(string name, string fullName, string shortName, string longName, object defaultValue)
            : this(name, fullName, shortName, longName)
        {
            DefaultValue = defaultValue;
        }
    }
}

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Short and long command-line names of a cmdlet parameter; a mandatory one also takes a bare value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CLIArgumentAttribute : Attribute
    {
        /// <summary>
        /// The parser prepends CLIParameters.ShortPrefix or LongPrefix to form the lookup key; an
        /// empty name adds no key.
        /// </summary>
        public string ShortNameWithoutPrefix { get; }
        public string LongNameWithoutPrefix { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        /// <summary>
        /// A mandatory property becomes the bare-value target only if no earlier property already
        /// took that place.
        /// </summary>
        public bool IsMandatory { get; }
        public bool IsLocalizing { get; }

        public CLIArgumentAttribute(string shortName, string longName, string description, object defaultValue = null, bool isMandatory = false, bool isLocalizing = false)
        {
            ShortNameWithoutPrefix = shortName;
            LongNameWithoutPrefix = longName;
            Description = description;
            DefaultValue = defaultValue;
            IsMandatory = isMandatory;
            IsLocalizing = isLocalizing;
        }
    }
}
