/*
 * Marks a property with the configuration attribute name it maps to, optional appended text, and
 * whether it is written when its value is null. The constructors chain toward the two that set
 * fields, so the defaults depend on which overload is used.
 */
using System;

namespace Alachisoft.NCache.Common.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationAttributeAttribute : ConfigurationAttributeBase
    {
        private string _attributeName;
        private string _appendedText;
        private bool _writeIfNull;
        /// <summary>
        /// Chains to the writeIfNull overload with false, so both WriteIfNull and IsRequired end up
        /// false.
        /// </summary>
        public ConfigurationAttributeAttribute(string attribName) : this(attribName, false)
        {
            _attributeName = attribName;
        }

        /// <summary>
        /// Chains through the five-argument overload with writeIfNull set to true, so unlike the
        /// name-only overload this one writes the attribute even when the value is null.
        /// </summary>
        public ConfigurationAttributeAttribute(string attribName, string appendedText) : this(attribName, false, false, appendedText) { _attributeName = attribName; }

        public ConfigurationAttributeAttribute(string attribName, bool isRequired, bool isCollection, string appendedText) : this(attribName, isRequired, isCollection, appendedText, true) { }

        public ConfigurationAttributeAttribute(string attribName, bool writeIfNull) : base(false, false)
        {
            _attributeName = attribName;
            _writeIfNull = writeIfNull;
        }
        /// <summary>
        /// Sets all three fields; IsRequired comes from isRequired through the base constructor.
        /// </summary>
        public ConfigurationAttributeAttribute(string attribName, bool isRequired, bool isCollection, string appendedText, bool writeIfNull) : base(isRequired, false)
        {
            _attributeName = attribName;
            _appendedText = appendedText;
            _writeIfNull = writeIfNull;
        }

        public string AttributeName
        {
            get
            {
                return _attributeName;
            }
        }

        public string AppendedText
        {
            get { return _appendedText; }
        }

        public bool WriteIfNull
        {
            get { return _writeIfNull; }
        }
    }
}
